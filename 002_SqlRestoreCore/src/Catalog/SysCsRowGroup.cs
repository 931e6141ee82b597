namespace SqlRestore.Core.Catalog;

/// <summary>
/// A row from <c>sys.syscsrowgroups</c>.
/// </summary>
public sealed record SysCsRowGroup(
    long HobtId,
    int RowGroupId,
    int Version,
    long DeltaStoreHobtId,
    int RowCount,
    int Status,
    int Flags,
    int CompressedReason,
    long Generation);
