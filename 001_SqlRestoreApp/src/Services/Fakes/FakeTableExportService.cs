/*
 * Stands in for the real export service: it reports believable progress over the readable tables
 * without reading or writing any rows. CSV export and server copy share SimulateAsync. After a
 * copy finishes, each readable table is recorded under a key built from server, database and
 * target table name. ExistingTablesAsync then reports those tables as already present, so a
 * repeated copy to the same target sees them.
 */
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services.Fakes;

/// <summary>
/// The demo-mode export service: it walks the chosen tables at a believable pace reporting
/// progress, and pretends to have written them out.
/// </summary>
public sealed class FakeTableExportService : ITableExportService
{
    private readonly ITableReader _reader;
    private readonly TimeSpan _perTable;
    private readonly Func<bool> _isLicensed;

    public FakeTableExportService(ITableReader reader, Func<bool>? isLicensed = null)
        : this(reader, TimeSpan.FromMilliseconds(900), isLicensed) { }

    public FakeTableExportService(ITableReader reader, TimeSpan perTable, Func<bool>? isLicensed = null)
    {
        _reader = reader;
        _perTable = perTable;
        // With no licence check supplied, the service behaves as licensed and sets no row limit.
        _isLicensed = isLicensed ?? (() => true);
    }

    /// <summary>Without a licence each table stops at a thousand rows.</summary>
    public int? RowLimit => _isLicensed() ? null : 1000;

    public Task<ExportResult> ExportCsvAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        string folder, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default)
        => SimulateAsync(tables, folder, progress, cancellationToken);

    private readonly HashSet<string> _copied = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cast reaches TargetTableName through the interface, and the set compares these keys
    /// ignoring case.
    /// </summary>
    private string Key(CopyTarget target, TableInfo table)
        => $"{target.Server}|{target.Database}|{((ITableExportService)this).TargetTableName(table)}";

    public async Task<ExportResult> CopyToServerAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        CopyTarget target, ExistingTableMode existingTables, IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = await SimulateAsync(tables, $"{target.Server} · {target.Database}", progress, cancellationToken);
        // Runs only after the simulation completes, so a cancelled copy records nothing.
        lock (_copied) foreach (var t in tables.Where(t => t.CanReadRows)) _copied.Add(Key(target, t));
        return result;
    }

    public Task<IReadOnlyList<TableInfo>> ExistingTablesAsync(IReadOnlyList<TableInfo> tables,
        CopyTarget target, CancellationToken cancellationToken = default)
    {
        lock (_copied) return Task.FromResult<IReadOnlyList<TableInfo>>(
            tables.Where(t => _copied.Contains(Key(target, t))).ToList());
    }

    private async Task<ExportResult> SimulateAsync(IReadOnlyList<TableInfo> tables, string destination,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        _ = _reader;
        var readable = tables.Where(t => t.CanReadRows).ToList();
        var limit = RowLimit;
        long rows = 0, source = 0;

        for (var i = 0; i < readable.Count; i++)
        {
            var table = readable[i];
            // For example, an unlicensed 5,000-row table counts as 1,000 written; tables at or
            // below the limit keep their own count.
            var written = Math.Min(table.RowCount, limit ?? long.MaxValue);
            // Eleven reports per table, at 0%, 10% and so on up to 100% of written. The default
            // 900 ms per table becomes ten 90 ms delays, with none after the last step.
            for (var step = 0; step <= 10; step++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ExportProgress(table.FullName, i, readable.Count, written * step / 10, written));
                if (_perTable > TimeSpan.Zero && step < 10) await Task.Delay(_perTable / 10, ct);
            }
            rows += written;
            source += table.RowCount;
        }

        // A closing report with the index equal to the count and an empty name marks the end of
        // the run.
        progress?.Report(new ExportProgress("", readable.Count, readable.Count, 0, 0));
        return new ExportResult(readable.Count, rows, destination, Simulated: true)
        {
            RowLimit = limit,
            SourceRows = source,
        };
    }
}
