namespace SqlRestore.Core.Catalog;

/// <summary>
/// A row from <c>sys.syscscolsegments</c>.
/// </summary>
public sealed record SysCsColSegment(
    long HobtId,
    int ColumnId,
    int SegmentId,
    int Version,
    int EncodingType,
    int RowCount,
    int Status,
    long BaseId,
    double Magnitude,
    int PrimaryDictionaryId,
    int SecondaryDictionaryId,
    long MinDataId,
    long MaxDataId,
    long NullValue,
    long OnDiskSize,
    byte[]? DataPointer);
