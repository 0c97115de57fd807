using System;
using System.IO;

namespace Launcher;

/// <summary>
/// The LZMA and LZMA2 decoder of a 7z folder, over SharpCompress's decoder. A failure ends the
/// data and is kept in <see cref="Error"/>.
/// </summary>
internal sealed class LzmaStream : DecoderStreamBase
{
    private readonly Stream decoder;
    private string error;

    /// <param name="window">
    /// the caller's dictionary buffer; SharpCompress keeps its own dictionary, so it is left as it is
    /// </param>
    public LzmaStream(Stream input, byte[] properties, long outSize, bool lzma2, ref byte[] window) : base(input)
    {
        try
        {
            if (properties == null || properties.Length != (lzma2 ? 1 : 5))
                throw new InvalidDataException("bad properties");
            decoder = SharpCompress.Compressors.LZMA.LzmaStream.Create(properties, input, -1, outSize, null, lzma2, true);
        }
        catch (Exception e)
        {
            error = "unsupported " + (lzma2 ? "LZMA2" : "LZMA") + " properties (" + e.Message + ")";
        }
    }

    public override string Error => error ?? base.Error;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (error != null)
            return 0;
        try
        {
            return decoder.Read(buffer, offset, count);
        }
        catch (Exception e)
        {
            error = "damaged 7z archive (" + e.Message + ")";
            return 0;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            decoder?.Dispose();
        base.Dispose(disposing);
    }
}
