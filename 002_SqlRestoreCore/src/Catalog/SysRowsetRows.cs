namespace SqlRestore.Core.Catalog;

/// <summary>
/// A row from <c>sys.sysrowsets</c>.
/// </summary>
/// <remarks>
/// <para>
/// <c>sys.sysrowsets</c> is the central catalog table that maps a rowset (heap
/// or index segment) to its owning object plus per-rowset metadata. Every
/// <see cref="SysRowset"/> row identifies a single rowset.
/// <see cref="PartitionNumber"/> is 1 unless a table is partitioned.
/// </para>
/// <para>
/// Rowsets are joined to <see cref="SysAllocUnit"/> via
/// <c>au.container_id = r.rowsetid</c>.
/// </para>
/// </remarks>
public sealed record SysRowset(
    long RowsetId,
    byte OwnerType,
    int ObjectId,
    int IndexId,
    int PartitionNumber,
    int Status,
    long Rows,
    byte CompressionLevel,
    short MaxNullBit);

/// <summary>
/// A row from <c>sys.sysallocunits</c>.
/// </summary>
/// <remarks>
/// <para>
/// <c>sys.sysallocunits</c> pairs each allocation unit with its owning rowset
/// via <c>OwnerId == RowsetId</c>. Allocation-unit types:
/// </para>
/// <list type="bullet">
/// <item><c>type=1</c> in-row data;</item>
/// <item><c>type=2</c> LOB data;</item>
/// <item><c>type=3</c> row overflow data.</item>
/// </list>
/// </remarks>
public sealed record SysAllocUnit(
    long Id,
    byte Type,
    long OwnerId,
    int Status,
    short FileGroupId,
    Pages.PageId FirstPage,
    Pages.PageId RootPage,
    Pages.PageId FirstIam,
    long UsedPages,
    long DataPages,
    long ReservedPages);
