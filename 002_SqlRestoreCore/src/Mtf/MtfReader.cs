using System.Buffers.Binary;

namespace SqlRestore.Core.Mtf;

public sealed class MtfBlock
{
    public required string Type { get; init; }          // TAPE / VOLB / SSET / SFMB / FILE / SPAD / ESET / EOTM
    public long Offset { get; init; }                   // start of the 52-byte block header inside the file
    public uint Attributes { get; init; }
    public ushort FirstStreamOffset { get; init; }      // bytes from block start to the first stream header
    public byte OsId { get; init; }
    public byte OsVersion { get; init; }
    public long DisplayableSize { get; init; }
    public long FormatLogicalAddress { get; init; }
    public uint ControlBlockId { get; init; }
    public ushort OsSpecificSize { get; init; }
    public ushort OsSpecificOffset { get; init; }
    public byte StringType { get; init; }
    public int LogicalBlockSize { get; set; }           // for TAPE: the logical block size it records
    public List<MtfStream> Streams { get; } = [];
    public override string ToString() => $"{Type} @0x{Offset:X} streams={string.Join(",", Streams.Select(s => $"{s.Id}({s.Length})"))}";
}

public sealed class MtfStream
{
    public required string Id { get; init; }            // e.g. SPAD
    public long HeaderOffset { get; init; }
    public long DataOffset => HeaderOffset + MtfReader.StreamHeaderSize;
    public ushort FileSystemAttributes { get; init; }
    public ushort MediaFormatAttributes { get; init; }
    public long Length { get; init; }
    public ushort EncryptionAlgorithm { get; init; }
    public ushort CompressionAlgorithm { get; init; }
}

/// <summary>
/// Minimal reader for the MTF block and stream headers of SQL Server backup files.
/// </summary>
public static class MtfReader
{
    public const int BlockHeaderSize = 52;
    public const int StreamHeaderSize = 22;

