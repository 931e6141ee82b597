using System.Data;
using Microsoft.Data.SqlClient;
using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Export;

/// <summary>
/// Copies tables from a backup into a SQL Server database: each table is created from the backup's
/// columns and primary key (or an existing one of the same shape is written into, emptied first on
/// Replace) and its rows go in with SqlBulkCopy, all in one transaction per table.
/// </summary>
public static class SqlServerCopier
{
    /// <summary>Rows sent to the server in one bulk load; progress is reported after each.</summary>
    private const int BatchRows = 10_000;

    /// <summary>Bracket quoting as QUOTENAME does it: <c>a]b</c> becomes <c>[a]]b]</c>.</summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Copies <paramref name="table"/> to <paramref name="destinationTable"/> (or its own name) in its
    /// schema, and returns the rows written and notes on what was left out. Any failure leaves the
    /// target table as it was and becomes a <see cref="TableNotCopiedException"/> naming the table.
    /// </summary>
    public static async Task<(long Rows, IReadOnlyList<string> Notes)> CopyTableAsync(ITableReader reader, BackupSetSummary set,
        TableInfo table, SqlConnection connection, string? destinationTable, ExistingTableMode existingTables,
        IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var name = destinationTable ?? table.Name;
        var target = Quote(table.Schema) + "." + Quote(name);
        // The columns a CSV export writes: computed columns only when persisted, since only those
        // have stored values.
        var columns = CsvExporter.Columns(table);
        try
        {
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);
            var existing = await TargetColumnsAsync(connection, transaction, table.Schema, name, cancellationToken);
            if (existing != null)
            {
                // A table of another shape fails under both choices; Replace empties one that fits.
                if (Mismatch(columns, existing) is { } why)
                    throw new IncompatibleTableException($"{table.FullName} was not copied: {why}");
                if (existingTables == ExistingTableMode.Replace)
                    await ExecuteAsync(connection, transaction, "DELETE FROM " + target, cancellationToken);
            }
            else
            {
                await using var schema = new SqlCommand("SELECT SCHEMA_ID(@schema)", connection, transaction);
                schema.Parameters.AddWithValue("@schema", table.Schema);
                if (await schema.ExecuteScalarAsync(cancellationToken) is DBNull)
                    await ExecuteAsync(connection, transaction, "CREATE SCHEMA " + Quote(table.Schema), cancellationToken);
                var definitions = columns.Select(c => Quote(c.Column.Name) + " " + Definition(c.Column)
                    + (c.Column.Collation is { } collation ? " COLLATE " + collation : "") + (c.Column.IsNullable ? " NULL" : " NOT NULL")).ToList();
                // The backup's primary key, unnamed, so that a preview table and the real one never clash on its name.
                if (table.Indexes.FirstOrDefault(i => i.IsPrimaryKey) is { } key)
                    definitions.Add("PRIMARY KEY " + (key.IsClustered ? "CLUSTERED" : "NONCLUSTERED") + " ("
                        + string.Join(", ", key.KeyColumns.Select(k => Quote(k.Name) + (k.IsDescending ? " DESC" : " ASC"))) + ")");
                await ExecuteAsync(connection, transaction, $"CREATE TABLE {target} ({string.Join(", ", definitions)})", cancellationToken);
            }

            long rows = 0;
            using var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction) { DestinationTableName = target };
            using var batch = new DataTable();
            foreach (var (column, _) in columns)
                batch.Columns.Add(column.Name, typeof(object));
            async Task FlushAsync()
            {
                await bulk.WriteToServerAsync(batch, cancellationToken);
                rows += batch.Rows.Count;
                batch.Clear();
                progress?.Report(rows);
            }
            await foreach (var row in reader.ReadRowsAsync(set, table, cancellationToken: cancellationToken))
            {
                // A sql_variant goes in as its value; the server keeps the value's own type with it.
                batch.Rows.Add(columns.Select(c => row[c.Index] switch { null => DBNull.Value, SqlVariantValue v => v.Value, var v => v }).ToArray());
                if (batch.Rows.Count == BatchRows)
                    await FlushAsync();
            }
            await FlushAsync();
            await transaction.CommitAsync(cancellationToken);

