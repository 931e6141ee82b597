using System.Threading.Channels;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Rows;
using SqlRestore.Core.Rows.Columnstore;

namespace SqlRestore.Core.Inspection;

/// <summary>
/// Reads rows directly out of a .bak — no SQL Server involved.
/// </summary>
public sealed class TableReader(string? backupPath, IEnumerable<CertificateKey>? certificates) :
    ITableReader, IDisposable
{
    /// <summary>
    /// Null means each call uses the backup path carried by the set; a non-null path overrides it
    /// for every set.
    /// </summary>
    private readonly string? _path = backupPath;
    /// <summary>
    /// Copied once, so later changes to the caller's sequence do not reach the backups opened here.
    /// </summary>
    private readonly IReadOnlyList<CertificateKey> _certificates = certificates?.ToList() ?? [];

    public TableReader() : this(null) { }

    public TableReader(string? backupPath) : this(backupPath, null) { }

    /// <summary>
    /// Serialises catalog lookups, since the async reader opens catalogs on pool threads while
    /// other calls may do so too.
    /// </summary>
    private readonly object _lock = new();

    public void Dispose() { }

    public async IAsyncEnumerable<object?[]> ReadRowsAsync(BackupSetSummary set, TableInfo table,
        int? maxRows = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!table.CanReadRows)
            throw new NotSupportedException(table.Unsupported ?? "The rows of this table cannot be read.");

        // The catalog is opened off the caller's thread.
        DatabaseCatalog catalog = await Task.Run(() => CatalogOf(set), cancellationToken).ConfigureAwait(false);

        // A bounded hand-off, not the whole table: the producer waits when the consumer falls behind
        // instead of decoding the rest of the table ahead of it.
        Channel<object?[]> channel = Channel.CreateBounded<object?[]>(1024);
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Runs the synchronous decoder on a pool thread; the blocking write is what stalls it
        // while the channel is full.
        Task producer = Task.Run(() =>
        {
            try
            {
                using IEnumerator<object?[]> rows = ReadRows(catalog, table, maxRows, stop.Token).GetEnumerator();
                while (rows.MoveNext())
                    channel.Writer.WriteAsync(rows.Current, stop.Token).AsTask().GetAwaiter().GetResult();
                // Completing with no error lets the consumer's loop end; completing with the
                // exception rethrows it from the consumer's read.
                channel.Writer.Complete();
            }
            catch (Exception e) { channel.Writer.Complete(e); }
        }, stop.Token);
        // Invoked on the consumer's side so the async-local value set by a test is visible here.
        ProducerStarted.Value?.Invoke(producer);   // test hook; null in production, so it costs one load

        try
        {
            await foreach (object?[] row in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return row;
        }
        finally
        {
            // An abandoned export must stop decoding; wait for the producer to end without observing
            // how it ended.
            stop.Cancel();
            // Swallows the producer's fault or cancellation, which the consumer has already seen
            // through the channel or no longer needs.
            await producer.ContinueWith(static _ => { }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    // Not an iterator itself, so the guard runs when called while the iterator it forwards to stays lazy.
    public IEnumerable<object?[]> ReadRows(BackupSetSummary set, TableInfo table,
        int? maxRows = null, CancellationToken cancellationToken = default)
    {
        if (!table.CanReadRows)
            throw new NotSupportedException(table.Unsupported ?? "The rows of this table cannot be read.");
        return ReadRows(CatalogOf(set), table, maxRows, cancellationToken);
    }

    static IEnumerable<object?[]> ReadRows(DatabaseCatalog catalog, TableInfo table, int? maxRows, CancellationToken cancellationToken)
    {
        List<int> columnIds = table.Columns.Select(c => c.ColumnId).ToList();
        long count = 0;
        // A table may have several base rowsets, such as one per partition; rows come from each in
        // turn and the cap spans them all.
        foreach ((SysRowset rowset, List<SysRsCol> columns, var allocUnits) in catalog.BaseRowsets(table.ObjectId))
        {
            IEnumerable<object?[]> rows = rowset.CompressionLevel == 3
                // 3 = columnstore. Rowgroup segments need a separate decoder.
                ? new ColumnstoreReader(catalog, rowset, columns, columnIds, cancellationToken).Rows()
                : new RowsetReader(catalog, rowset, columns, allocUnits, columnIds, cancellationToken, true).Rows();
            foreach (object?[] row in rows)
            {
                // Checked per row so a cancelled export stops between rows, not only between
                // rowsets.
                cancellationToken.ThrowIfCancellationRequested();
                // Once the cap is reached, the rest of the table is not decoded.
                if (maxRows is not null && count >= maxRows.Value)
                    yield break;
                // Counted only after the cap check, so maxRows of 0 yields nothing and 5 yields
                // exactly 5 rows.
                count++;
                yield return row;
            }
        }
    }

    private DatabaseCatalog CatalogOf(BackupSetSummary summary)
    {
        lock (_lock)
        {
            // The reader's own path comes first, then the set's; an empty path is passed on unchanged.
            string path = _path ?? summary.BackupPath
                ?? throw new ArgumentException("The backup set does not say which file it came from.");

            // A differential set is combined with its base, and its catalog read from the differential file.
            if (summary.DifferentialPath is { } diffPath)
            {
                // Both files are opened with the same certificates, since either may be encrypted.
                BackupSet lineage = BackupCache.Combine(path, summary.Position,
                    diffPath, summary.DifferentialPosition, _certificates);
                return BackupCache.Catalog(BackupCache.Open(diffPath, _certificates), lineage);
            }

            // The GUID selects the set alongside its position within a file holding several sets.
            return BackupCache.Catalog(path, _certificates, summary.Position, summary.BackupSetGuid);
        }
    }

    /// <summary>
    /// Test-only: receives the producer <see cref="Task"/> right after <c>Task.Run</c>, on the enumerator's
    /// async context. Production code never sets this, so the <c>?.Invoke</c> is one static load.
    /// </summary>
    internal static readonly AsyncLocal<Action<Task>?> ProducerStarted = new();
}
