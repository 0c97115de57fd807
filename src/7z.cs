/*
 * reads a 7z archive's headers into a list of entries, then streams the file data out to paths the
 * caller chooses. Open checks the start header, follows any encoded (compressed) headers down to
 * the plain one, and parses the pack, unpack, substream and file sections into main and Entries.
 * Extract then builds one decoder chain per folder with CreateOutStream and reads each folder's
 * files in order from that one forward-only stream, checking the CRC of each file. Problems are
 * returned as text rather than thrown, and end up in Error. PackCrc32, DecoderStreamBase and
 * ArchiveSlice support the decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Launcher
{
// a small, read-only reader for .7z archives, in managed code with no external helper program:
// the LZMA/LZMA2 decoding lives in LzmaStream. Encrypted archives and the rarely-used codecs
// (PPMd, BZip2 and BCJ2) are not supported, and say so in the error.
internal sealed class SevenZipArchive : IDisposable
{
    // limits: a real header is much smaller
    private const int MaxHeaderSize = 64 * 1024 * 1024;
    /// <summary>
    /// caps any count read through Reader.Count by default, so a corrupt number cannot size a huge
    /// array.
    /// </summary>
    private const int MaxCount = 4 * 1024 * 1024;

    /// <summary>
    /// the fixed header at offset 0: signature, version, its own CRC, then the offset, size and CRC
    /// of the header at the end of the archive.
    /// </summary>
    private const int StartHeaderSize = 32;

    /// <summary>
    /// property IDs that tag each section of the header; IdEnd closes a section or a list of
    /// properties.
    /// </summary>
    private const int IdEnd = 0x00;
    private const int IdHeader = 0x01;
    private const int IdArchiveProperties = 0x02;
    private const int IdAdditionalStreamsInfo = 0x03;
    private const int IdMainStreamsInfo = 0x04;
    private const int IdFilesInfo = 0x05;
    private const int IdPackInfo = 0x06;
    private const int IdUnpackInfo = 0x07;
    private const int IdSubStreamsInfo = 0x08;
    private const int IdSize = 0x09;
    private const int IdCrc = 0x0A;
    private const int IdFolder = 0x0B;
    private const int IdCodersUnpackSize = 0x0C;
    private const int IdNumUnpackStream = 0x0D;
    private const int IdEmptyStream = 0x0E;
    private const int IdEmptyFile = 0x0F;
    private const int IdName = 0x11;
    private const int IdEncodedHeader = 0x17;

    /// <summary>
    /// coder method IDs, read big-endian from the folder records; those not listed here are refused
    /// in CreateOutStream.
    /// </summary>
    private const ulong MethodCopy = 0x00;
    private const ulong MethodDelta = 0x03;
    private const ulong MethodLzma2 = 0x21;
    private const ulong MethodLzma = 0x030101;
    private const ulong MethodBcj = 0x03030103;

    private static readonly byte[] Signature = new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

    /// <summary>
    /// kept open from Open until Dispose; every ArchiveSlice reads through it.
    /// </summary>
    private FileStream file;
    /// <summary>
    /// passed by reference to each LzmaStream, so Window returns whatever buffer the last decoder
    /// left here.
    /// </summary>
    private byte[] window;

    // non-null when the archive cannot be read at all (or only partially, with the entries
    // collected so far)
    public string Error { get; private set; }
    public byte[] Window { get { return window; } }

    /// <summary>
    /// one step of a folder's decoding chain; only coders with one input and one output stream can
    /// be decoded.
    /// </summary>
    private sealed class Coder
    {
        public ulong Method;
        public int InStreams;
        public int OutStreams;
        public byte[] Properties;
    }

    /// <summary>
    /// a folder is a group of coders whose streams are wired by bonds: BindIn[i] is fed from the
    /// coder output BindOut[i]. Inputs not bound are packed streams in the file, and the one output
    /// not bound (MainOut) is the folder's data.
    /// </summary>
    private sealed class Folder
    {
        public Coder[] Coders;
        public int[] BindIn;
        public int[] BindOut;
        public int[] PackedStreams;
        /// <summary>
        /// one size per coder output, in the same order as the outputs.
        /// </summary>
        public long[] UnpackSizes;
        public int MainOut;
        public bool HasCrc;
        public uint Crc;
        /// <summary>
        /// how many files the folder's data is split into; it stays 1 when there is no substreams
        /// section.
        /// </summary>
        public int UnpackStreams = 1;
        /// <summary>
        /// index of this folder's first packed stream in the list of pack sizes, since the folders
        /// use the packed streams one after another.
        /// </summary>
        public int FirstPackStream;

        public long UnpackSize { get { return UnpackSizes[MainOut]; } }
    }

    /// <summary>
    /// one parsed streams section, either main or the one that describes an encoded header.
    /// </summary>
    private sealed class StreamsInfo
    {
        /// <summary>
        /// where the packed streams begin, counted from the end of the start header.
        /// </summary>
        public long PackPos;
        public long[] PackSizes = new long[0];
        /// <summary>
        /// absolute file offsets of the packed streams, worked out at the end of ReadStreamsInfo.
        /// </summary>
        public long[] PackOffsets = new long[0];
        public readonly List<Folder> Folders = new List<Folder>();

        // per unpacked file stream of the unpack info: its size, and its CRC if it has one
        public readonly List<long> Sizes = new List<long>();
        public readonly List<bool> HasCrc = new List<bool>();
        public readonly List<uint> Crcs = new List<uint>();
    }

    /// <summary>
    /// the streams of the plain header; Entries index into its Folders and Sizes.
    /// </summary>
    private StreamsInfo main = new StreamsInfo();
    /// <summary>
    /// filled by ReadFilesInfo in header order; if reading fails partway, the entries added so far
    /// remain.
    /// </summary>
    public readonly List<SevenZipEntry> Entries = new List<SevenZipEntry>();

    private SevenZipArchive() { }

    /// <summary>
    /// any failure while reading the headers does not throw: it is left in Error, and Extract then
    /// does nothing.
    /// </summary>
    public static SevenZipArchive Open(string path, byte[] window)
    {
        SevenZipArchive archive = new SevenZipArchive();
        archive.window = window;
        archive.file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        archive.Error = archive.ReadHeaders();
        return archive;
    }

    public void Dispose()
    {
        if (file != null) { file.Dispose(); file = null; }
    }

    /// <summary>
    /// returns null instead of throwing when the range runs past the end of the file or the stream
    /// ends early.
    /// </summary>
    private byte[] ReadAt(long offset, int count)
    {
        if (offset < 0 || count < 0 || offset + count > file.Length) return null;
        byte[] result = new byte[count];
        file.Position = offset;
        int done = 0;
        while (done < count)
        {
            int read = file.Read(result, done, count - done);
            if (read <= 0) return null;
            done += read;
        }
        return result;
    }

    /// <summary>
    /// no bounds check: callers pass buffers they know are long enough.
    /// </summary>
    private static uint LittleEndian32(byte[] data, int offset)
    {
        return data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;
    }

    private static ulong LittleEndian64(byte[] data, int offset)
    {
        return LittleEndian32(data, offset) | (ulong)LittleEndian32(data, offset + 4) << 32;
    }

    // a fresh reader for one part of the header
    private sealed class Reader
    {
        /// <summary>
        /// Reader never throws on short data: reading past end sets Bad and returns zeros, so the
        /// parsers can check Bad once at the end of a section.
        /// </summary>
        private readonly byte[] data;
        private int position;
        private readonly int end;
        public bool Bad;

        public Reader(byte[] data, int start, int end)
        {
            this.data = data;
            this.position = start;
            this.end = end;
        }

        public int Remaining { get { return end - position; } }

        /// <summary>
        /// past the end it returns 0, which is also IdEnd, so a loop that waits for IdEnd stops on
        /// truncated data, with Bad set.
        /// </summary>
        public int Byte()
        {
            if (position >= end) { Bad = true; return 0; }
            return data[position++];
        }

        // the variable-length numbers of the 7z headers
        public ulong Number()
        {
            // each leading 1 bit of the first byte adds one more byte, least significant first,
            // and the bits below the first 0 become the top of the value. Example: 0x81 0x34 reads
            // 0x34 and then, at mask 0x40, adds 0x81 & 0x3F = 1 shifted by 8, giving 0x134. A
            // first byte of 0xFF is followed by a full 8-byte value.
            int first = Byte();
            int mask = 0x80;
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                if ((first & mask) == 0)
                {
                    ulong high = (ulong)(first & (mask - 1));
                    return value | (high << (8 * i));
                }
                value |= ((ulong)Byte()) << (8 * i);
                mask >>= 1;
            }
            return value;
        }

        // a number this format uses for sizes and counts
        public long Long()
        {
            ulong n = Number();
            if (n > long.MaxValue) { Bad = true; return 0; }
            return (long)n;
        }

        /// <summary>
        /// limit is inclusive; ReadFolder passes small limits to keep coder and bond indexes inside
        /// their arrays.
        /// </summary>
        public int Count(int limit = MaxCount)
        {
            ulong n = Number();
            if (n > (ulong)limit) { Bad = true; return 0; }
            return (int)n;
        }

        public uint UInt32()
        {
            uint value = 0;
            for (int i = 0; i < 4; i++) value |= ((uint)Byte()) << (8 * i);
            return value;
        }

        /// <summary>
        /// on failure it moves to the end, so every later read sets Bad as well.
        /// </summary>
        public byte[] Bytes(int count)
        {
            if (count < 0 || count > Remaining) { Bad = true; position = end; return new byte[0]; }
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(data, position, result, 0, count);
            position += count;
            return result;
        }

        public void Skip(long count)
        {
            if (count < 0 || count > Remaining) { Bad = true; position = end; return; }
            position += (int)count;
        }

        /// <summary>
        /// a reader for the next count bytes, and moves past them whether or not the caller reads
        /// them all; ReadFilesInfo uses this to step over properties it ignores.
        /// </summary>
        public Reader Sub(long count)
        {
            if (count < 0 || count > Remaining) { Bad = true; position = end; return new Reader(data, end, end); }
            Reader result = new Reader(data, position, position + (int)count);
            position += (int)count;
            return result;
        }

        // the bit flags: most significant bit first
        public bool[] Bits(int count)
        {
            // example: a byte 0xA0 read as 3 flags gives true, false, true; the unused low bits of
            // the last byte are dropped.
            bool[] result = new bool[count];
            int mask = 0;
            int flags = 0;
            for (int i = 0; i < count; i++)
            {
                if (mask == 0) { flags = Byte(); mask = 0x80; }
                result[i] = (flags & mask) != 0;
                mask >>= 1;
            }
            return result;
        }

        /// <summary>
        /// a first byte that is not 0 means every item is defined and no flag bytes follow.
        /// </summary>
        public bool[] Defined(int count)
        {
            if (Byte() == 0) return Bits(count);
            bool[] result = new bool[count];
            for (int i = 0; i < count; i++) result[i] = true;
            return result;
        }

        // the names are UTF-16, terminated with a zero character
        public string[] Names(int count)
        {
            // each character is two bytes, low byte first; running out of data before a terminator
            // returns null with Bad set.
            string[] result = new string[count];
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                text.Length = 0;
                while (true)
                {
                    if (Remaining < 2) { Bad = true; return null; }
                    char c = (char)(data[position] | (data[position + 1] << 8));
                    position += 2;
                    if (c == '\0') break;
                    text.Append(c);
                }
                result[i] = text.ToString();
            }
            return result;
        }
    }

    // reads the whole header. 7z archives end with the header; it may itself be stored
    // compressed, marked with an "encoded header" which describes how to decode it
    private string ReadHeaders()
    {
        // bytes 8 to 11 hold the CRC of bytes 12 to 31, that is the offset (12..19), size (20..27)
        // and CRC (28..31) of the header at the end.
        byte[] start = ReadAt(0, StartHeaderSize);
        if (start == null) return "not a 7z archive (too short)";
        for (int i = 0; i < Signature.Length; i++)
        {
            if (start[i] != Signature[i]) return "not a 7z archive";
        }
        // only the major version byte is checked; the minor one is just shown in the message.
        if (start[6] != 0) return "unsupported 7z version " + start[6] + "." + start[7];
        if (PackCrc32.Of(start, 12, 20) != LittleEndian32(start, 8))
            return "damaged 7z archive (start header)";

        // the offset is counted from the end of the start header, hence the StartHeaderSize added
        // when reading.
        ulong headerOffset = LittleEndian64(start, 12);
        ulong headerSize = LittleEndian64(start, 20);
        uint headerCrc = LittleEndian32(start, 28);
        // no header at all: Error stays null and Entries stays empty.
        if (headerSize == 0) return null; // an empty archive

        if (headerSize > MaxHeaderSize || headerOffset > (ulong)file.Length)
            return "damaged 7z archive (header position)";
        byte[] header = ReadAt(StartHeaderSize + (long)headerOffset, (int)headerSize);
        if (header == null) return "damaged 7z archive (truncated)";
        if (PackCrc32.Of(header, 0, header.Length) != headerCrc)
            return "damaged 7z archive (header CRC)";

        // an encoded header decodes to another header, which may itself be encoded; more than 4
        // levels is treated as damage.
        for (int depth = 0; depth < 4; depth++)
        {
            Reader reader = new Reader(header, 0, header.Length);
            int id = reader.Byte();
            if (id == IdHeader) return ReadHeader(reader);
            if (id != IdEncodedHeader) return "damaged 7z archive (unknown header)";

            StreamsInfo info = new StreamsInfo();
            string problem = ReadStreamsInfo(reader, info);
            if (problem != null) return problem;

            // only the first folder is used, and its whole output becomes the next header to
            // parse.
            if (info.Folders.Count == 0) return "damaged 7z archive (empty header)";
            Folder folder = info.Folders[0];
            if (folder.UnpackSize > MaxHeaderSize) return "damaged 7z archive (header size)";
            byte[] decoded = new byte[folder.UnpackSize];
            problem = DecodeAll(info, 0, decoded);
            if (problem != null) return problem;
            if (folder.HasCrc && PackCrc32.Of(decoded, 0, decoded.Length) != folder.Crc)
                return "damaged 7z archive (header CRC)";
            header = decoded;
        }
        return "damaged 7z archive (header nesting)";
    }

    /// <summary>
    /// the sections must come in this fixed order and each is optional; the last byte must be
    /// IdEnd.
    /// </summary>
    private string ReadHeader(Reader reader)
    {
        int id = reader.Byte();
        if (id == IdArchiveProperties)
        {
            // these sections are skipped
            while (!reader.Bad && reader.Long() != 0) reader.Skip(reader.Long());
            id = reader.Byte();
        }
        // extra streams that headers can point to are not read, so such archives are refused.
        if (id == IdAdditionalStreamsInfo) return "unsupported 7z archive (additional streams)";
        if (id == IdMainStreamsInfo)
        {
            string problem = ReadStreamsInfo(reader, main);
            if (problem != null) return problem;
            id = reader.Byte();
        }
        if (id == IdFilesInfo)
        {
            string problem = ReadFilesInfo(reader);
            if (problem != null) return problem;
            id = reader.Byte();
        }
        if (id != IdEnd || reader.Bad) return "damaged 7z archive (header)";
        return null;
    }

    /// <summary>
    /// also fills Sizes, HasCrc and Crcs with one value per file stream, and gives each packed
    /// stream its file offset.
    /// </summary>
    private string ReadStreamsInfo(Reader reader, StreamsInfo info)
    {
        int id = reader.Byte();
        if (id == IdPackInfo)
        {
            ReadPackInfo(reader, info);
            id = reader.Byte();
        }
        if (id == IdUnpackInfo)
        {
            string problem = ReadUnpackInfo(reader, info);
            if (problem != null) return problem;
            id = reader.Byte();
        }
        if (id == IdSubStreamsInfo)
        {
            ReadSubStreamsInfo(reader, info);
            id = reader.Byte();
        }
        else
        {
            // no such section: each folder is one unpacked stream, and the unpack info's CRC
            // values apply to it
            foreach (Folder folder in info.Folders)
            {
                info.Sizes.Add(folder.UnpackSize);
                info.HasCrc.Add(folder.HasCrc);
                info.Crcs.Add(folder.Crc);
            }
        }
        if (id != IdEnd || reader.Bad) return "damaged 7z archive (streams)";

        // the packed streams are laid out right after the start header
        info.PackOffsets = new long[info.PackSizes.Length];
        // example: PackPos 0 and sizes 100 and 50 give offsets 32 and 132, and the end at 182 must
        // not pass the end of the file.
        long offset = StartHeaderSize + info.PackPos;
        for (int i = 0; i < info.PackSizes.Length; i++)
        {
            info.PackOffsets[i] = offset;
            offset += info.PackSizes[i];
        }
        // the folders take the packed streams in turn; together they must not need more than the
        // number of sizes listed.
        int first = 0;
        foreach (Folder folder in info.Folders)
        {
            folder.FirstPackStream = first;
            first += folder.PackedStreams.Length;
        }
        if (first > info.PackSizes.Length || offset > file.Length || offset < StartHeaderSize)
            return "damaged 7z archive (packed streams)";
        return null;
    }

    /// <summary>
    /// the packed streams' CRCs are read only to get past them and are not checked.
    /// </summary>
    private void ReadPackInfo(Reader reader, StreamsInfo info)
    {
        info.PackPos = reader.Long();
        int count = reader.Count();
        info.PackSizes = new long[count];
        for (int id = reader.Byte(); id != IdEnd && !reader.Bad; id = reader.Byte())
        {
            if (id == IdSize)
            {
                for (int i = 0; i < count; i++) info.PackSizes[i] = reader.Long();
            }
            else if (id == IdCrc)
            {
                // one CRC per defined flag, in order.
                bool[] defined = reader.Defined(count);
                foreach (bool d in defined) if (d) reader.UInt32();
            }
            else reader.Skip(reader.Long());
        }
    }

    /// <summary>
    /// reads the folders first, then all unpack sizes in folder order, then the optional folder
    /// CRCs.
    /// </summary>
    private string ReadUnpackInfo(Reader reader, StreamsInfo info)
    {
        if (reader.Byte() != IdFolder) return "damaged 7z archive (folders)";
        int count = reader.Count();
        // the folder records must follow inline; a non-zero flag would point elsewhere.
        if (reader.Byte() != 0) return "unsupported 7z archive (external folders)";
        for (int i = 0; i < count && !reader.Bad; i++)
        {
            string folderProblem;
            Folder folder = ReadFolder(reader, out folderProblem);
            if (folder == null) return folderProblem;
            info.Folders.Add(folder);
        }
        // the sizes could not be read earlier, because the number of outputs per folder is known
        // only once all folders are parsed.
        if (reader.Byte() != IdCodersUnpackSize) return "damaged 7z archive (unpack sizes)";
        foreach (Folder folder in info.Folders)
        {
            for (int i = 0; i < folder.UnpackSizes.Length; i++) folder.UnpackSizes[i] = reader.Long();
        }
        // the loop also stops on IdEnd when the data runs out, and Bad then reports the damage.
        for (int id = reader.Byte(); id != IdEnd && !reader.Bad; id = reader.Byte())
        {
            if (id == IdCrc)
            {
                bool[] defined = reader.Defined(info.Folders.Count);
                for (int i = 0; i < defined.Length; i++)
                {
                    if (defined[i]) { info.Folders[i].HasCrc = true; info.Folders[i].Crc = reader.UInt32(); }
                }
            }
            else reader.Skip(reader.Long());
        }
        return reader.Bad ? "damaged 7z archive (folders)" : null;
    }

    /// <summary>
    /// problem starts as the general damage message, so each early return of null reports it unless
    /// a more precise message replaces it.
    /// </summary>
    private static Folder ReadFolder(Reader reader, out string problem)
    {
        problem = "damaged 7z archive (folder)";
        int coders = reader.Count(32);
        if (coders == 0) return null;
        Folder folder = new Folder();
        folder.Coders = new Coder[coders];
        int totalIn = 0;
        int totalOut = 0;
        for (int i = 0; i < coders; i++)
        {
            // flags: the low 4 bits give the ID length, 0x10 means explicit stream counts and 0x20
            // means properties follow.
            int flags = reader.Byte();
            if ((flags & 0xC0) != 0) { problem = "unsupported 7z archive (alternative methods)"; return null; }
            Coder coder = new Coder();
            int idSize = flags & 0x0F;
            if (idSize > 8) return null;
            // the ID bytes are big-endian: 03 01 01 gives 0x030101, MethodLzma.
            for (int j = 0; j < idSize; j++) coder.Method = (coder.Method << 8) | (uint)reader.Byte();
            if ((flags & 0x10) != 0)
            {
                coder.InStreams = reader.Count(32);
                coder.OutStreams = reader.Count(32);
            }
            else { coder.InStreams = 1; coder.OutStreams = 1; }
            // properties are limited to 64 KiB by the count limit.
            if ((flags & 0x20) != 0) coder.Properties = reader.Bytes(reader.Count(65536));
            totalIn += coder.InStreams;
            totalOut += coder.OutStreams;
            folder.Coders[i] = coder;
        }
        if (reader.Bad || totalOut == 0 || totalIn > 64 || totalOut > 64) return null;
        // every output but the main one feeds some input, so there are totalOut - 1 bonds.
        // Example: BCJ then LZMA, each 1 in and 1 out, gives 2 outputs, 1 bond and 2 - 1 = 1
        // packed stream.
        int bonds = totalOut - 1;
        folder.BindIn = new int[bonds];
        folder.BindOut = new int[bonds];
        for (int i = 0; i < bonds; i++)
        {
            folder.BindIn[i] = reader.Count(totalIn - 1);
            folder.BindOut[i] = reader.Count(totalOut - 1);
        }
        // the inputs left without a bond are the packed streams.
        int packed = totalIn - bonds;
        if (packed < 1) return null;
        folder.PackedStreams = new int[packed];
        // with one packed stream its index is not stored: it is the first input no bond uses. With
        // more, the indexes are listed explicitly.
        if (packed == 1)
        {
            folder.PackedStreams[0] = -1;
            for (int i = 0; i < totalIn; i++) if (Array.IndexOf(folder.BindIn, i) < 0) { folder.PackedStreams[0] = i; break; }
            if (folder.PackedStreams[0] < 0) return null;
        }
        else for (int i = 0; i < packed; i++) folder.PackedStreams[i] = reader.Count(totalIn - 1);

        // the main output is the first output no bond uses; its size is the folder's UnpackSize.
        folder.MainOut = -1;
        for (int i = 0; i < totalOut; i++) if (Array.IndexOf(folder.BindOut, i) < 0) { folder.MainOut = i; break; }
        folder.UnpackSizes = new long[totalOut];
        if (folder.MainOut < 0 || reader.Bad) return null;
        problem = null;
        return folder;
    }

    /// <summary>
    /// splits each folder's output into file streams: a folder with n streams lists n - 1 sizes,
    /// and the last one gets what is left. Example: UnpackSize 100 with sizes 30 and 50 gives 30,
    /// 50 and 20.
    /// </summary>
    private static void ReadSubStreamsInfo(Reader reader, StreamsInfo info)
    {
        int id = reader.Byte();
        if (id == IdNumUnpackStream)
        {
            foreach (Folder folder in info.Folders) folder.UnpackStreams = reader.Count();
            id = reader.Byte();
        }
        // the sizes are needed only for folders with more than one stream, so a missing IdSize is
        // damage only there.
        bool hasSizes = id == IdSize;
        foreach (Folder folder in info.Folders)
        {
            int substreams = folder.UnpackStreams;
            if (substreams == 0) continue;
            long total = 0;
            for (int i = 1; i < substreams; i++)
            {
                if (!hasSizes) { reader.Bad = true; return; }
                long size = reader.Long();
                info.Sizes.Add(size);
                total += size;
            }
            // a negative remainder means the listed sizes add up to more than the folder holds.
            long last = folder.UnpackSize - total;
            if (last < 0 || total < 0) { reader.Bad = true; return; }
            info.Sizes.Add(last);
        }
        if (hasSizes) id = reader.Byte();
        int unknown = 0;
        foreach (Folder folder in info.Folders)
        {
            // a single stream takes the folder's CRC; the others are "unknown" and get their CRCs
            // from the optional list below, in stream order.
            bool single = folder.UnpackStreams == 1 && folder.HasCrc;
            for (int i = 0; i < folder.UnpackStreams; i++)
            {
                info.HasCrc.Add(single);
                info.Crcs.Add(single ? folder.Crc : 0);
                if (!single) unknown++;
            }
        }
        while (id != IdEnd && !reader.Bad)
        {
            if (id == IdCrc)
            {
                bool[] defined = reader.Defined(unknown);
                int known = 0;
                for (int i = 0; i < info.HasCrc.Count; i++)
                {
                    // skips the streams whose CRC came from their folder, so known counts only the
                    // unknown streams, as the defined flags do.
                    if (info.HasCrc[i] && IsKnownFromFolder(info, i)) continue;
                    if (known < defined.Length && defined[known]) { info.HasCrc[i] = true; info.Crcs[i] = reader.UInt32(); }
                    known++;
                }
            }
            else reader.Skip(reader.Long());
            id = reader.Byte();
        }
    }

    /// <summary>
    /// true when the stream is the only one in a folder with a CRC, the same test as single above.
    /// </summary>
    private static bool IsKnownFromFolder(StreamsInfo info, int stream)
    {
        int first = 0;
        foreach (Folder folder in info.Folders)
        {
            if (stream < first + folder.UnpackStreams) return folder.UnpackStreams == 1 && folder.HasCrc;
            first += folder.UnpackStreams;
        }
        return false;
    }

    /// <summary>
    /// first collects the properties for all count files, then pairs each file that has data with
    /// the next file stream of main.
    /// </summary>
    private string ReadFilesInfo(Reader reader)
    {
        int count = reader.Count();
        bool[] empty = null;
        bool[] emptyAreFiles = null;
        string[] names = null;
        int emptyCount = 0;
        while (!reader.Bad)
        {
            // each property is an ID, a size and that many bytes; the ones not handled here are
            // skipped through Sub.
            long id = reader.Long();
            if (id == IdEnd) break;
            long size = reader.Long();
            Reader data = reader.Sub(size);
            if (id == IdEmptyStream)
            {
                empty = data.Bits(count);
                emptyCount = 0;
                foreach (bool e in empty) if (e) emptyCount++;
            }
            else if (id == IdEmptyFile)
            {
                // empty-file flags exist only for the empty entries, so their count comes from the
                // empty-stream flags, which must come first.
                emptyAreFiles = data.Bits(emptyCount);
            }
            else if (id == IdName)
            {
                if (data.Byte() != 0) return "unsupported 7z archive (external names)";
                names = data.Names(count);
            }
            if (data.Bad) return "damaged 7z archive (files)";
        }
        // names are required; without them the entries cannot be built.
        if (reader.Bad || (count > 0 && names == null)) return "damaged 7z archive (files)";

        // folder and inFolder walk the folders and their streams, stream walks main.Sizes, and
        // emptyIndex walks the empty-file flags.
        int folder = 0, inFolder = 0, stream = 0, emptyIndex = 0;
        for (int i = 0; i < count; i++)
        {
            SevenZipEntry entry = new SevenZipEntry();
            // slashes become backslashes in entry names.
            entry.Name = names[i].Replace('/', '\\');
            if (empty != null && empty[i])
            {
                // the empty-file flags cover just the empty entries, one per empty entry
                entry.IsDirectory = emptyAreFiles == null || emptyIndex >= emptyAreFiles.Length || !emptyAreFiles[emptyIndex];
                emptyIndex++;
                Entries.Add(entry);
                continue;
            }
            while (inFolder == 0 && folder < main.Folders.Count && main.Folders[folder].UnpackStreams == 0) folder++;
            if (folder >= main.Folders.Count || stream >= main.Sizes.Count)
                return "damaged 7z archive (file data)";
            entry.Folder = folder;
            entry.Size = main.Sizes[stream];
            entry.HasCrc = main.HasCrc[stream];
            entry.Crc = main.Crcs[stream];
            stream++;
            // once a folder's streams are used up, the next file starts in the next folder.
            if (++inFolder >= main.Folders[folder].UnpackStreams) { folder++; inFolder = 0; }
            Entries.Add(entry);
        }
        return null;
    }

    // ------------------------------------------------------------------
    //  decoding

    private static string MethodName(ulong method)
    {
        // names for messages about methods that are not supported; other IDs are shown in
        // hexadecimal.
        switch (method)
        {
            case 0x0303011B: return "BCJ2";
            case 0x030401: return "PPMd";
            case 0x040108: return "Deflate";
            case 0x040202: return "BZip2";
            case 0x06F10701: return "AES (encrypted archive)";
            case 0x0A: return "ARM64";
        }
        return "0x" + method.ToString("X");
    }

    /// <summary>
    /// builds the stream for one coder output by finding the coder that owns it and building that
    /// coder's input first, recursively, until a packed stream in the file is reached. depth can
    /// exceed the number of coders only if the bonds form a loop, which ends the recursion with an
    /// error.
    /// </summary>
    private Stream CreateOutStream(StreamsInfo info, Folder folder, int outIndex, int depth, out string problem)
    {
        problem = null;
        if (depth > folder.Coders.Length) { problem = "damaged 7z archive (coder loop)"; return null; }
        int inBase = 0;
        int outBase = 0;
        int coderIndex = -1;
        // outputs and inputs are numbered across all coders in order, so the owner is found by
        // adding up the counts; inBase is then that coder's first input.
        for (int i = 0; i < folder.Coders.Length; i++)
        {
            if (outIndex < outBase + folder.Coders[i].OutStreams) { coderIndex = i; break; }
            outBase += folder.Coders[i].OutStreams;
            inBase += folder.Coders[i].InStreams;
        }
        if (coderIndex < 0) { problem = "damaged 7z archive (coder)"; return null; }
        Coder coder = folder.Coders[coderIndex];
        if (coder.InStreams != 1 || coder.OutStreams != 1)
        {
            problem = "unsupported compression method " + MethodName(coder.Method);
            return null;
        }

        int inIndex = inBase;
        Stream input;
        // the input is either bound to another coder's output or one of the folder's packed
        // streams.
        int bond = Array.IndexOf(folder.BindIn, inIndex);
        if (bond >= 0)
        {
            // this input comes from another coder
            input = CreateOutStream(info, folder, folder.BindOut[bond], depth + 1, out problem);
            if (input == null) return null;
        }
        else
        {
            // a packed stream of the folder: read it straight from the archive file
            int packedIndex = Array.IndexOf(folder.PackedStreams, inIndex);
            int global = folder.FirstPackStream + packedIndex;
            if (packedIndex < 0 || global >= info.PackSizes.Length)
            { problem = "damaged 7z archive (packed stream)"; return null; }
            input = new ArchiveSlice(file, info.PackOffsets[global], info.PackSizes[global]);
        }

        // the size of this output, which the LZMA decoders need to know where the data ends.
        long outSize = folder.UnpackSizes[outIndex];
        switch (coder.Method)
        {
            case MethodCopy:
                return input;

            case MethodLzma2:
            case MethodLzma:
            {
                LzmaStream lzma = new LzmaStream(input, coder.Properties, outSize, coder.Method == MethodLzma2, ref window);
                if (lzma.Error != null) { problem = lzma.Error; return null; }
                return lzma;
            }

            case MethodDelta:
            {
                // the property byte holds the distance minus one, so 0 means 1 and no property
                // also means 1.
                int distance = coder.Properties != null && coder.Properties.Length > 0 ? coder.Properties[0] + 1 : 1;
                return new DeltaStream(input, distance);
            }

            case MethodBcj:
                // a BCJ filter whose start offset is not zero is refused.
                if (coder.Properties != null && coder.Properties.Length >= 4 && LittleEndian32(coder.Properties, 0) != 0)
                { problem = "unsupported BCJ start offset"; return null; }
                return new BcjX86Stream(input);
        }
        problem = "unsupported compression method " + MethodName(coder.Method);
        return null;
    }

    /// <summary>
    /// decoders report faults through Error instead of throwing; other streams have none.
    /// </summary>
    private static string StreamError(Stream stream)
    {
        IDecoderStream decoder = stream as IDecoderStream;
        return decoder == null ? null : decoder.Error;
    }

    /// <summary>
    /// decodes a folder's main output into target; only used for encoded headers, whose size is
    /// known in advance.
    /// </summary>
    private string DecodeAll(StreamsInfo info, int folderIndex, byte[] target)
    {
        Folder folder = info.Folders[folderIndex];
        string problem;
        Stream output = CreateOutStream(info, folder, folder.MainOut, 0, out problem);
        if (output == null) return problem;
        int done = 0;
        while (done < target.Length)
        {
            int read = output.Read(target, done, target.Length - done);
            if (read <= 0) return StreamError(output) ?? "damaged 7z archive (header data)";
            done += read;
        }
        return null;
    }

    /// <summary>Writes every file into the path the caller gives it; the archive is one pass
    /// over the data, so it must meet every entry in archive order. written reports the output
    /// bytes, stopped is checked between folders.</summary>
    public bool Extract(Func<SevenZipEntry, string> target, Action<long> written, Func<bool> stopped)
    {
        // a stopped or failed extraction leaves its reason in Error and returns false; data
        // already written stays on disk.
        if (Error != null) return false;

        // the files without data (directories and empty files) first
        foreach (SevenZipEntry entry in Entries)
        {
            if (entry.Folder >= 0) continue;
            string path = target(entry);
            if (path == null) continue;
            if (entry.IsDirectory) Directory.CreateDirectory(path);
            else using (OpenForWrite(path)) { }
        }

        // the files that have data, grouped by the folder (solid block) they come from
        List<SevenZipEntry>[] groups = new List<SevenZipEntry>[main.Folders.Count];
        // entries are grouped in header order, which is also the order of their data inside each
        // folder.
        foreach (SevenZipEntry entry in Entries)
        {
            if (entry.Folder < 0) continue;
            if (groups[entry.Folder] == null) groups[entry.Folder] = new List<SevenZipEntry>();
            groups[entry.Folder].Add(entry);
        }

        // one buffer for every copy; each file is read in pieces of at most 64 KiB.
        byte[] buffer = new byte[64 * 1024];
        for (int f = 0; f < main.Folders.Count; f++)
        {
            List<SevenZipEntry> files = groups[f];
            if (files == null) continue;
            if (stopped()) { Error = "stopped"; return false; }

            string[] paths = new string[files.Count];
            bool anyFile = false;
            long groupSize = 0;
            for (int i = 0; i < files.Count; i++)
            {
                paths[i] = target(files[i]);
                anyFile = anyFile || paths[i] != null;
                groupSize += files[i].Size;
            }
            // when the caller wants none of a folder's files, the folder is not decoded but its
            // size is still reported, so the progress total adds up.
            if (!anyFile) { written(groupSize); continue; } // nothing here to write

            string problem;
            Stream decoder = CreateOutStream(main, main.Folders[f], main.Folders[f].MainOut, 0, out problem);
            if (decoder == null) { Error = problem; return false; }

            // a file the caller skips (null path) is still decoded, because the next file's data
            // comes after it in the same stream.
            for (int i = 0; i < files.Count; i++)
            {
                SevenZipEntry entry = files[i];
                string path = paths[i];
                FileStream output = path != null ? OpenForWrite(path) : null;
                try
                {
                    // the CRC runs over the chunks as they pass, starting from all ones and
                    // inverted at the end, the same as PackCrc32.Of over the whole file.
                    uint crc = 0xFFFFFFFF;
                    long left = entry.Size;
                    while (left > 0)
                    {
                        // reads no more than the entry has left, so the next entry starts at the
                        // right place in the decoder's output.
                        int read = decoder.Read(buffer, 0, (int)Math.Min((long)buffer.Length, left));
                        if (read <= 0) { Error = StreamError(decoder) ?? "the data ends too early"; Error += " (" + entry.Name + ")"; return false; }
                        crc = PackCrc32.Update(crc, buffer, 0, read);
                        if (output != null) output.Write(buffer, 0, read);
                        left -= read;
                        written(read);
                    }
                    // checked only when the header gives a CRC for the file.
                    if (entry.HasCrc && ~crc != entry.Crc) { Error = "CRC error in " + entry.Name; return false; }
                }
                finally { if (output != null) output.Dispose(); }
            }

            // a fault the decoder found after the last file was read is still reported.
            string failure = StreamError(decoder);
            if (failure != null) { Error = failure; return false; }
        }
        return true;
    }

    /// <summary>
    /// creates the parent directories and clears a read-only flag, so that FileMode.Create can
    /// replace an existing file.
    /// </summary>
    private static FileStream OpenForWrite(string path)
    {
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        if (File.Exists(path))
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
    }
}

/// <summary>
/// the usual CRC-32 with the reflected polynomial 0xEDB88320, one table lookup per byte.
/// </summary>
internal static class PackCrc32
{
    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        uint[] result = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i;
            for (int j = 0; j < 8; j++) r = (r & 1) != 0 ? 0xEDB88320u ^ (r >> 1) : r >> 1;
            result[i] = r;
        }
        return result;
    }

    /// <summary>
    /// works on the raw register: start from 0xFFFFFFFF, chain calls across chunks and invert the
    /// result once at the end.
    /// </summary>
    public static uint Update(uint crc, byte[] data, int offset, int count)
    {
        uint[] table = Table;
        for (int i = offset, end = offset + count; i < end; i++)
            crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// the finished CRC of one range; for example, Of(start, 12, 20) checks the start header's last
    /// 20 bytes.
    /// </summary>
    public static uint Of(byte[] data, int offset, int count)
    {
        return ~Update(0xFFFFFFFF, data, offset, count);
    }
}

/// <summary>
/// a forward-only readable stream wrapping another one; seeking, length and writing are refused.
/// </summary>
internal abstract class DecoderStreamBase : Stream, IDecoderStream
{
    protected readonly Stream Inner;

    protected DecoderStreamBase(Stream inner) { Inner = inner; }

    public virtual string Error
    {
        // by default a decoder reports the error of the stream under it, so asking the outermost
        // stream of a chain finds a fault anywhere below.
        get { IDecoderStream decoder = Inner as IDecoderStream; return decoder != null ? decoder.Error : null; }
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
}

// a slice of the archive file
internal sealed class ArchiveSlice : DecoderStreamBase
{
    private readonly long start;
    private readonly long length;
    private long position;

    public ArchiveSlice(Stream file, long start, long length) : base(file)
    {
        this.start = start;
        this.length = length;
    }

    /// <summary>
    /// the file stream underneath has no error of its own, so the chain stops here.
    /// </summary>
    public override string Error { get { return null; } }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // past the slice's length it reads 0 bytes, like the end of a stream, even when the file
        // goes on.
        if (position >= length) return 0;
        if (count > length - position) count = (int)(length - position);
        // the position is set before every read because all slices and header reads share one
        // FileStream, and another slice may have moved it in between.
        Inner.Position = start + position;
        int read = Inner.Read(buffer, offset, count);
        if (read > 0) position += read;
        return read;
    }
}
}
