namespace SqlRestore.Core.Catalog;

/// <summary>
/// A row from <c>sys.sysrscols</c>.
/// </summary>
/// <remarks>
/// <para>
/// Per-column metadata for a rowset.
/// </para>
/// <para>
/// <see cref="Offset"/> and <see cref="NullBit"/> are stored as signed ints and
/// <see cref="BitPosition"/> as a signed short; the unsigned leaf values are
/// exposed through <see cref="LeafOffset"/>, <see cref="LeafNullBit"/> and
/// <see cref="LeafBitPosition"/>.
/// </para>
/// </remarks>
public sealed record SysRsCol(
    long RowsetId,
    int ColumnId,
    int HobtColumnId,
    int Ti,
    int CollationId,
    short KeyOrdinal,
    short MaxInRowLength,
    int Status,
    int Offset,
    int NullBit,
    short BitPosition)
{
    /// <summary>
    /// Low 8 bits of <see cref="Ti"/> — the system type identifier.
    /// </summary>
    public byte XType => (byte)(Ti & 0xFF);

    /// <summary>
    /// Bits 8–23 (16-bit value) of <see cref="Ti"/> — the column length
    /// byte count.
    /// </summary>
    public int TiLength => (Ti >> 8) & 0xFFFF;

    /// <summary>
    /// Bits 8–15 of <see cref="Ti"/> — the column precision.
    /// </summary>
    public byte TiPrecision => (byte)((Ti >> 8) & 0xFF);

    /// <summary>
    /// The column scale: bits 8–15 of <see cref="Ti"/> for xtype 41–43,
    /// bits 16–23 for every other type.
    /// </summary>
    public byte TiScale => (XType is >= 41 and <= 43) ? (byte)((Ti >> 8) & 0xFF) : (byte)((Ti >> 16) & 0xFF);

    /// <summary>True iff status bit 0x02 ("is dropped") is set.</summary>
    public bool IsDropped => (Status & 0x02) != 0;

    /// <summary>True iff status bit 0x80 ("is not null") is set.</summary>
    public bool IsNotNull => (Status & 0x80) != 0;

    /// <summary>True iff status bit 0x10 ("is uniqueifier") is set.</summary>
    public bool IsUniqueifier => (Status & 0x10) != 0;

    /// <summary>True iff status bit 0x100 ("is sparse") is set.</summary>
    public bool IsSparse => (Status & 0x100) != 0;

    /// <summary>0-based byte offset of the column within the record (u16 stored as signed i32).</summary>
    public short LeafOffset => (short)(Offset & 0xFFFF);

    /// <summary>0-based NULL bitmap bit index (u16 stored as signed i32).</summary>
    public short LeafNullBit => (short)(NullBit & 0xFFFF);

    /// <summary>Bit position (u8 stored as signed i16).</summary>
    public byte LeafBitPosition => (byte)(BitPosition & 0xFF);
}
