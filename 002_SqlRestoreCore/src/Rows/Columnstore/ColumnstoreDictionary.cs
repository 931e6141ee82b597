/*
 * Reads one Columnstore dictionary and turns the ids that segments store back into values. The
 * constructor unwraps the blob, checks its header against the catalog row, and for text
 * dictionaries builds a table of entry starts and a list of parts. Integer reads fixed-width
 * entries by position, while Bytes slices a plain part or decodes a Huffman part and then strips
 * the marker that blobs below version zero carry. Each instance is filled once in the constructor
 * and only read afterwards.
 */
using System.Buffers.Binary;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Pages;

namespace SqlRestore.Core.Rows.Columnstore;

/// <summary>
/// A Columnstore dictionary: the values behind the ids <c>[FirstId, LastId]</c> that a segment stores in
/// place of the values themselves. An integer dictionary holds entries of a fixed width; a text dictionary
/// holds parts whose entries are either stored plainly or Huffman coded.
/// </summary>
internal sealed class ColumnstoreDictionary
{
    /// <summary>
    /// The unwrapped bytes; every offset kept in this class points into this array, not into the
    /// blob the caller passed.
    /// </summary>
    private readonly byte[] _blob;
    private readonly int _entrySize;
    private readonly int _entriesAt;
    private readonly Part[] _parts;
    /// <summary>
    /// For each text entry, the part index in the high 32 bits and the start within that part in
    /// the low 32 bits. That start is a byte offset in a plain part and a bit offset in a Huffman
    /// part.
    /// </summary>
    private readonly long[] _starts;

    public SysCsDictionary Meta { get; }
    public int FirstId { get; }
    public int LastId => Meta.LastId;
    public int Count { get; }
    public bool IsNumeric => Meta.Type is 1 or 4;

