using System.Data.Common;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Export;

/// <summary>
/// Placeholder with only the members the app's EngineExportService calls, so the app builds until
/// the copy to SQL Server is written; each says the copy is not available yet.
/// </summary>
public static class SqlServerCopier
{
    public static string Quote(string name) =>
        throw new NotSupportedException("Copying to SQL Server is not available yet.");

    public static Task<(long Rows, IReadOnlyList<string> Notes)> CopyTableAsync(ITableReader reader, BackupSetSummary set,
        TableInfo table, DbConnection connection, string? destinationTable, ExistingTableMode existingTables,
        IProgress<long>? progress, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Copying to SQL Server is not available yet.");

    public static Task<IReadOnlyList<TableInfo>> ExistingTablesAsync(DbConnection connection, IEnumerable<TableInfo> tables,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException("Copying to SQL Server is not available yet.");
}
