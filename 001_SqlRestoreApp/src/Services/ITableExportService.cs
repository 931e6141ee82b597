using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;

namespace SqlRestore.App.Services;

/// <summary>
/// Writes picked tables out of a backup: to CSV files or into a SQL Server database. The real
/// engine and the demo engine each have one.
/// </summary>
public interface ITableExportService
{
    /// <summary>The rows each table is capped at, or null when nothing is capped.</summary>
    int? RowLimit { get; }

    Task<ExportResult> ExportCsvAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        string folder, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<ExportResult> CopyToServerAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        CopyTarget target, ExistingTableMode existingTables, IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>The tables of <paramref name="tables"/> that exist on the target already.</summary>
    Task<IReadOnlyList<TableInfo>> ExistingTablesAsync(IReadOnlyList<TableInfo> tables,
        CopyTarget target, CancellationToken cancellationToken = default);

    /// <summary>The existing tables the rows of the backup do not fit; none unless the service can tell.</summary>
    Task<IReadOnlyList<TableProblem>> IncompatibleTablesAsync(IReadOnlyList<TableInfo> existing,
        CopyTarget target, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<TableProblem>>([]);

    /// <summary>The file a table is exported to; under a cap it carries the preview mark.</summary>
    string CsvFileName(TableInfo table)
        => RowLimit is null ? CsvExporter.FileName(table) : LicenseRules.PreviewFileName(CsvExporter.FileName(table));

    /// <summary>The table a copy writes to; under a cap it has the preview name.</summary>
    string TargetTableName(TableInfo table)
        => RowLimit is null ? table.FullName : LicenseRules.PreviewTable(table).FullName;
}

/// <summary>How far an export or copy is: the table being written and its rows.</summary>
public sealed record ExportProgress(string Table, int Index, int Count, long Rows, long TotalRows);

/// <summary>The database a copy writes to; the connection string names the server but not the database.</summary>
public sealed record CopyTarget(string ConnectionString, string Server, string Database);

/// <summary>An existing table on the target and, when the rows of the backup do not fit it, why.</summary>
public sealed record TableProblem(TableInfo Table, bool Incompatible, TableInfo Target, string Reason = "");