    public ColumnstoreDictionary(SysCsDictionary meta, byte[] blob)
    {
        Meta = meta;
        // A version below zero means the blob is wrapped in XPRESS compressed chunks.
        _blob = ColumnstoreBlob.Unwrap(blob, meta.Version, $"dictionary {meta.DictionaryId} of column {meta.ColumnId}");
        // Rebinds the parameter so the length checks below measure the unwrapped bytes.
        blob = _blob;
        Count = (int)meta.EntryCount;
        // Ids run up to LastId, so 10 entries ending at id 9 give FirstId 0; unchecked lets
        // damaged counts wrap instead of throwing.
        FirstId = unchecked(meta.LastId - Count + 1);
        // Empty arrays let numeric and empty text dictionaries fail in Bytes with "no entry"
        // rather than a null reference.
        _starts = [];
        _parts = [];
        if (blob.Length < 56)
        {
            throw Bad("is shorter than its header");
        }

        int layout = I32(4);
        if (IsNumeric)
        {
            if (layout != 2)
            {
                throw Bad($"has an unknown layout ({layout})");
            }

            _entrySize = I32(48);
            int entries = I32(52);
            // Entries must be 4 or 8 bytes wide, and the blob's entry count must match the catalog
            // exactly.
            if ((_entrySize != 4 && _entrySize != 8) || entries != Count)
            {
                throw Bad($"has {entries} entries of {_entrySize} bytes where the catalog says {Count}");
            }

            _entriesAt = 56;
            if (_entriesAt + (long)entries * _entrySize > blob.Length)
            {
                throw Bad("is shorter than its entries");
            }

            return;
        }

        if (layout != 3)
        {
            throw Bad($"has an unknown layout ({layout})");
        }

        // An empty text dictionary keeps empty tables, and Contains is never true for it because
        // FirstId is LastId + 1.
        if (Count == 0)
        {
            return;
        }

        if (blob.Length < 88)
        {
            throw Bad("is shorter than its header");
        }

        int startCount = I32(64);
        // Both counts in the header must cover the catalog count; larger counts are allowed.
        if (startCount < Count || I32(16) + 1 < Count)
        {
            throw Bad($"has {startCount} entries where the catalog says {Count}");
        }

        int startsAt = 88;
        // The extra 4 bytes make sure at least the first part's length can be read.
        if (startsAt + (8L * (startCount - 1)) + 4 > blob.Length)
        {
            throw Bad("is shorter than its offsets");
        }

        // The offsets table holds startCount - 1 eight-byte starts, because entry 0 always starts
        // at part 0, offset 0, and that slot stays zero.
        int offsetsAt = startsAt + (8 * (startCount - 1));
        _starts = new long[startCount + 1];
        long lastPart = 0;
        for (int i = 1; i < startCount; i++)
        {
            _starts[i] = I64(startsAt + (8 * (i - 1)));
            // The highest part index named by any start sets how many parts are read.
            lastPart = Math.Max(lastPart, _starts[i] >> 32);
        }

        if (offsetsAt + (4 * (lastPart + 1)) > blob.Length)
        {
            throw Bad("is shorter than its offsets");
        }

        int partCount = (int)lastPart + 1;
        _parts = new Part[partCount];
        int partsAt = offsetsAt + (4 * partCount);
        for (int part = 0; part < partCount; part++)
        {
            int partLength = I32(offsetsAt + (4 * part));
            // Parts lie back to back, each needing at least 28 bytes of header and fitting inside
            // the blob.
            if (partLength < 28 || (long)partsAt + partLength > blob.Length)
            {
                throw Bad($"has part {part} of {partLength} bytes beyond its end");
            }

            int kind = I32(partsAt);
            if (kind == 5)
            {
                int lengths = I32(partsAt + 20);
                if (lengths < 0 || (long)partsAt + 24 + lengths > partsAt + partLength)
                {
                    throw Bad($"has part {part} shorter than its data");
                }

                // For plain parts, End is the data's byte length, counted from 24 bytes into the
                // part.
                _parts[part] = new Part(DataAt: partsAt + 24, End: lengths, Huffman: null, BitsAt: 0, Narrow: false);
            }
            else if (kind == 6)
            {
                int width = I32(partsAt + 12);
                int lengths = I32(partsAt + 16);
                int huffman = I32(partsAt + 24);
                if (width is not (1 or 2))
                {
                    throw Bad($"has part {part} with symbols of width {width}");
                }

                // The 128-byte code table at +29 must fit in the part, and the bit stream, whose
                // byte size is read from +24, must not be larger than the part.
                if (partsAt + 29 + 128 > partsAt + partLength || huffman < 0 || huffman > partLength)
                {
                    throw Bad($"has part {part} shorter than its Huffman table");
                }

                // The bit stream sits at the end of the part, and End holds the value read at +16.
                // DataAt is unused for Huffman parts.
                _parts[part] = new Part(DataAt: 0, End: lengths, new HuffmanDecoder(_blob.AsSpan(partsAt + 29, 128)),
                    BitsAt: partsAt + partLength - huffman, Narrow: width == 1);
            }
            else
            {
                throw Bad($"uses an unknown string layout ({kind})");
            }

            partsAt += partLength;
        }

        // A closing start at the last part's End lets the last entry find its end the same way as
        // every other entry.
        _starts[startCount] = ((long)(partCount - 1) << 32) | _parts[partCount - 1].End;
    }

    private InvalidDataException Bad(string what) =>
        new($"Columnstore dictionary {Meta.DictionaryId} of column {Meta.ColumnId} {what}.");

    public bool Contains(long id) => id >= FirstId && id <= LastId;

    /// <summary>An integer dictionary's value for id <paramref name="id"/>.</summary>
    public long Integer(long id)
    {
        if (!IsNumeric || !Contains(id))
        {
            throw Bad($"has no entry for id {id}");
        }

        // Contains keeps the index in range; with FirstId 0, id 3 and 8-byte entries, the value is
        // read at 56 + 24 = 80.
        int at = _entriesAt + ((int)(id - FirstId) * _entrySize);
        return _entrySize == 8 ? BinaryPrimitives.ReadInt64LittleEndian(_blob.AsSpan(at)) : BinaryPrimitives.ReadInt32LittleEndian(_blob.AsSpan(at));
    }

