namespace SqlRestore.Core.Inspection;

using SqlRestore.Core.Backup;
using SqlRestore.Core.Catalog;
using SqlRestore.Core.Crypto;

/// <summary>
/// Opens a SQL Server backup file and lists the tables in its full backup. It reads the file
/// only: nothing is written to, and no connection is made to, any SQL Server.
/// </summary>
public sealed class BackupInspector : IBackupInspector
{
    /// <summary>
    /// Never null; an empty list when no certificates were given.
    /// </summary>
    private readonly IReadOnlyList<CertificateKey> _certificates;

    public BackupInspector() : this(null)
    {
    }

    /// <summary>
    /// <paramref name="certificates"/> is the certificates available for decrypting encrypted
    /// backups. Without the certificate that keyed it, an encrypted backup is still opened and
    /// reported as encrypted.
    /// </summary>
    public BackupInspector(IEnumerable<CertificateKey>? certificates)
        => _certificates = certificates?.ToList() ?? [];

    /// <inheritdoc />
    public Task<BackupSummary> OpenAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Open(path, progress, cancellationToken), cancellationToken);

    /// <summary>Synchronous form of <see cref="OpenAsync"/>, for callers that manage their own thread.</summary>
    public BackupSummary Open(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report("Reading the backup file");

        var lastPercent = -1;
        void Reporting(long done, long total)
        {
            // The reader calls this often during a long read, so checking cancellation here stops
            // it promptly.
            cancellationToken.ThrowIfCancellationRequested();
            // Integer percent of bytes read. For example, 250 of 1,000 bytes gives 25. A total of
            // zero counts as 100 so the division never runs on zero.
            var percent = total == 0 ? 100 : (int)(done * 100 / total);
            // Reports only when the whole percent changes, so progress gets at most about one
            // message per percent however often the reader calls back.
            if (percent == lastPercent) return;
            lastPercent = percent;
            progress?.Report($"Reading the backup file: {percent} % ({Size(done, total)})");
        }

        BackupFile backup;
        try
        {
            // Encrypted backups are decrypted with the given certificates. Reporting is called
            // while the file is read and can throw on cancellation.
            backup = BackupCache.Open(path, _certificates, Reporting);
        }
        catch (EncryptedBackupException e)
        {
            // An encrypted backup that could not be decrypted: a valid backup, opened as an encrypted one.
            return new BackupSummary(path, new FileInfo(path).Length,
                [new BackupSetSummary { Position = 1, BackupPath = path, Kind = BackupKind.Unknown,
                    IsEncrypted = true, Warning = e.Message, RequiredCertificateThumbprint = e.Thumbprint }]);
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // Every parsing failure becomes one InvalidDataException with a readable message, so
            // callers need to catch a single type.
            throw new InvalidDataException(
                "This file could not be read as a SQL Server backup: it is not a backup, or it is damaged or incomplete " +
                "(for example still being copied). Details: " + e.Message, e);
        }
        // A file that parses but holds no set is treated the same as an unreadable one.
        if (backup.Sets.Count == 0)
            throw new InvalidDataException(
                "This file holds no SQL Server backup set. It is not a SQL Server backup, or it is damaged or incomplete.");

        // A striped backup is several files that belong together (MEDIAFAMILY sequences 1..n).
        var resolved = backup.IsStriped ? null
            : new BackupCache.StripedSets(backup.Sets, new[] { backup.Path }, 0);
        // Only a striped backup reaches here; the other files are read together with this one. A
        // backup that is not striped was wrapped above as its own single file with nothing
        // missing.
        if (resolved is null)
        {
            progress?.Report($"This backup is striped over {backup.FamilyCount} files; reading the other files");
            resolved = BackupCache.Sets(path, _certificates, Reporting);
        }
        // Family sequence numbers run from 1 to FamilyCount. The missing ones are those no found
        // file carries. For example, FamilyCount 3 with files numbered 1 and 3 gives [2]. Each
        // found file is opened again to read its number.
        var missingStripes = resolved.Missing == 0 ? new List<int>()
            : Enumerable.Range(1, backup.FamilyCount).Except(resolved.Files.Select(f => BackupCache.Open(f, _certificates).FamilySequenceNumber)).ToList();

        string? StripeReport(BackupSetSummary summary)
        {
            // Null leaves the set's own warning in place when every stripe file is present.
            if (resolved.Missing == 0) return null;
            return $"This backup was written to {backup.FamilyCount} files (a striped backup); {resolved.Files.Count} of them " +
                $"{(resolved.Files.Count == 1 ? "was" : "were")} found in this folder, {(missingStripes.Count == 1 ? "file" : "files")} " +
                $"{string.Join(", ", missingStripes)} of {backup.FamilyCount} {(missingStripes.Count == 1 ? "is" : "are")} missing. " +
                "Put all its files in the same folder to read it completely" +
                (summary.Tables.Count > 0
                    ? "; the tables shown can miss rows."
                    : ". The list of tables is in the missing " + (missingStripes.Count == 1 ? "file" : "files") + ", so no tables can be shown.");
        }

        var sets = new List<BackupSetSummary>();
        foreach (var set in resolved.Sets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var summary = Summarize(backup, set, progress, cancellationToken);
            if (backup.IsStriped)
            {
                // The with expression makes a copy, and the stripe report replaces the set's own
                // warning.
                summary = summary with
                {
                    StripeFiles = resolved.Files, StripeCount = backup.FamilyCount, MissingStripes = missingStripes,
                    Warning = StripeReport(summary) ?? summary.Warning,
                    IsIncomplete = summary.IsIncomplete || resolved.Missing > 0,
                    // The table list is kept unchanged when no stripe is missing.
                    Tables = missingStripes.Count == 0 ? summary.Tables
                        : ExplainMissingLayout(summary.Tables,
                            $"The column layout of this table is in a missing file of this striped backup " +
                            $"({(missingStripes.Count == 1 ? "file" : "files")} {string.Join(", ", missingStripes)} of {backup.FamilyCount}). " +
                            $"Put all files of the backup in the same folder to read it."),
                };
            }
            sets.Add(summary);
        }
        return new BackupSummary(path, new FileInfo(path).Length, sets);
    }

    /// <inheritdoc />
    public Task<BackupSetSummary> CombineAsync(BackupSetSummary full, BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Combine(full, differential, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Lays a differential over its full backup, the way SQL Server's restore does, and summarises
    /// the result: the database as it was when the differential completed. The summary takes its
    /// position and file from the full backup and names the differential's file and position.
    /// </summary>
    public BackupSetSummary Combine(BackupSetSummary full, BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var basePath = full.BackupPath ?? throw new ArgumentException("The full backup set does not say which file it came from.");
        var diffPath = differential.BackupPath ?? throw new ArgumentException("The differential backup set does not say which file it came from.");
        progress?.Report("Laying the differential over the full backup");
        BackupSet set;
        try
        {
            // The callback only checks cancellation; no percentage is reported while combining.
            set = BackupCache.Combine(basePath, full.Position, diffPath, differential.Position,
                _certificates, (_, _) => cancellationToken.ThrowIfCancellationRequested());
        }
        catch (InvalidOperationException e)
        {
            // Rethrown as InvalidDataException, the same type Open throws for unreadable backups.
            throw new InvalidDataException(e.Message, e);
        }
        // The differential's file supplies the file-level flags such as compression and
        // encryption. Path and position are then set to the full backup's, and the differential is
        // named separately.
        return Summarize(BackupCache.Open(diffPath, _certificates), set, progress, cancellationToken)
            with { BackupPath = basePath, Position = full.Position,
                DifferentialPath = diffPath, DifferentialPosition = differential.Position };
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<BackupSetSummary>> FindBaseAsync(BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => FindBase(differential, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// The full backup sets whose <c>BackupSetGuid</c> equals the differential's own base id: the
    /// file beside the differential is tried first, then every other <c>.bak</c> in its folder.
    /// Returns the empty list when the differential has no base id or no file, or when nothing in
    /// the folder matches (the full was moved or deleted); files that cannot be read are skipped.
    /// </summary>
    public IReadOnlyList<BackupSetSummary> FindBase(BackupSetSummary differential,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Without a base id or a file there is nothing to search for, so the list is empty.
        if (differential.DifferentialBaseGuid is not { } baseId || differential.BackupPath is null)
            return [];
        var found = new List<BackupSetSummary>();
        var dir = Path.GetDirectoryName(Path.GetFullPath(differential.BackupPath)) ?? ".";
        // The differential's own file comes first because it can hold the full backup too. It is
        // then left out of the folder scan by case-insensitive full-path comparison, so it is not
        // read twice.
        var candidates = new[] { differential.BackupPath }
            .Concat(Directory.EnumerateFiles(dir, "*.bak").Where(f =>
                !string.Equals(Path.GetFullPath(f), Path.GetFullPath(differential.BackupPath!), StringComparison.OrdinalIgnoreCase)));
        foreach (var file in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Looking for the full backup: " + Path.GetFileName(file));
            try
            {
                foreach (var set in BackupFile.ReadSetHeaders(file, _certificates))
                {
                    // Sets with another id are skipped, and so are differentials, because only a
                    // full backup can be a base.
                    if (set.BackupSetGuid != baseId || set.Header.IsDifferential) continue;
                    found.Add(new BackupSetSummary
                    {
                        Position = set.Position,
                        BackupPath = file,
                        BackupSetGuid = set.BackupSetGuid,
                        Kind = BackupKind.Full,
                        DatabaseName = set.Header.DatabaseName,
                        ServerName = set.Header.ServerName,
                        UserName = set.UserName,
                        BackupStart = set.Header.BackupStart ?? set.MediaWriteDate,
                        BackupFinish = set.Header.BackupFinish,
                        IsCopyOnly = set.Header.IsCopyOnly,
                        BackupSizeBytes = set.Header.BackupSizeBytes,
                    });
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or EncryptedBackupException
                                          or ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                // A file that is not a readable backup simply has no base to offer.
            }
        }
        return found;
    }

    /// <summary>
    /// Totals under 1,000,000,000 bytes show as whole MB: 250,000,000 of 500,000,000 reads "250 of
    /// 500 MB". Larger totals show one decimal in GB: 750,000,000 of 1,500,000,000 reads "0.8 of
    /// 1.5 GB".
    /// </summary>
    private static string Size(long done, long total) => total < 1_000_000_000
        ? $"{done / 1e6:0} of {total / 1e6:0} MB"
        : $"{done / 1e9:0.0} of {total / 1e9:0.0} GB";

    /// <summary>
    /// Summarises one backup set: its identity and its user tables. The set's own pages are used.
    /// </summary>
    public static BackupSetSummary Summarize(BackupFile bak, BackupSet set,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var h = set.Header;
        // A set with a Base is the result of combining a differential with its full backup.
        var kind = set.Base is not null ? BackupKind.FullWithDifferential : KindOf(set);
        var files = h.Files.Select(f => new DatabaseFileInfo(
            FileId: f.FileId,
            LogicalName: f.LogicalName,
            PhysicalName: f.PhysicalName,
            Type: f.Type == 2 ? "L" : "D",
            FileGroup: f.Type == 2 ? null : set.Header.FileGroups.FirstOrDefault(g => g.Id == f.FileGroupId)?.Name,
            SizeBytes: f.SizeBytes,
            BackupSizeBytes: f.BackupSizeBytes)).ToList();

        var tables = (IReadOnlyList<TableInfo>)[];
        string? warning = null;
        string? requiredThumbprint = null;
        // The order matters. An unreadable stream is checked first, then log backups, then empty
        // pages; only the remaining sets are read for tables.
        if (set.Pages.HasUnreadableStream)
        {
            warning = "The data in this backup set is encrypted or in an unknown format; the tables cannot be listed.";
        }
        else if (kind == BackupKind.Log)
        {
            warning = "A log backup holds no database pages; tables can only be listed from a full or differential backup.";
        }
        else if (set.Pages.IsEmpty)
        {
            // IsIncomplete covers an interrupted copy and a backup still being written.
            warning = set.Pages.IsIncomplete
                ? "The backup file is incomplete: it ends before the database pages (an interrupted copy, or a backup that is still being written)."
                : "This backup set holds no database pages.";
        }
        else try
        {
            progress?.Report($"Reading the catalog of {h.DatabaseName}");
            cancellationToken.ThrowIfCancellationRequested();
            var catalog = BackupCache.Catalog(bak, set);
            tables = TableDetails.Add(catalog, catalog.UserTables());
            // A combined set holds the whole database, so it carries no differential warning.
            if (kind == BackupKind.FullWithDifferential) warning = null;
            else if (kind == BackupKind.Differential) warning =
                "A differential backup holds only the pages changed since its full backup, so tables can be incomplete. " +
                "Combine it with that full backup to see the whole database as of this differential.";
            // An incomplete file overrides the differential warning set just above.
            if (set.Pages.IsIncomplete)
            {
                warning = "The backup file is incomplete: it ends before the end of the backup (an interrupted copy, or a backup that is still being written). " +
                    "The tables and rows that are shown may be incomplete.";
            }
            if (kind == BackupKind.Differential)
            {
                tables = ExplainMissingLayout(tables,
                    "The column layout of this table is not in this differential backup, which holds only the pages changed since its full backup. " +
                    "Combine it with its full backup to read the table.");
            }
            // This runs after the differential explanation, so for an incomplete differential the
            // incomplete-file reason is the one that stays on each table.
            if (set.Pages.IsIncomplete)
            {
                tables = ExplainMissingLayout(tables,
                    "The column layout of this table is not in this backup, because the backup file is incomplete (it ends early).");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the general catch below does not turn cancellation into a warning.
            throw;
        }
        catch (EncryptedBackupException e)
        {
            warning = e.Message;
            requiredThumbprint = e.Thumbprint;
        }
        catch (Exception e)
        {
            // The set is still returned with its identity; only the tables are lost.
            warning = set.Pages.IsIncomplete
                ? "The backup file is incomplete: it ends before the end of the backup (an interrupted copy, or a backup that is still being written), and the tables could not be read."
                : "The tables could not be read: the backup may be damaged. Details: " + e.Message;
        }

        return new BackupSetSummary
        {
            Position = (set.Base ?? set).Position, BackupPath = bak.Path, BackupSetGuid = set.BackupSetGuid,
            DifferentialBaseGuid = h.IsDifferential ? h.DifferentialBaseGuid : null,
            Kind = kind,
            DatabaseName = h.DatabaseName,
            ServerName = h.ServerName,
            UserName = set.UserName,
            SqlVersion = h.SoftwareMajor > 0 ? h.SoftwareVersion : null,
            BackupStart = h.BackupStart ?? set.MediaWriteDate,
            BackupFinish = h.BackupFinish,
            IsCopyOnly = h.IsCopyOnly,
            IsCompressed = bak.IsCompressed,
            IsEncrypted = bak.IsEncrypted || set.Pages.HasUnreadableStream || set.Pages.TdeThumbprint is not null,
            BackupSizeBytes = h.BackupSizeBytes,
            Files = files,
            Tables = tables,
            Warning = warning,
            RequiredCertificateThumbprint = requiredThumbprint,
            // Every differential shows what the differential alone holds; the user can also have
            // combined it with its full backup, which shows the whole database. A backup whose pages
            // stop early is incomplete by definition.
            IsIncomplete = kind == BackupKind.Differential || set.Pages.IsIncomplete,
        };
    }

    private static IReadOnlyList<TableInfo> ExplainMissingLayout(IReadOnlyList<TableInfo> tables, string reason)
    {
        // The same list is returned when no table needs marking, which avoids a copy.
        if (!tables.Any(t => t.IsMissingFromBackup)) return tables;
        return tables.Select(t => t.IsMissingFromBackup ? t with { Unsupported = reason } : t).ToList();
    }

    private static BackupKind KindOf(BackupSet set)
    {
        if (set.Header.IsDifferential) return BackupKind.Differential;
        // A set with log streams but no data streams is a log backup, and any data stream makes it
        // full. A differential flag takes precedence over both, and a set with neither kind of
        // stream is Unknown.
        if (set.DataStreams.Count == 0 && set.LogStreams.Count > 0) return BackupKind.Log;
        if (set.DataStreams.Count > 0) return BackupKind.Full;
        return BackupKind.Unknown;
    }
}
