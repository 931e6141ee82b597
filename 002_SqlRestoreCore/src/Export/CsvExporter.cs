using SqlRestore.Core.Inspection;

namespace SqlRestore.Core.Export;

/// <summary>
/// Writes a table's rows as CSV.
///
/// <para>
/// NULL is a bare empty field; an empty string is quoted (<see cref="Field"/>).
/// </para>
/// </summary>
public static class CsvExporter
{
    /// <summary>
    /// What a transfer is written to until it is finished. Only a completed transfer is renamed into
    /// place, so an abandoned one leaves this behind and never <c>path</c>.
    /// </summary>
    public const string PartialSuffix = ".partial";

    /// <summary>
    /// The file name for <paramref name="table"/>, free of characters the OS will not accept.
    /// </summary>
    public static string FileName(TableInfo table)
    {
        // Schema and name joined by a dot, e.g. dbo and Orders give dbo.Orders.csv; each invalid
        // character becomes an underscore.
        string name = table.Schema + "." + table.Name;
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name + ".csv";
    }

    /// <summary>
    /// Writes the transfer to <paramref name="path"/> and returns the number of rows written.
    /// </summary>
    public static async Task<long> ExportAsync(ITableReader reader, BackupSetSummary set, TableInfo table,
        string path, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        string partial = path + PartialSuffix;
        long rows;
        try
        {
            // FileShare.None keeps other processes from reading the file before it is complete.
            await using (FileStream stream = new(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 64 * 1024, useAsync: true))
            {
                // The stream is closed before the move below, which would fail while it is still
                // open.
                rows = await ExportAsync(reader, set, table, stream, progress, cancellationToken);
            }

            // Replaces any existing file at path only after every row has been written and
            // flushed.
            File.Move(partial, path, overwrite: true);
        }
        catch
        {
            // Runs chiefly on cancellation, the documented way to stop a transfer. Deleting is best
            // effort.
            try { File.Delete(partial); }
            catch (Exception) { }
            // The original exception, including cancellation, reaches the caller once the partial
            // file is gone.
            throw;
        }

        return rows;
    }

    /// <summary>The columns written, and the indices of each in a row read under a full projection — the same mapping <see cref="ExportAsync(ITableReader,BackupSetSummary,TableInfo,System.IO.Stream,IProgress{long},CancellationToken)"/> uses.</summary>
    public static List<(ColumnInfo Column, int Index)> Columns(TableInfo table) =>
        table.Columns.Select((c, i) => (Column: c, Index: i)).Where(c => !c.Column.IsComputed || c.Column.IsPersisted).ToList();

    public static async Task<long> ExportAsync(ITableReader reader, BackupSetSummary set, TableInfo table,
        Stream output, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // Computed columns are left out unless persisted, since only persisted ones have stored
        // values to read.
        var columns = Columns(table);

        // NewLine must be set: StreamWriter's default is Environment.NewLine, which is "\n" on Unix and
        // would emit bare-LF row terminators on macOS/Linux while the header and every quoted multi-line
        // value already use \r\n — yielding mixed terminators. CSV wants one.
        await using StreamWriter writer = new(output, new System.Text.UTF8Encoding(true),
            bufferSize: 64 * 1024, leaveOpen: true) { NewLine = "\r\n" };

        // Column names go through the same quoting as values, so a name with a comma stays one
        // field.
        await writer.WriteLineAsync(string.Join(",", columns.Select(c => Quote(c.Column.Name))));

        long count = 0;
        var line = new System.Text.StringBuilder();
        await foreach (object?[] row in reader.ReadRowsAsync(set, table, cancellationToken: cancellationToken))
        {
            line.Clear();
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0) line.Append(',');
                // Indexed through the mapping, as skipped computed columns still occupy a slot in
                // each row.
                line.Append(Field(row[columns[i].Index], columns[i].Column));
            }
            await writer.WriteLineAsync(line, cancellationToken);
            // Reports every 1000 rows to keep progress cheap; the final count is reported after
            // the loop.
            if (++count % 1000 == 0) progress?.Report(count);
        }
        await writer.FlushAsync(cancellationToken);
        progress?.Report(count);
        return count;
    }

    /// <summary>One CSV field. NULL → bare empty (KEEPNULLS-style); empty string → <c>""</c>.</summary>
    public static string Field(object? value, ColumnInfo? column = null)
    {
        if (value is null)
            return "";
        string? text = ValueText.Format(value, column);
        // An empty string is quoted so it differs from NULL, which stays a bare empty field.
        return text is { Length: 0 } ? "\"\"" : Quote(text!);
    }

    /// <summary>Formats a decoded value as text.</summary>
    public static string? Format(object? v) => ValueText.Format(v);

    /// <summary>RFC 4180: quote a non-empty field when it contains a comma, a quote, CR or LF, or starts or ends with a space.</summary>
    private static string Quote(string s) => s.Length != 0 && (s.IndexOfAny([',', '"', '\r', '\n']) >= 0 || s[0] == ' ' || s[^1] == ' ')
        ? "\"" + s.Replace("\"", "\"\"") + "\""
        : s;
}
