namespace Launcher;

/// <summary>One file or folder of a <see cref="SevenZipArchive"/>.</summary>
internal sealed class SevenZipEntry
{
    /// <summary>The path inside the archive, with backslashes.</summary>
    public string Name;
    public bool IsDirectory;
    /// <summary>The folder (solid block) holding the data; -1 for entries without data.</summary>
    public int Folder = -1;
    public long Size;
    public bool HasCrc;
    public uint Crc;
}

/// <summary>A decoding stream that reports why its data ended early.</summary>
internal interface IDecoderStream
{
    /// <summary>null while the data is sound.</summary>
    string Error { get; }
}