    public static IReadOnlyList<MtfBlock> ReadBlocks(Stream stream)
    {
        var blocks = new List<MtfBlock>();
        var b = new byte[BlockHeaderSize];
        var sb = new byte[StreamHeaderSize];
        var length = stream.Length;
        long pos = 0;

        // Block n+1 starts at the first 512-boundary (desc 5.3.2.2) not before n's streams end; bytes that
        // are no block header are skipped in 512-byte steps. The TAPE block records the logical block size.
        var blockSize = 1024;
        while (pos + BlockHeaderSize <= length)
        {
            stream.Position = pos;
            ReadExactly(stream, b);
            var type = System.Text.Encoding.ASCII.GetString(b, 0, 4);
            if (!IsBlock(b))
            {
                // A failed header moves to the next 512 boundary; pos + 1 makes sure an aligned
                // position still moves on.
                pos = AlignUp(pos + 1, 512);
                continue;
            }

            var block = new MtfBlock
            {
                Type = type,
                Offset = pos,
                Attributes = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)),
                FirstStreamOffset = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8)),
                OsId = b[10],
                OsVersion = b[11],
                DisplayableSize = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(12)),
                FormatLogicalAddress = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(20)),
                ControlBlockId = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(36)),
                OsSpecificSize = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(44)),
                OsSpecificOffset = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(46)),
                StringType = b[48],
            };

            if (type == "TAPE")
            {
                // TAPE OS-specific part = MTF_TAPE structure (desc 3.4.10): LogicalBlockSize at byte 32
                stream.Position = pos + BlockHeaderSize;
                var tape = new byte[40];
                ReadExactly(stream, tape);
                // Sizes outside 512 to 65535 are ignored and the previous block size kept.
                var lbs = BinaryPrimitives.ReadUInt16LittleEndian(tape.AsSpan(32));
                if (lbs is >= 512 and <= 0xFFFF)
                {
                    blockSize = lbs;
                }
                block.LogicalBlockSize = blockSize;
            }

            // An SFMB block is taken as one 512-byte unit without reading its streams.
            var next = type == "SFMB" ? pos + 512
                : ReadStreams(stream, block, sb, length);

            blocks.Add(block);
            // The next block starts at least 512 bytes further, even when the streams ended
            // earlier, so the loop always advances.
            pos = Math.Max(AlignUp(next, 512), pos + 512);
        }
        return blocks;
    }

    private static long ReadStreams(Stream stream, MtfBlock block, byte[] buf, long length)
    {
        var pos = block.Offset + block.FirstStreamOffset;
        while (pos + StreamHeaderSize <= length)
        {
            stream.Position = pos;
            ReadExactly(stream, buf);
            var id = System.Text.Encoding.ASCII.GetString(buf, 0, 4);
            if (!IsPrintableTag(id))
            {
                return pos; // end of this block's streams
            }

            var s = new MtfStream
            {
                Id = id,
                HeaderOffset = pos,
                FileSystemAttributes = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(4)),
                MediaFormatAttributes = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(6)),
                Length = BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(8)),
                EncryptionAlgorithm = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(16)),
                CompressionAlgorithm = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(18)),
            };
            block.Streams.Add(s);

            // Defensive bound: a length that runs past the file end means a malformed/unsupported
            // stream; stop header parsing for this block.
            var next = s.DataOffset + s.Length;
            if (s.Length < 0 || next > length)
            {
                // Returning the file length ends the block scan, as no later header can be
                // trusted.
                return length;
            }
            if (id == "SPAD")
            {
                return next; // padding extends to the byte before the next block header (desc 5.3.2.2)
            }

            // Stream headers start on 4-byte boundaries after the data of the one before.
            pos = AlignUp(next, 4);
        }
        return pos;
    }

    private static bool IsBlock(ReadOnlySpan<byte> header)
    {
        if (!IsPrintableTag(System.Text.Encoding.ASCII.GetString(header[..4])))
        {
            return false;
        }
        // The header is valid when the XOR of its first 25 little-endian words equals the checksum
        // word at byte 50.
        ushort sum = 0;
        for (var i = 0; i < 50; i += 2)
        {
            sum ^= BinaryPrimitives.ReadUInt16LittleEndian(header[i..]);
        }
        return sum == BinaryPrimitives.ReadUInt16LittleEndian(header[50..]);
    }

    /// <summary>MTF_DATE_TIME: year:14 month:4 day:5 hour:5 minute:6 second:6 in 5 big-endian bytes.
    /// Returns null when the decoded parts are out of range (garbage date).</summary>
    public static DateTime? DecodeDate(ReadOnlySpan<byte> b)
    {
        // The 5 bytes form a 40-bit big-endian value; the year takes its top 14 bits.
        var v = ((ulong)b[0] << 32) | ((ulong)b[1] << 24) | ((ulong)b[2] << 16) | ((ulong)b[3] << 8) | b[4];
        var year = (int)(v >> 26);
        var month = (int)(v >> 22) & 0xF;
        var day = (int)(v >> 17) & 0x1F;
        var hour = (int)(v >> 12) & 0x1F;
        var minute = (int)(v >> 6) & 0x3F;
        var second = (int)v & 0x3F;
        // DaysInMonth is only called after the month has been checked to lie in 1 to 12, so it
        // cannot throw.
        if (year is < 1900 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 59)
        {
            return null;
        }
        return new DateTime(year, month, day, hour, minute, second);
    }

    private static bool IsPrintableTag(string id)
    {
        foreach (var c in id)
        {
            if (c is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9')))
            {
                return false;
            }
        }
        return true;
    }

    internal static long AlignUp(long value, int alignment) => (value + alignment - 1) / alignment * alignment;

    internal static void ReadExactly(Stream s, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked, so it is called until the buffer is
            // full; 0 means the end of the stream.
            var n = s.Read(buffer[read..]);
            if (n == 0)
            {
                throw new EndOfStreamException();
            }
            read += n;
        }
    }
}
