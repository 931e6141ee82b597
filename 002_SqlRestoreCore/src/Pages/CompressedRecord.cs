using System.Buffers.Binary;

namespace SqlRestore.Core.Pages;

/// <summary>
/// A compressed record: the columns are not located by a null bitmap and variable-length offset array but
/// by a CD array of nibbles - one per column, column 1 the first - that says where the column's value lies
/// in the record and in what form.
/// </summary>
public readonly ref struct CompressedRecord
{
    // The CD array is split into clusters of 30 columns; each cluster after the first adds one byte.
    private const int ClusterSize = 30;

    private readonly ReadOnlySpan<byte> _r;
    private readonly int _cdArrayAt;      // the CD array starts here, two columns to the byte, low nibble first
    private readonly int[] _positions;    // per column: the record offset of the value, or the long data
                                          // entry (code 10)
    private readonly int _longOffsetsAt;  // the offset array of the code 10 entries; count 0 when absent
    private readonly int _longCount;
    private readonly int _longDataAt;
    public CompressedRecordType Type { get; }
    public bool HasLongData { get; }
    public int ColumnCount { get; }
    public int Length { get; }

    /// <param name="scratch">One entry per column, grown to fit; the caller reuses the array.</param>
    public CompressedRecord(ReadOnlySpan<byte> r, ref int[] scratch)
    {
        _r = r;
        _positions = scratch;
        // Status byte: bit 0 marks a CD record, bits 2-4 its type and bit 5 the long data region.
        var status = r[0];
        if ((status & 1) == 0)
        {
            throw new InvalidDataException("Not a compressed (CD) record.");
        }

        Type = (CompressedRecordType)((status >> 2) & 0x7);
        HasLongData = (status & 0x20) != 0;
        if (Type == CompressedRecordType.ForwardingStub)
        {
            // A forwarding stub is the status byte, a 4-byte page number, a 2-byte file id and a
            // 2-byte slot: 9 bytes, with no CD array.
            Length = 9;
            return;
        }

        var p = 1;
        int columns = r[p];
        // A column count of 128 or more takes two bytes, big-endian, with the top bit of the first
        // byte as the marker; e.g. 0x81 0x05 is 261 columns.
        if ((columns & 0x80) != 0)
        {
            columns = ((columns & 0x7F) << 8) | r[p + 1];
            p += 2;
        }
        else
        {
            p++;
        }

        ColumnCount = columns;
        if (scratch.Length < columns)
        {
            // The array grows to at least 64 entries, so small records after it need no new
            // allocation.
            _positions = scratch = new int[Math.Max(columns, 64)];
        }

        _cdArrayAt = p;
        // Two nibbles per byte, rounded up: 31 columns take 16 bytes; then one byte per cluster
        // after the first, 1 byte for 31 columns.
        p += (columns + 1) / 2;
        var clusters = (columns + ClusterSize - 1) / ClusterSize;
        p += Math.Max(clusters - 1, 0);

        var longData = 0;
        // Short values follow one another in column order, so each position is the sum of the
        // lengths of the columns before it.
        for (var i = 0; i < columns; i++)
        {
            switch (Nibble(i))
            {
                case >= 2 and <= 9:
                    _positions[i] = p;
                    // Codes 2 to 9 hold 1 to 8 bytes: the length is the code minus 1.
                    p += Nibble(i) - 1;
                    break;
                case (int)CdCode.Symbol1:
                    _positions[i] = p;
                    p++;
                    break;
                case (int)CdCode.Symbol2:
                    _positions[i] = p;
                    p += 2;
                    break;
                case (int)CdCode.Long:
                    // A long data column keeps its index among the long data entries, not a record
                    // offset.
                    _positions[i] = longData++;
                    break;
                default:
                    // Every other code carries its value in the code itself and takes no bytes in
                    // the record.
                    _positions[i] = 0;
                    break;
            }
        }

        if (HasLongData)
        {
            p++; // the unused byte after the CD array
            _longCount = BinaryPrimitives.ReadUInt16LittleEndian(r[p..]);
            p += 2;
            _longOffsetsAt = p;
            p += 2 * _longCount;
            // The long data offsets are followed by one byte per cluster after the first, as in
            // the CD array.
            p += Math.Max(clusters - 1, 0);
            _longDataAt = p;
            // the long data runs to the end offset of its last entry
            if (_longCount > 0)
            {
                // Each offset entry is the end of its value relative to the long data start; the
                // top bit is the complex mark, so it is masked off.
                p += BinaryPrimitives.ReadUInt16LittleEndian(r[(_longOffsetsAt + 2 * (_longCount - 1))..]) & 0x7FFF;
            }
        }

        Length = p;
    }

    private int Nibble(int i)
    {
        var b = _r[_cdArrayAt + (i >> 1)];
        return (i & 1) == 0 ? b & 0xF : b >> 4;
    }

    /// <summary>
    /// Columns past the record's count read as the null code.
    /// </summary>
    public CdCode Code(int column) => column <= ColumnCount ? (CdCode)Nibble(column - 1) : CdCode.Null;

    /// <summary>The column is past the record's column count: such columns are not recorded in a CD array
    /// and read as their default value. Compared against the record's column count rather than the table's
    /// because an altered table adds columns without rewriting its rows.</summary>
    public bool IsBeyondColumnCount(int column) => column > ColumnCount;

    /// <summary>The value's bytes; empty for the constant codes, which <see cref="Code"/> says on their own.
    /// A long data value comes back <paramref name="complex"/> when its offset entry is marked so.</summary>
    public ReadOnlySpan<byte> Value(int column, out CdCode code, out bool complex)
    {
        complex = false;
        code = Code(column);
        var at = column - 1;
        return (byte)code switch
        {
            >= 2 and <= 9 => _r.Slice(_positions[at], (byte)code - 1),
            (byte)CdCode.Symbol1 => _r.Slice(_positions[at], 1),
            (byte)CdCode.Symbol2 => _r.Slice(_positions[at], 2),
            (byte)CdCode.Long => AnchorValue(_positions[at], out complex),
            _ => default,
        };
    }

    private ReadOnlySpan<byte> AnchorValue(int entry, out bool complex)
    {
        complex = false;
        if (!HasLongData || entry >= _longCount)
        {
            return default;
        }

        var at = _longOffsetsAt + 2 * entry;
        var end = BinaryPrimitives.ReadUInt16LittleEndian(_r[at..]);
        // The first long data value starts at the long data start; each later one starts at the
        // end of the entry before it.
        var start = entry == 0 ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(_r[(at - 2)..]) & 0x7FFF;
        var length = end & 0x7FFF;
        complex = (end & 0x8000) != 0;
        // A value whose offsets run backwards or out of the record comes back empty instead of
        // throwing.
        return length >= start && _longDataAt + length <= _r.Length
            ? _r.Slice(_longDataAt + start, length - start)
            : default;
    }


    /// <summary>
    /// The same 9-byte stub layout as the uncompressed forwarding record: page number at 1, file id
    /// at 5, slot at 7.
    /// </summary>
    public (PageId Page, int Slot) ForwardingTarget() => (
        new PageId(BinaryPrimitives.ReadInt16LittleEndian(_r[5..]), BinaryPrimitives.ReadInt32LittleEndian(_r[1..])),
        BinaryPrimitives.ReadUInt16LittleEndian(_r[7..]));

    public static bool IsCompressed(ReadOnlySpan<byte> record) => record.Length > 0 && (record[0] & 0x1) != 0;
}

