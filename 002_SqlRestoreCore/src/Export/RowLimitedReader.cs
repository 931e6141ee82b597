namespace SqlRestore.Core.Export;

using System.Runtime.CompilerServices;
using SqlRestore.Core.Inspection;

/// <summary>
/// An <see cref="ITableReader"/> decorator that caps the number of rows
/// delivered by the wrapped reader at a fixed, self-imposed ceiling
/// (<see cref="Limit"/>). A caller's <c>maxRows</c> that exceeds the
/// ceiling is capped to the ceiling, never honoured past it.
/// </summary>
public sealed class RowLimitedReader : ITableReader
{
    private readonly ITableReader inner;

    public RowLimitedReader(ITableReader inner, int limit)
    {
        this.inner = inner;
        // Zero is allowed, and such a reader never yields rows.
        if (limit < 0)
            throw new ArgumentOutOfRangeException(nameof(limit));
        this.Limit = limit;
    }

    /// <summary>The self-imposed ceiling (rows) applied to every read.</summary>
    public int Limit { get; }

    public async IAsyncEnumerable<object?[]> ReadRowsAsync(
        BackupSetSummary set,
        TableInfo table,
        int? maxRows = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Null maxRows means Limit, and larger values are capped: with Limit 100, maxRows 500
        // gives 100 and 20 gives 20.
        var effective = Math.Min(maxRows ?? this.Limit, this.Limit);
        // Zero or negative counts yield nothing and never call the wrapped reader.
        if (effective <= 0) yield break;
        var yielded = 0L;
        await foreach (var row in this.inner.ReadRowsAsync(set, table, effective, cancellationToken)
            .WithCancellation(cancellationToken))
        {
            yield return row;
            // Counting after the yield delivers the row that reaches the ceiling, then stops even
            // if the wrapped reader ignores the cap it was passed.
            if (++yielded >= effective) yield break;
        }
    }
}

/// <summary>
/// Raised when a table is not copied. The reason is kept on a single line.
/// </summary>
public class TableNotCopiedException(
    string message, Exception? inner = null) : InvalidOperationException(OneLine(message), inner)
{
    /// <summary>
    /// Collapses any run of whitespace/newlines in the reason into single
    /// spaces and trims the result.
    /// </summary>
    public static string OneLine(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
}

/// <summary>
/// A pre-existing target table whose shape does not match the source.
/// </summary>
public sealed class IncompatibleTableException : TableNotCopiedException
{
    public IncompatibleTableException(string message) : base(message) { }
}
