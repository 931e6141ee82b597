using System.Buffers.Binary;

namespace SqlRestore.Core.Pages;

/// <summary>A file:page reference. On disk the page number comes first, then the file id.</summary>
public readonly record struct PageId(short FileId, int PageNumber)
{
    /// <summary>
    /// On disk the page number is at 0 and the file id at 4, the reverse of the constructor's
    /// order.
    /// </summary>
    public static PageId Read(ReadOnlySpan<byte> b) =>
        new(BinaryPrimitives.ReadInt16LittleEndian(b[4..]), BinaryPrimitives.ReadInt32LittleEndian(b));

    public bool IsNull => FileId == 0 && PageNumber == 0;
    public override string ToString() => $"{FileId}:{PageNumber}";
}

/// <summary>The 96-byte header of every 8 KB data page.</summary>
public readonly struct PageHeader
{
    public const int Size = 96;
    public const int PageSize = 8192;

    public byte HeaderVersion { get; init; }    // always 1
    public PageType Type { get; init; }
    public byte TypeFlagBits { get; init; }
    public byte Level { get; init; }            // B-tree level; 0 = leaf
    public ushort FlagBits { get; init; }
    /// <summary>
    /// For IndexId 1 and ObjectId 5 the allocation unit id is 0x0001_0000_0005_0000.
    /// </summary>
    public ushort IndexId { get; init; }        // AU id = IndexId<<48 | ObjectId<<16
    public PageId PrevPage { get; init; }
    public ushort MinLength { get; init; }
    public PageId NextPage { get; init; }
    public ushort SlotCount { get; init; }
    public int ObjectId { get; init; }
    public ushort FreeCount { get; init; }
    public ushort FreeData { get; init; }
    public PageId PageId { get; init; }
    public ushort ReservedCount { get; init; }
    public ushort GhostRecordCount { get; init; }

    /// <summary>
    /// The uint cast keeps a negative object id from sign-extending into the index id bits.
    /// </summary>
    public long AllocationUnitId => ((long)IndexId << 48) | ((long)(uint)ObjectId << 16);

    public static PageHeader Read(ReadOnlySpan<byte> p) => new()
    {
        HeaderVersion = p[0],
        Type = (PageType)p[1],
        TypeFlagBits = p[2],
        Level = p[3],
        FlagBits = BinaryPrimitives.ReadUInt16LittleEndian(p[4..]),
        IndexId = BinaryPrimitives.ReadUInt16LittleEndian(p[6..]),
        PrevPage = Pages.PageId.Read(p[8..]),
        MinLength = BinaryPrimitives.ReadUInt16LittleEndian(p[14..]),
        NextPage = Pages.PageId.Read(p[16..]),
        SlotCount = BinaryPrimitives.ReadUInt16LittleEndian(p[22..]),
        ObjectId = BinaryPrimitives.ReadInt32LittleEndian(p[24..]),
        FreeCount = BinaryPrimitives.ReadUInt16LittleEndian(p[28..]),
        FreeData = BinaryPrimitives.ReadUInt16LittleEndian(p[30..]),
        PageId = Pages.PageId.Read(p[32..]),
        ReservedCount = BinaryPrimitives.ReadUInt16LittleEndian(p[38..]),
        GhostRecordCount = BinaryPrimitives.ReadUInt16LittleEndian(p[58..]),
    };

    /// <summary>Cheap structural check that a candidate buffer looks like a data page.</summary>
    public static bool LooksValid(ReadOnlySpan<byte> p)
    {
        // Offset 36 is the file id of the page's own id; it is required to be positive.
        return p[0] == 1 && p[1] is >= 1 and <= 20 && BinaryPrimitives.ReadInt16LittleEndian(p[36..]) > 0;
    }

    /// <summary>Slot-array entry for <paramref name="slot"/>: record offset (offset 0 is the first byte of the page).</summary>
    public static ushort SlotOffset(ReadOnlySpan<byte> p, int slot) =>
        BinaryPrimitives.ReadUInt16LittleEndian(p[(PageSize - 2 * (slot + 1))..]);
}
