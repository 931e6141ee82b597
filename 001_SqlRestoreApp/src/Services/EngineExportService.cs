using System.Data;
using System.IO;
using Microsoft.Data.SqlClient;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;

namespace SqlRestore.App.Services;

/// <summary>
/// The engine's real export code, wired for the app: CSV export and copying
/// tables to a SQL Server database, one table after another with progress.
/// </summary>
public sealed class EngineExportService : ITableExportService
{
    private readonly ITableReader _reader;
    private readonly Func<bool> _isLicensed;

    public EngineExportService(ITableReader reader, Func<bool> isLicensed)
    {
        _reader = reader;
        _isLicensed = isLicensed;
    }

    /// <summary>
    /// The cap on every table a free copy or export writes: no free run writes more than
    /// 1000 rows of any one table. Null when licensed.
    /// </summary>
    public int? RowLimit => _isLicensed() ? null : 1000;

    /// <summary>
    /// The row stream every write reads from; on a free copy it puts the cap on every table.
    /// </summary>
    private ITableReader ReaderFor(int? limit) =>
        limit is { } n ? new RowLimitedReader(_reader, n) : _reader;

    /// <summary>
    /// Task.Run moves the whole export off the calling thread, including the synchronous parts
    /// before the first await.
    /// </summary>
    public Task<ExportResult> ExportCsvAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        string folder, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => ExportCsvCoreAsync(set, tables, folder, progress, cancellationToken), cancellationToken);

    public Task<ExportResult> CopyToServerAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        CopyTarget target, ExistingTableMode existingTables, IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(
            () => CopyToServerCoreAsync(set, tables, target, existingTables, progress, cancellationToken),
            cancellationToken);

    private async Task<ExportResult> ExportCsvCoreAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        string folder, IProgress<ExportProgress>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        // RowLimit is read once per run, so a licence change mid-run cannot mix capped and
        // uncapped tables or file names.
        var limit = RowLimit;
        var rowReader = ReaderFor(limit);
        long total = 0;       // rows on disk
        long source = 0;      // rows in the database
        var failed = new List<string>();
        var incomplete = new List<string>();

        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            if (!table.CanReadRows)
            {
                failed.Add($"{table.FullName} was not exported: its rows cannot be read " +
                           $"({(table.Unsupported ?? "not supported").TrimEnd('.')}).");
                continue;
            }

            // Under a cap, the file gets its preview name, so it never overwrites a full export of
            // the same table.
            var baseName = CsvExporter.FileName(table);
            var path = Path.Combine(folder,
                limit is null ? baseName : LicenseRules.PreviewFileName(baseName));
            var perTable = Rows(progress, table, i, tables.Count, limit);
            // Reporting zero first shows the table as started before its first row arrives,
            // including tables that turn out empty.
            perTable?.Report(0);
            try
            {
                var rows = await CsvExporter.ExportAsync(rowReader, set, table, path, perTable, cancellationToken);
                total += rows;
                // Source rows count only tables that were written, so they stay comparable with
                // the total written.
                source += table.RowCount;

                if (ExportResult.IncompleteText(table, rows, limit) is { } why)
                    incomplete.Add(why);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Cancellation is not caught, so it ends the whole run. Any other error fails only
                // this table, and the loop goes on with the next one.
                failed.Add($"{table.FullName} was not exported: {ex.Message.TrimEnd('.')}.");
            }
        }

        // Unreadable tables are in the failed list as well, so this counts only tables actually
        // written.
        return new ExportResult(tables.Count - failed.Count, total, folder)
              { Failed = failed, Incomplete = incomplete, RowLimit = limit, SourceRows = source };
    }

    private async Task<ExportResult> CopyToServerCoreAsync(BackupSetSummary set,
        IReadOnlyList<TableInfo> tables, CopyTarget target, ExistingTableMode existingTables,
        IProgress<ExportProgress>? progress, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(target.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // Target created on first use, so it works the first time with no manual step.
        await using (var create = new SqlCommand(
                   "IF DB_ID(@db) IS NULL EXEC(N'CREATE DATABASE " + SqlServerCopier.Quote(target.Database).Replace("'", "''") + "')",
                   connection))
        {
            create.Parameters.AddWithValue("@db", target.Database);
            await create.ExecuteNonQueryAsync(cancellationToken);
        }
        // Switch only after the create step, since the database may not have existed when the
        // connection opened. Every table copy below runs against this database.
        await connection.ChangeDatabaseAsync(target.Database, cancellationToken);

        var limit = RowLimit;
        var rowReader = ReaderFor(limit);
        long total = 0;       // rows on the server
        long source = 0;      // rows in the database
        var failed = new List<string>();
        var incomplete = new List<string>();
        var notes = new List<string>();

        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            if (!table.CanReadRows)
            {
                failed.Add($"{table.FullName} was not copied: its rows cannot be read " +
                           $"({(table.Unsupported ?? "not supported").TrimEnd('.')}).");
                continue;
            }

            var perTable = Rows(progress, table, i, tables.Count, limit);
            perTable?.Report(0);
            try
            {
                // A capped copy writes its table under a preview name.
                var result = await SqlServerCopier.CopyTableAsync(
                    rowReader, set, table, connection,
                    destinationTable: limit is null ? null : LicenseRules.PreviewTableName(table.Name),
                    existingTables: existingTables,
                    progress: perTable, cancellationToken: cancellationToken);

                total += result.Rows;
                source += table.RowCount;
                notes.AddRange(result.Notes);
                if (ExportResult.IncompleteText(table, result.Rows, limit) is { } why)
                    incomplete.Add(why);
            }
            catch (TableNotCopiedException ex)
            {
                // Only TableNotCopiedException is recorded per table. Any other exception ends the
                // whole copy, and no result is returned.
                failed.Add(ex.Message);
            }
        }

        return new ExportResult(tables.Count - failed.Count, total, $"{target.Server} / {target.Database}")
              { Failed = failed, Incomplete = incomplete, Notes = notes, RowLimit = limit, SourceRows = source };
    }

    public async Task<IReadOnlyList<TableProblem>> IncompatibleTablesAsync(
        IReadOnlyList<TableInfo> existing, CopyTarget target, CancellationToken cancellationToken = default)
    {
        // The comparison runs against what the copy will write: under a cap every table
        // lands under its preview name.
        return await Task.Run(async () =>
        {
            await using var connection = new SqlConnection(target.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // The tables are compared where they are: in the target database.
            await connection.ChangeDatabaseAsync(target.Database, cancellationToken);

            var limit = RowLimit;
            HashSet<TableInfo> onTarget;
            if (limit is null)
            {
                onTarget = [..await SqlServerCopier.ExistingTablesAsync(connection, existing,
                    cancellationToken)];
            }
            else
            {
                // Preview names are the keys here, so two tables mapping to the same preview name
                // make ToDictionary throw.
                var byPreview = existing.ToDictionary(LicenseRules.PreviewTable, t => t);
                var names = await SqlServerCopier.ExistingTablesAsync(connection, byPreview.Keys,
                    cancellationToken);
                // Found preview names are mapped back to the source tables, so callers always
                // receive the original TableInfo objects.
                onTarget = [..names.Select(p => byPreview[p])];
            }

            // Under a cap, each problem names the preview table as what the copy will write, while
            // the source table stays the key. Only a table whose shape does not match is a problem.
            var problems = new List<TableProblem>();
            foreach (var t in existing.Where(onTarget.Contains))
            {
                var written = limit is null ? t : LicenseRules.PreviewTable(t);
                if (await SqlServerCopier.IncompatibilityAsync(connection, t, written.Name, cancellationToken) is { } reason)
                    problems.Add(new TableProblem(t, true, written, reason));
            }
            return problems;
        }, cancellationToken);
    }

    /// <summary>
    /// The subset of <paramref name="tables"/> that already exist on the target; under a cap
    /// they are looked up by their preview names.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ExistingTablesAsync(
        IReadOnlyList<TableInfo> tables, CopyTarget target, CancellationToken cancellationToken = default)
    {
        return await Task.Run(async () =>
        {
            await using var connection = new SqlConnection(target.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            // A database that does not exist yet holds no tables.
            await using (var probe = new SqlCommand("SELECT DB_ID(@db)", connection))
            {
                probe.Parameters.AddWithValue("@db", target.Database);
                // DB_ID returns smallint, and a database that does not exist comes back as DBNull,
                // which matches neither type and yields the empty list.
                if (await probe.ExecuteScalarAsync(cancellationToken) is not (short or int))
                    return Array.Empty<TableInfo>();
            }
            await connection.ChangeDatabaseAsync(target.Database, cancellationToken);

            var limit = RowLimit;
            if (limit is null)
                return await SqlServerCopier.ExistingTablesAsync(connection, tables, cancellationToken);

            var byPreview = tables.ToDictionary(LicenseRules.PreviewTable, t => t);
            var names = await SqlServerCopier.ExistingTablesAsync(connection, byPreview.Keys, cancellationToken);
            return names.Select(p => byPreview[p]).ToList();
        }, cancellationToken);
    }

    private static IProgress<long>? Rows(IProgress<ExportProgress>? progress, TableInfo table, int index, int count, int? limit) =>
        progress is null ? null : new Progress<long>(rows =>
            progress.Report(new ExportProgress(table.FullName, index, count, rows,
                Math.Min(table.RowCount, limit ?? long.MaxValue))));
}