/// <summary>
/// The compression information of a page: the anchor record - one value per column, the starting point
/// of every column's values - and the page dictionary.
/// </summary>
public sealed class CompressionInfo
{
    /// <summary>Absolute page offset of the compression information, the same on every page it is kept on.</summary>
    public const int Offset = 0x60;

    public byte[][] Anchors { get; }     // per column, index 1 = the first column; null = value unavailable
    public byte[][] Dictionary { get; }  // the page dictionary, index = dictionary entry

    private CompressionInfo(byte[][] anchors, byte[][] dictionary)
    {
        Anchors = anchors;
        Dictionary = dictionary;
    }

    /// <summary>
    /// Bit 0x80 of the page's type flag byte marks the compression information.
    /// </summary>
    public static bool IsPresent(ReadOnlySpan<byte> page) => (page[2] & 0x80) != 0;

    public static CompressionInfo? Read(ReadOnlySpan<byte> page, ref int[] scratch)
    {
        if (!IsPresent(page))
        {
            return null;
        }

        var c = page[Offset..];
        var flags = c[0];
        // The flag byte is followed by two bytes before the optional end offsets; the end offsets
        // are relative to the compression information, not to the page.
        var at = 3;
        var anchorEnd = 0;
        var dictionaryEnd = 0;
        // The anchor end is read before the dictionary end, as the two offsets follow one another
        // in that order.
        if ((flags & 2) != 0)
        {
            anchorEnd = BinaryPrimitives.ReadUInt16LittleEndian(c[at..]);
            at += 2;
        }

        if ((flags & 4) != 0)
        {
            dictionaryEnd = BinaryPrimitives.ReadUInt16LittleEndian(c[at..]);
            at += 2;
        }

        byte[][] anchors = [];
        byte[][] dictionary = [];
        if ((flags & 2) != 0)
        {
            if (anchorEnd < at| anchorEnd > c.Length)
            {
                throw new InvalidDataException("The anchor record of the page lies outside the page.");
            }

            // The anchor record has the same CD layout as a data record, so the shared scratch
            // array is reused for it.
            var anchor = new CompressedRecord(c[at..anchorEnd], ref scratch);
            anchors = new byte[anchor.ColumnCount + 1][];
            for (var column = 1; column <= anchor.ColumnCount; column++)
            {
                var value = anchor.Value(column, out var code, out _);
                // Null anchors become null entries; the empty and bit codes carry no bytes, so
                // their values are built here.
                anchors[column] = code switch
                {
                    CdCode.Null => null!,
                    CdCode.Empty => [],
                    CdCode.BitOne => [1],
                    _ => value.ToArray(),
                };
            }

            // The dictionary starts where the anchor record ends, or right after the header when
            // there is no anchor.
            at = anchorEnd;
        }

        if ((flags & 4) != 0)
        {
            // The dictionary needs at least its 2-byte entry count.
            if (dictionaryEnd < at + 2 | dictionaryEnd > c.Length)
            {
                throw new InvalidDataException("The dictionary of the page lies outside the page.");
            }

            var d = c[at..dictionaryEnd];
            var count = BinaryPrimitives.ReadUInt16LittleEndian(d);
            dictionary = new byte[count][];
            // Entry bytes start after the count and one 2-byte end offset per entry; each end is
            // relative to the dictionary start.
            var entryAt = 2 + 2 * count;
            for (var i = 0; i < count; i++)
            {
                var end = BinaryPrimitives.ReadUInt16LittleEndian(d[(2 + 2 * i)..]);
                // An end below the previous end or past the dictionary would give a negative or
                // overlong slice.
                if (end < entryAt | end > d.Length)
                {
                    throw new InvalidDataException($"Dictionary entry {i} of the page lies outside the dictionary.");
                }

                dictionary[i] = d[entryAt..end].ToArray();
                entryAt = end;
            }
        }

        return new CompressionInfo(anchors, dictionary);
    }

    /// <summary>The anchor value of <paramref name="column"/>, or null when the column's value is unavailable.</summary>
    public byte[]? Anchor(int column) => column < Anchors.Length ? Anchors[column] : null;
}
