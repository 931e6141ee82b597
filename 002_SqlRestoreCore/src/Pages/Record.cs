using System.Buffers.Binary;

namespace SqlRestore.Core.Pages;

/// <summary>
/// A physical row/index record, parsed on demand.
/// </summary>
public readonly ref struct Record
{
    private readonly ReadOnlySpan<byte> _r;
    private readonly int _nullBitmapAt;   // valid only while HasNullBitmap describes the record
    private readonly int _varOffsetsAt;
    public RecordType Type { get; }
    public bool HasNullBitmap { get; }
    public bool HasVariableColumns { get; }
    public int FixedEnd { get; }          // first byte after the fixed-length data
    public int ColumnCount { get; }
    public int VariableCount { get; }

    public ReadOnlySpan<byte> Bytes => _r;

    public Record(ReadOnlySpan<byte> r)
    {
        _r = r;
        var status0 = r[0];
        // Status byte: bits 1-3 the record type, bit 4 the null bitmap, bit 5 the variable
        // columns.
        Type = (RecordType)((status0 >> 1) & 0x7);
        HasNullBitmap = (status0 & 0x10) != 0;
        HasVariableColumns = (status0 & 0x20) != 0;
        if (Type == RecordType.ForwardingStub)
        {
            return;
        }

        FixedEnd = BinaryPrimitives.ReadUInt16LittleEndian(r[2..]);
        var p = FixedEnd;
        // The null bitmap, one bit per column rounded up to bytes, follows the column count after
        // the fixed data; 10 columns take 2 bytes.
        if (HasNullBitmap && p + 2 <= r.Length)
        {
            ColumnCount = BinaryPrimitives.ReadUInt16LittleEndian(r[p..]);
            _nullBitmapAt = p + 2;
            p += 2 + (ColumnCount + 7) / 8;
        }

        if (HasVariableColumns && p + 2 <= r.Length)
        {
            VariableCount = BinaryPrimitives.ReadUInt16LittleEndian(r[p..]);
            _varOffsetsAt = p + 2;
        }
    }

    /// <summary>NULL bit for null-bitmap position <paramref name="nullBit"/> (1-based, in physical order).</summary>
    public bool IsNull(int nullBit)
    {
        if (!HasNullBitmap)
        {
            return false;
        }

        if (nullBit > ColumnCount)
        {
            return true; // beyond the bitmap: a column the record does not store; metadata fills its default
        }

        var i = nullBit - 1;
        return (_r[_nullBitmapAt + (i >> 3)] & (1 << (i & 7))) != 0;
    }

    /// <summary>The column is past the record's column count: a column added by <c>ALTER TABLE ADD</c> is not
    /// stored in in-row data (the null bitmap describes only the record's own columns) and reads as its
    /// default value.</summary>
    public bool IsBeyondColumnCount(int nullBit) => HasNullBitmap && nullBit > ColumnCount;

    /// <summary>Fixed-length data slice; empty if the offset/length lies outside the record.</summary>
    public ReadOnlySpan<byte> Fixed(int offset, int length) =>
        offset + length <= FixedEnd ? _r.Slice(offset, length) : default;

    /// <summary>Value bytes of variable column <paramref name="index"/> (1-based); empty for NULL/complex columns.</summary>
    public ReadOnlySpan<byte> Variable(int index, out bool complex)
    {
        complex = false;
        if (!HasVariableColumns || index < 1 || index > VariableCount)
        {
            return default;
        }

        var at = _varOffsetsAt + 2 * (index - 1);
        var end = BinaryPrimitives.ReadUInt16LittleEndian(_r[at..]);
        // The first variable value starts right after the offset array; each later one starts
        // where the one before ends.
        var start = index == 1 ? _varOffsetsAt + 2 * VariableCount : BinaryPrimitives.ReadUInt16LittleEndian(_r[(at - 2)..]) & 0x7FFF;
        // Offsets are from the record start, with the top bit marking a complex value.
        var length = end & 0x7FFF;
        complex = (end & 0x8000) != 0;
        return length >= start && length <= _r.Length ? _r[start..length] : default;
    }

    public (PageId Page, int Slot) ForwardingTarget() =>
        (new PageId(BinaryPrimitives.ReadInt16LittleEndian(_r[5..]), BinaryPrimitives.ReadInt32LittleEndian(_r[1..])),
         BinaryPrimitives.ReadUInt16LittleEndian(_r[7..]));

    /// <summary>Returns the record slice for a slot of a page; the record's computed length tells the end.</summary>
    public static ReadOnlySpan<byte> At(ReadOnlySpan<byte> page, int slot)
    {
        var start = PageHeader.SlotOffset(page, slot);
        // Only the upper bound of the slot array is known here, so the slice runs to it and the
        // record's own length tells where it ends.
        var slotArrayStart = PageHeader.PageSize - 2 * BinaryPrimitives.ReadUInt16LittleEndian(page[22..]);
        return start >= PageHeader.Size && start < slotArrayStart
            ? page[start..slotArrayStart] : default;
    }
}
