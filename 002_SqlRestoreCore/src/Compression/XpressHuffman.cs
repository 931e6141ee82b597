using System.Buffers.Binary;

namespace SqlRestore.Core.Compression;

/// <summary>
/// The LZ77+Huffman decompression of [MS-XCA] section 2.2: blocks of a 256-byte table of code
/// lengths and a bitstream of 16-bit words, with match length escapes read from the byte stream
/// between the words.
/// </summary>
public static class XpressHuffman
{
    private const int BlockSize = 65536;

    /// <summary>Decompresses <paramref name="input"/> into exactly the bytes of <paramref name="output"/>.</summary>
    public static void Decompress(ReadOnlySpan<byte> input, byte[] output) => Decode(input, output, output.Length);

    /// <summary>Decompresses one chunk whose size is not given: it ends with the end symbol at the end of the input.</summary>
    public static byte[] DecompressChunk(ReadOnlySpan<byte> input) => Decode(input, new byte[Math.Max(1024, input.Length * 4)], -1);

    /// <summary>
    /// Decodes into <paramref name="output"/> <paramref name="expected"/> bytes, or up to the final end
    /// symbol when it is -1, growing the array then.
    /// </summary>
    private static byte[] Decode(ReadOnlySpan<byte> input, byte[] output, int expected)
    {
        var table = new ushort[1 << 15];
        int done = 0, pos = 0, zeroWords = 0;
        while (expected < 0 || done < expected)
        {
            if (input.Length - pos < 256)
                throw new InvalidDataException("Xpress Huffman data ends before the code table of a block.");
            BuildTable(input.Slice(pos, 256), table);
            pos += 256;
            uint bits = (uint)NextWord(input, ref pos, ref zeroWords) << 16 | NextWord(input, ref pos, ref zeroWords);
            int count = 32;
            // A block ends once its 65,536 bytes are produced, even when its last match ran past
            // that point; the next block's table starts at the current byte position.
            for (int blockEnd = done + BlockSize; done < blockEnd && (expected < 0 || done < expected);)
            {
                int entry = table[bits >> 17];
                int symbol = entry & 511;
                Skip(entry >> 9, input, ref pos, ref zeroWords, ref bits, ref count);
                if (symbol < 256)
                {
                    Grow(ref output, done);
                    output[done++] = (byte)symbol;
                    continue;
                }
                // Symbol 256 is also an ordinary match (length 3, offset 1): it ends a chunk of
                // unknown size only once the input is used up.
                if (symbol == 256 && expected < 0 && pos >= input.Length)
                    return output.AsSpan(0, done).ToArray();
                long length = symbol & 15;
                int offsetBits = (symbol - 256) >> 4;
                if (length == 15)
                {
                    length = Byte(input, pos++);
                    if (length == 255)
                    {
                        length = Byte(input, pos) | Byte(input, pos + 1) << 8;
                        pos += 2;
                        if (length == 0)
                        {
                            if (input.Length - pos < 4) throw Truncated();
                            length = BinaryPrimitives.ReadUInt32LittleEndian(input[pos..]);
                            pos += 4;
                        }
                    }
                    else length += 15;
                }
                length += 3;
                int offset = (1 << offsetBits) | (offsetBits == 0 ? 0 : (int)(bits >> (32 - offsetBits)));
                Skip(offsetBits, input, ref pos, ref zeroWords, ref bits, ref count);
                if (offset > done || done + length > (expected >= 0 ? expected : Array.MaxLength))
                    throw new InvalidDataException("An Xpress Huffman match reaches outside the output.");
                // Byte by byte, since a match may overlap the bytes it produces.
                Grow(ref output, done + (int)length - 1);
                for (int end = done + (int)length; done < end; done++) output[done] = output[done - offset];
            }
        }
        return output;
    }

    /// <summary>
    /// Builds the 2^15-entry lookup table of canonical codes (symbol | length &lt;&lt; 9); the
    /// lengths must fill it exactly.
    /// </summary>
    private static void BuildTable(ReadOnlySpan<byte> lengths, ushort[] table)
    {
        int filled = 0;
        for (int length = 1; length <= 15; length++)
        {
            for (int symbol = 0; symbol < 512; symbol++)
            {
                if ((lengths[symbol >> 1] >> (symbol & 1) * 4 & 15) != length) continue;
                int span = 1 << (15 - length);
                if (filled + span > table.Length)
                    throw new InvalidDataException("An Xpress Huffman code table overflows its code space.");
                table.AsSpan(filled, span).Fill((ushort)(symbol | length << 9));
                filled += span;
            }
        }
        if (filled != table.Length)
            throw new InvalidDataException("An Xpress Huffman code table does not fill its code space.");
    }

    /// <summary>Removes n bits and refills the buffer with the next word when fewer than 16 remain.</summary>
    private static void Skip(int n, ReadOnlySpan<byte> input, ref int pos, ref int zeroWords, ref uint bits, ref int count)
    {
        bits <<= n;
        count -= n;
        if (count < 16)
        {
            bits |= (uint)NextWord(input, ref pos, ref zeroWords) << (16 - count);
            count += 16;
        }
    }

    /// <summary>
    /// The next 16-bit word. Past the end of the input zero words are supplied, but only as many as
    /// the bit buffer can hold: more would decode bits that were never written.
    /// </summary>
    private static ushort NextWord(ReadOnlySpan<byte> input, ref int pos, ref int zeroWords)
    {
        if (pos + 2 <= input.Length)
        {
            pos += 2;
            return BinaryPrimitives.ReadUInt16LittleEndian(input[(pos - 2)..]);
        }
        if (++zeroWords > 2) throw Truncated();
        return 0;
    }

    private static int Byte(ReadOnlySpan<byte> input, int at) => at < input.Length ? input[at] : throw Truncated();

    private static InvalidDataException Truncated() => new("Xpress Huffman data ends before its output is complete.");

    /// <summary>Grows an output of unknown size so that index <paramref name="last"/> fits (one of known size always fits).</summary>
    private static void Grow(ref byte[] output, int last)
    {
        if (last >= output.Length)
            Array.Resize(ref output, (int)Math.Min(Array.MaxLength, Math.Max(2L * output.Length, last + 1L)));
    }
}