            var notes = new List<string>();
            var skipped = table.Columns.Where(c => c.IsComputed && !c.IsPersisted).Select(c => c.Name).ToList();
            if (skipped.Count > 0)
                notes.Add($"{table.FullName}: computed column(s) {string.Join(", ", skipped)} left out, as the backup stores no values for them.");
            // SQL Server sets timestamp values itself, so SqlBulkCopy leaves these columns out.
            var stamped = columns.Where(c => Definition(c.Column) is "timestamp" or "rowversion").Select(c => c.Column.Name).ToList();
            if (stamped.Count > 0)
                notes.Add($"{table.FullName}: timestamp column(s) {string.Join(", ", stamped)} hold new values, as SQL Server sets them itself.");
            return (rows, notes);
        }
        catch (Exception ex) when (ex is not TableNotCopiedException)
        {
            // Cancelling ends the whole copy rather than failing one table.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TableNotCopiedException($"{table.FullName} was not copied: {ex.Message.TrimEnd('.')}.", ex);
        }
    }

    /// <summary>The tables of <paramref name="tables"/> that exist in the connection's database.</summary>
    public static async Task<IReadOnlyList<TableInfo>> ExistingTablesAsync(SqlConnection connection, IEnumerable<TableInfo> tables,
        CancellationToken cancellationToken)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = new SqlCommand(
                   "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = @type", connection))
        {
            command.Parameters.AddWithValue("@type", "BASE TABLE");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                names.Add(Quote(reader.GetString(0)) + "." + Quote(reader.GetString(1)));
        }
        return tables.Where(t => names.Contains(Quote(t.Schema) + "." + Quote(t.Name))).ToList();
    }

    /// <summary>
    /// Why the existing table <paramref name="destinationTable"/> cannot take the rows of
    /// <paramref name="table"/>, or null when its shape matches or it does not exist.
    /// </summary>
    public static async Task<string?> IncompatibilityAsync(SqlConnection connection, TableInfo table, string destinationTable,
        CancellationToken cancellationToken) =>
        await TargetColumnsAsync(connection, null, table.Schema, destinationTable, cancellationToken) is { } existing
            ? Mismatch(CsvExporter.Columns(table), existing)
            : null;

    /// <summary>A column's type as SQL text, as in <c>varchar(40)</c>.</summary>
    private static string Definition(ColumnInfo column) =>
        // An alias type (as pubs' id) is created as its base type, which the target database has.
        TypeText(column, (column.SystemTypeName ?? column.TypeName).ToLowerInvariant());

    /// <summary>The column's type as it is declared when named <paramref name="type"/>, e.g. "nvarchar(200)" or "decimal(19,4)".</summary>
    public static string TypeText(ColumnInfo column, string type) =>
        // The catalog counts nchar and nvarchar lengths in bytes, two to a character.
        TypeText(type, type is "nchar" or "nvarchar" && column.MaxLength != -1 ? column.MaxLength / 2 : column.MaxLength,
            column.Precision, column.Scale, column.Scale);

    private static string TypeText(string type, int? length, int? precision, int? scale, int? fraction) => type switch
    {
        "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary" => $"{type}({(length == -1 ? "max" : length)})",
        "decimal" or "numeric" => $"{type}({precision},{scale})",
        "time" or "datetime2" or "datetimeoffset" => $"{type}({fraction})",
        _ => type,
    };

    /// <summary>The target table's columns in order, as names and definitions; null when it does not exist.</summary>
    private static async Task<List<(string Name, string Definition)>?> TargetColumnsAsync(SqlConnection connection,
        SqlTransaction? transaction, string schema, string table, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, DATETIME_PRECISION, IS_NULLABLE " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
            connection, transaction);
        command.Parameters.AddWithValue("@schema", schema);
        command.Parameters.AddWithValue("@table", table);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        int? Number(int i) => reader.IsDBNull(i) ? null : Convert.ToInt32(reader.GetValue(i));
        var columns = new List<(string, string)>();
        while (await reader.ReadAsync(cancellationToken))
        {
            columns.Add((reader.GetString(0), TypeText(reader.GetString(1).ToLowerInvariant(), Number(2), Number(3), Number(4), Number(5))
                + (reader.GetString(6) == "YES" ? " NULL" : " NOT NULL")));
        }
        // Every table has a column, so none means no table.
        return columns.Count == 0 ? null : columns;
    }

    /// <summary>Why rows of these columns do not fit the target's, or null when the shapes match.</summary>
    private static string? Mismatch(List<(ColumnInfo Column, int Index)> columns, List<(string Name, string Definition)> target)
    {
        if (columns.Count != target.Count)
            return $"the target table has {target.Count} columns, the backup's table {columns.Count}.";
        for (int i = 0; i < columns.Count; i++)
        {
            var column = columns[i].Column;
            var definition = Definition(column) + (column.IsNullable ? " NULL" : " NOT NULL");
            if (!column.Name.Equals(target[i].Name, StringComparison.OrdinalIgnoreCase))
                return $"column {i + 1} is {target[i].Name} in the target table and {column.Name} in the backup.";
            if (!definition.Equals(target[i].Definition, StringComparison.OrdinalIgnoreCase))
                return $"column {column.Name} is {target[i].Definition} in the target table and {definition} in the backup.";
        }
        return null;
    }

    private static async Task ExecuteAsync(SqlConnection connection, SqlTransaction transaction, string sql, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection, transaction);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
