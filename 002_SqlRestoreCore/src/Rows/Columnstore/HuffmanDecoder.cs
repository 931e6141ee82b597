using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Rows.Columnstore;

/// <summary>The same Huffman codes SQL Server writes its dictionaries with.</summary>
internal sealed class HuffmanDecoder
{
    /// <summary>
    /// Codes are at most 15 bits long, so every code is resolved by one lookup into a table of 2^15
    /// entries.
    /// </summary>
    private const int TableBits = 15;

    private readonly ushort[] _decode = new ushort[1 << TableBits];
    private readonly byte[] _lengths = new byte[256];

    public HuffmanDecoder(ReadOnlySpan<byte> nibbles)
    {
        if (nibbles.Length < 128)
        {
            throw new InvalidDataException("A Huffman code table of fewer than 128 bytes.");
        }

        // Each of the 128 bytes holds the code lengths of two symbols, the even symbol in the low
        // nibble; a length of 0 leaves the symbol out of the code.
        for (var b = 0; b < 128; b++)
        {
            _lengths[2 * b] = (byte)(nibbles[b] & 0xF);
            _lengths[2 * b + 1] = (byte)(nibbles[b] >> 4);
        }

        var fill = 0;
        // Walking lengths shortest first and symbols in order within a length assigns canonical
        // codes: a symbol of length L fills 2^(15-L) consecutive slots, e.g. length 3 fills 4096.
        for (var length = 1; length <= TableBits; length++)
        {
            for (var symbol = 0; symbol < 256; symbol++)
            {
                if (_lengths[symbol] != length)
                {
                    continue;
                }

                var entries = 1 << (TableBits - length);
                // Lengths whose slots sum past 2^15 cannot form a prefix code, so the table is
                // rejected instead of overwritten.
                if (fill + entries > _decode.Length)
                {
                    throw new InvalidDataException("The Huffman code lengths of a columnstore dictionary overflow the code.");
                }

                _decode.AsSpan(fill, entries).Fill((ushort)symbol);
                fill += entries;
            }
        }

        // An incomplete code is completed by repeating its last code point.
        if (fill == 0)
        {
            throw new InvalidDataException("A columnstore dictionary has an empty Huffman code.");
        }

        // The slots left unfilled take the last symbol placed, so a window that matches no code
        // still decodes to a symbol.
        _decode.AsSpan(fill).Fill(_decode[fill - 1]);
    }

    /// <summary>Decodes one code point; <paramref name="bit"/> is the bit offset inside
    /// <paramref name="data"/> and is advanced past it.</summary>
    public int Next(ReadOnlySpan<byte> data, ref long bit)
    {
        // The next 15 bits, most significant first, index the table directly; the symbol found
        // tells how many of them the code really used.
        var window = 0;
        for (var b = 0; b < TableBits; b++)
        {
            window = (window << 1) | Bit(data, bit + b);
        }

        var symbol = _decode[window];
        var length = _lengths[symbol];
        if (length == 0)
        {
            throw new InvalidDataException("A columnstore dictionary entry does not decode with its Huffman code.");
        }

        bit += length;
        return symbol;
    }

    private static int Bit(ReadOnlySpan<byte> data, long bit)
    {
        // Bits are read from 16-bit little-endian words: bit offset 17 lies in the word at byte 2
        // and is its second bit from the top.
        var at = (bit >> 4) << 1;
        // Bits past the last whole word read as 0, so the lookahead window may run beyond the data
        // at its end.
        if (at + 1 >= data.Length)
        {
            return 0;
        }

        return ((data[(int)at] | (data[(int)at + 1] << 8)) >> (TableBits - (int)(bit & 15))) & 1;
    }

    /// <summary>A code point below 128 is one length; from 128 on it carries the low seven bits of a second,
    /// longer one.</summary>
    public static bool HasSecondLengthSymbol(int first) => first >= 128;

    /// <summary>
    /// For a first code point of 130 and a second of 3, the length is 2 | (((3 &lt;&lt; 1) | 0)
    /// &lt;&lt; 7) = 770; the top bit of the second point becomes the lowest of its moved bits.
    /// </summary>
    public static int Length(int first, int second) => first < 128
        ? first
        : ((first & 0x7F) | (((second & 0x7F) << 1 | second >> 7) << 7));
}
