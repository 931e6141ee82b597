using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services;

/// <summary>What an export or copy wrote: tables and rows, and what it could not write.</summary>
public sealed record ExportResult(int Tables, long Rows, string Destination, bool Simulated = false)
{
    public IReadOnlyList<string> Failed { get; init; } = [];
    public IReadOnlyList<string> Incomplete { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The cap each table was written under; null when all rows were written.</summary>
    public int? RowLimit { get; init; }

    /// <summary>The rows the catalog counts in the tables that were written.</summary>
    public long SourceRows { get; init; }

    /// <summary>
    /// A line for a table that came out with fewer rows than it should have (its catalog count, or
    /// the cap when that is lower); null when nothing is missing.
    /// </summary>
    public static string? IncompleteText(TableInfo table, long rows, int? limit)
    {
        long expected = Math.Min(table.RowCount, limit ?? long.MaxValue);
        return rows < expected
            ? $"{table.FullName}: {Format.Count(rows)} of {Format.Count(expected)} rows, the other rows are not in this backup."
            : null;
    }
}
