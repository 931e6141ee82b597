namespace SqlRestore.Core.Inspection;

/// <summary>Basic table metadata.</summary>
public sealed record TableInfo
{
    public int ObjectId { get; init; }
    public required string Schema { get; init; }
    public required string Name { get; init; }
    public long RowCount { get; init; }
    public long ReservedKB { get; init; }
    public long DataKB { get; init; }
    public long IndexKB { get; init; }
    public long UnusedKB { get; init; }
    public DateTime? Created { get; init; }
    public DateTime? Modified { get; init; }
    public bool IsHeap { get; init; }
    public int IndexCount { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without checking.
    /// </summary>
    public IReadOnlyList<ColumnInfo> Columns { get; init; } = [];

    /// <summary>Whether rows can be read from this table.</summary>
    public bool CanReadRows { get; init; } = true;

    /// <summary>Explanation if the table cannot be read.</summary>
    public string? Unsupported { get; init; }

    /// <summary>True when the restored backup no longer contains this table.</summary>
    public bool IsMissingFromBackup { get; init; }

    /// <summary>All indexes on this table. Includes primary-key
    /// and unique constraints — those are published as indexes in sys.indexes too.</summary>
    public IReadOnlyList<IndexInfo> Indexes { get; init; } = [];

    /// <summary>
    /// Joins with a dot and no bracket quoting, so a name containing a dot or space is not escaped;
    /// quote it before using this in SQL text.
    /// </summary>
    public string FullName => $"{Schema}.{Name}";
}

/// <summary>A value read from SQL Server <c>sql_variant</c> plus its concrete base type.</summary>
public sealed record SqlVariantValue(
    object Value,
    string BaseType,
    byte Precision = 0,
    byte Scale = 0,
    int MaxLength = 0,
    string? Collation = null)
{
    /// <summary>
    /// Falls back to an empty string when the value's own ToString returns null.
    /// </summary>
    public override string ToString() => Value.ToString() ?? "";
}

/// <summary>Thrown when a page cannot be read.</summary>
public sealed class MissingPageException : IOException
{
    /// <summary>
    /// Keeps the unreadable page identifier separate from the message so callers can report or
    /// retry that page.
    /// </summary>
    public MissingPageException(string page, string message) : base(message) => Page = page;
    public string Page { get; }
}
