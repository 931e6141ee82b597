namespace SqlRestore.Core.Inspection;

/// <summary>Reads a SQL Server backup file and describes its contents. Read-only by design.</summary>
public interface IBackupInspector
{
    /// <summary>
    /// Opens the backup at <paramref name="path"/> and describes each backup set in it.
    /// </summary>
    /// <param name="path">A SQL Server <c>.bak</c> file: one writable by SQL Server's <c>BACKUP</c>.</param>
    /// <param name="progress">
    /// Receives human-readable status messages while the file is read. The engine reports
    /// what it is doing now, not a fixed catalogue; do not assume particular wording.
    /// May be <see langword="null"/>.
    /// </param>
    /// <param name="cancellationToken">Cancels the read.</param>
    Task<BackupSummary> OpenAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Combines a full backup and the differential based on it into one summary of the database as it
    /// was when the differential completed.
    /// </summary>
    /// <param name="full">The database's full backup; the result takes its identity from it.</param>
    /// <param name="differential">The summary of that differential, as this inspector returned it, with its <c>BackupPath</c> still set.</param>
    Task<BackupSetSummary> CombineAsync(BackupSetSummary full, BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Combining a full and a differential backup is not supported by this engine.");

    /// <summary>
    /// Finds the full backup a differential builds on: the full backup, if any, whose
    /// <c>BackupSetGuid</c> is the differential's own base id. <paramref name="differential"/> is
    /// the summary the differential's file was opened into, <c>BackupPath</c> still set; the result is what
    /// <see cref="CombineAsync(BackupSetSummary, BackupSetSummary, IProgress{string}?, CancellationToken)"/>
    /// wants as its first argument. The full is looked for beside the differential, then in
    /// every other <c>.bak</c> of its folder. Empty when the differential has no base id, when
    /// nothing in the folder matches (the full was moved or deleted), or when no candidate file
    /// can be read.
    /// </summary>
    Task<IReadOnlyList<BackupSetSummary>> FindBaseAsync(BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<BackupSetSummary>>([]);
}

/// <summary>The opened backup file and its backup sets.</summary>
public sealed record BackupSummary(string Path, long FileSizeBytes, IReadOnlyList<BackupSetSummary> Sets);
