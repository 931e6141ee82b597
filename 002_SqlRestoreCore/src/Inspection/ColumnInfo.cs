namespace SqlRestore.Core.Inspection;

/// <summary>
/// Positional parameters form the fixed constructor and deconstruction order, so inserting or
/// reordering one would break every positional caller and deconstruction.
/// </summary>
public sealed record ColumnInfo(
    int ColumnId,
    string Name,
    string TypeName,
    short MaxLength,
    byte Precision,
    byte Scale,
    bool IsNullable,
    bool IsIdentity,
    bool IsComputed)
{
    // Additive, beyond the fixed contract signature — richer metadata for
    // table keys/filters. Declared after the whole positional-signature
    // block, so it never shifts an earlier parameter's position.
    public string? SystemTypeName { get; init; }
    public string? Collation { get; init; }
    public bool IsSparse { get; init; }
    public bool IsColumnSet { get; init; }
    public bool IsPersisted { get; init; }

    /// <summary>
    /// Like the other init properties, stays null unless set explicitly.
    /// </summary>
    public string? ComputedDefinition { get; init; }
}
