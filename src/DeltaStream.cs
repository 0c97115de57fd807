using System.IO;

namespace Launcher
{
	/// <summary>
	/// Decoder stream for the Delta filter with a fixed sample distance.
	/// For each decoded byte x at position n:
	/// out[n] = (x + out[n - distance]) mod 256.
	/// Bytes before the start of the stream are treated as zero.
	/// </summary>
	internal sealed class DeltaStream : DecoderStreamBase
	{
		/// <summary>
		/// Outputs are kept in a 256-byte ring indexed by position &amp; 0xFF, so distances from 1
		/// to 256 fit. For example, distance 4 at position 10 adds the byte written at 6.
		/// </summary>
		private readonly int distance;
		private readonly byte[] history = new byte[256];
		private int position;

		public DeltaStream(Stream inner, int distance) : base(inner)
			=> this.distance = distance;

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = Inner.Read(buffer, offset, count);
			for (int i = 0; i < read; i++) {
				// The ring starts zeroed, so bytes before the start of the stream count as 0.
				byte decoded = (byte)(buffer[offset + i] + history[(position - distance) & 0xFF]);
				buffer[offset + i] = decoded;
				history[position & 0xFF] = decoded;
				position++;
			}
			return read;
		}
	}
}