    /// <summary>
    /// A text entry's bytes. A value kept out on a LOB tree comes back empty; <paramref name="lob"/> says where.
    /// </summary>
    public byte[] Bytes(long id, out (PageId Root, int Slot)? lob)
    {
        lob = null;
        int entry = (int)(id - FirstId);
        if (!Contains(id) || entry < 0 || entry + 1 >= _starts.Length)
        {
            throw Bad($"has no entry for id {id}");
        }

        int part = (int)(_starts[entry] >> 32);
        if (part < 0 || part >= _parts.Length)
        {
            throw Bad($"has entry {entry} in part {part} of {_parts.Length}");
        }

        Part entryPart = _parts[part];
        long from = _starts[entry] & 0xFFFFFFFFL;
        // An entry runs to the next start when that start is in the same part, otherwise to its
        // part's End. For example, a start at part 0, offset 40 followed by one at part 1, offset
        // 0 ends at part 0's End.
        long to = ((int)(_starts[entry + 1] >> 32) == part) ? (_starts[entry + 1] & 0xFFFFFFFFL) : entryPart.End;

        byte[] value;
        if (entryPart.Huffman is null)
        {
            // A plain entry: one or two length bytes, then the value.
            long start = entryPart.DataAt + from;
            long end = entryPart.DataAt + to;
            // Rejecting start >= end also guarantees bytes[0] exists below.
            if (from < 0 || end > entryPart.DataAt + entryPart.End || end > _blob.Length || start >= end)
            {
                throw Bad($"has a damaged entry {entry}");
            }

            ReadOnlySpan<byte> bytes = _blob.AsSpan((int)start, (int)(end - start));
            int lengthBytes = HuffmanDecoder.HasSecondLengthSymbol(bytes[0]) ? 2 : 1;
            if (bytes.Length < lengthBytes)
            {
                throw Bad($"has a damaged entry {entry}");
            }

            int length = HuffmanDecoder.Length(bytes[0], lengthBytes == 2 ? bytes[1] : 0);
            // The decoded length plus its length bytes must fill the span exactly, so a damaged
            // start cannot go unnoticed.
            if (lengthBytes + length != bytes.Length)
            {
                throw Bad($"has an entry {entry} whose length {length} does not fit its {bytes.Length} bytes");
            }

            value = bytes.Slice(lengthBytes).ToArray();
        }
        else
        {
            // A Huffman coded entry: one or two length symbols, then one symbol per byte.
            ReadOnlySpan<byte> bits = _blob.AsSpan(entryPart.BitsAt);
            long bit = from;
            // Next reads one symbol and moves bit past it, so the length symbols and then the
            // value symbols are read in order.
            int head = entryPart.Huffman.Next(bits, ref bit);
            int second = HuffmanDecoder.HasSecondLengthSymbol(head) ? entryPart.Huffman.Next(bits, ref bit) : 0;
            int length = HuffmanDecoder.Length(head, second);
            if (entryPart.Narrow && (length & 1) != 0)
            {
                throw Bad($"has an entry {entry} of {length} bytes where UTF-16 units were expected");
            }

            value = new byte[length];
            if (entryPart.Narrow)
            {
                for (int i = 0; i < length; i += 2)
                {
                    // A narrow part codes only the even bytes; the odd bytes stay zero, so each
                    // symbol becomes a little-endian UTF-16 unit with a zero high byte.
                    value[i] = (byte)entryPart.Huffman.Next(bits, ref bit);
                }
            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    value[i] = (byte)entryPart.Huffman.Next(bits, ref bit);
                }
            }

            // Decoding must stop exactly where the next entry starts, which catches a wrong table
            // or a damaged bit stream.
            if (bit != to)
            {
                throw Bad($"has an entry {entry} of {length} bytes that ends at bit {bit} instead of {to}");
            }
        }

        // Below version zero each value starts with a marker: 0x21 ('!') then the value, or 0x11 with
        // the value's LOB page and its length.
        if (Meta.Version >= 0)
        {
            return value;
        }

        // Every value below version zero needs at least a marker byte.
        if (value.Length == 0)
        {
            throw Bad($"has an empty (max) entry {entry}");
        }

        if (value[0] == (byte)'!')
        {
            return value[1..];
        }

        if (value[0] == 0x11 && value.Length >= 22)
        {
            // A 0x11 value holds the LOB root's file id at 18, page number at 14 and record slot
            // at 20, hence 22 bytes at least.
            lob = (new PageId(BinaryPrimitives.ReadInt16LittleEndian(value.AsSpan(18)),
                BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(14))), BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(20)));
            // A LOB value returns no bytes; the caller follows lob instead.
            return [];
        }

        throw Bad($"has a (max) entry {entry} with an unknown marker 0x{value[0]:X2}");
    }

    private int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(_blob.AsSpan(at));

    private long I64(int at) => BinaryPrimitives.ReadInt64LittleEndian(_blob.AsSpan(at));

    private sealed record Part(int DataAt, long End, HuffmanDecoder? Huffman, int BitsAt, bool Narrow);
}
