namespace SqlRestore.Core.Inspection;

/// <summary>An index (or PK / unique constraint) on a table.</summary>
public sealed record IndexInfo(
    int IndexId,
    string Name,
    bool IsClustered,
    bool IsUnique,
    bool IsPrimaryKey,
    bool IsUniqueConstraint,
    IReadOnlyList<IndexKeyColumn> KeyColumns);

/// <summary>A column that participates in an index keys list.</summary>
public sealed record IndexKeyColumn(int ColumnId, string Name, bool IsDescending);
