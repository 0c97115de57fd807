/*
 * Undoes the x86 branch filter: CALL/JMP (E8/E9) operands stored as absolute addresses are turned
 * back into relative ones as bytes pass from the inner stream through a 64 KiB buffer. Read
 * refills and compacts the buffer and hands out only bytes that Code has finished. Code must see
 * the stream in order, because position and prevMask carry over from one call to the next.
 */
using System;
using System.IO;

namespace Launcher
{
	/// <summary>
	/// Decoder stream for the x86 BCJ branch-call filter.
	/// Keeps a little position state across reads.
	/// </summary>
	internal sealed class BcjX86Stream : DecoderStreamBase
	{
		private static readonly bool[] MaskToAllowed = { true, true, true, false, true, false, false, false };
		private static readonly int[] MaskToBitNumber = { 0, 1, 2, 2, 3, 3, 3, 3 };

		private readonly byte[] buffer = new byte[64 * 1024];
		/// <summary>
		/// [0,ready) was already returned, [ready,filtered) is decoded and waiting, and
		/// [filtered,end) is raw tail that Code has not yet decoded.
		/// </summary>
		private int ready, filtered, end;
		/// <summary>
		/// Offset just past a 5-byte instruction at stream offset 0, so an E8 at offset 0 with
		/// operand 0x1005 decodes to 0x1000.
		/// </summary>
		private int position = 5;
		private bool innerEnded;
		private int prevMask;

		public BcjX86Stream(Stream inner) : base(inner) { }

		public override int Read(byte[] destination, int offset, int count)
		{
			while (true) {
				int pending = filtered - ready;
				if (pending > 0) {
					int toCopy = Math.Min(pending, count);
					Buffer.BlockCopy(buffer, ready, destination, offset, toCopy);
					ready += toCopy;
					return toCopy;
				}

				if (innerEnded) {
					if (filtered == end)
						return 0;
					// Once input ends, the raw tail of fewer than five bytes is released
					// unchanged.
					filtered = end;
					continue;
				}

				int carried = end - filtered;
				Buffer.BlockCopy(buffer, filtered, buffer, 0, carried);
				ready = 0;
				filtered = 0;
				end = carried;

				int bytesRead = Inner.Read(buffer, end, buffer.Length - end);
				if (bytesRead <= 0) {
					innerEnded = true;
					continue;
				}

				end += bytesRead;
				filtered = Code(buffer, 0, end);
			}
		}

		/// <summary>
		/// True only for 0x00 and 0xFF.
		/// </summary>
		private static bool Test86MSByte(int b) => ((b + 1) & 0xFE) == 0;

		private int Code(byte[] buf, int off, int len)
		{
			int prevPos = off - 1;
			int limit = off + len - 5;
			int i = off;

			while (i <= limit) {
				if ((buf[i] & 0xFE) != 0xE8) {
					i++;
					continue;
				}
				int offDelta = i - prevPos;
				if ((offDelta & ~3) != 0) {
					prevMask = 0;
				} else {
					prevMask = (prevMask << (offDelta - 1)) & 7;
					if (prevMask != 0 && (!MaskToAllowed[prevMask] || Test86MSByte(buf[i + 4 - MaskToBitNumber[prevMask]]))) {
						prevPos = i;
						prevMask = ((prevMask << 1) & 7) | 1;
						i++;
						continue;
					}
				}
				prevPos = i;
				if (Test86MSByte(buf[i + 4])) {
					int dest = buf[i + 1] | (buf[i + 2] << 8) | (buf[i + 3] << 16) | (buf[i + 4] << 24);
					int v;
					while (true) {
						v = dest - (position + (i - off));
						if (prevMask == 0)
							break;
						int index = MaskToBitNumber[prevMask] * 8;
						if (!Test86MSByte((byte)(v >> (24 - index))))
							break;
						dest = v ^ ((1 << (32 - index)) - 1);
					}
					buf[i + 1] = (byte)v;
					buf[i + 2] = (byte)(v >> 8);
					buf[i + 3] = (byte)(v >> 16);
					// Byte 4 becomes 0x00 or 0xFF from bit 24 of v.
					buf[i + 4] = (byte)~(((v >> 24) & 1) - 1);
					i += 4;
				} else {
					prevMask = ((prevMask << 1) & 7) | 1;
				}
				i++;
			}

			int observed = i - prevPos;
			// Carries the opcode mask into the next call; a gap of four or more bytes clears it.
			prevMask = (observed & ~3) != 0 ? 0 : (prevMask << (observed - 1));

			i -= off;
			position += i;
			return i;
		}
	}
}
