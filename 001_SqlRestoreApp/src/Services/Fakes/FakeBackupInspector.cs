/*
 * Produces a fixed backup summary of one sample database for any path, choosing variants only by
 * substrings in the file name and never reading the file's contents. OpenAsync reports four
 * progress steps, each followed by an optional delay, then builds one full backup set and derives
 * encrypted, striped, partial-stripe or appended-differential variants from it with record `with`
 * copies. FindBaseAsync and CombineAsync recognise only sets that OpenAsync produced, because they
 * are linked through the shared FullGuid. The certificate set given to the constructor decides
 * whether an encrypted variant keeps its tables.
 */
using System.IO;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services.Fakes;

/// <summary>
/// Pretends to open a backup. It does too little real work to notice, so the demo mode
/// waits a while between steps — otherwise the whole progress card would be a blur.
/// </summary>
public sealed class FakeBackupInspector : IBackupInspector
{
    private readonly TimeSpan _stepDelay;
    private readonly HashSet<string> _certificates;

    /// <summary>Thumbprint the demo's "encrypted" backup refers to: import that certificate to unlock it.</summary>
    public const string DemoThumbprint = "5E2A7C9F31B04D86A1C3E7F9024B6D8A3C5E7F91";

    public FakeBackupInspector() : this(TimeSpan.FromMilliseconds(250)) { }

    public FakeBackupInspector(TimeSpan stepDelay) : this([], stepDelay) { }

    public FakeBackupInspector(IEnumerable<string> certificates, TimeSpan? stepDelay = null)
    {
        // Thumbprints are matched case-insensitively, and duplicates collapse into one entry.
        _certificates = new(certificates, StringComparer.OrdinalIgnoreCase);
        // A null delay means 250 ms; TimeSpan.Zero disables every wait, including the doubled one
        // in CombineAsync.
        _stepDelay = stepDelay ?? TimeSpan.FromMilliseconds(250);
    }

    /// <summary>
    /// Returns a full backup of the sample database. Files whose name contains "tde" are
    /// encrypted with the demo certificate ("5E2A…"), "stripe" are written to three files
    /// (with "partial" also in the name, file 3 is missing), "multi" also hold a differential.
    /// </summary>
    public async Task<BackupSummary> OpenAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        string[] steps =
        [
            "Reading the backup header…",
            "Reading the database boot page…",
            "Reading the system tables…",
            "Counting rows and pages…"
        ];
        foreach (var step in steps)
        {
            progress?.Report(step);
            if (_stepDelay > TimeSpan.Zero)
            {
                await Task.Delay(_stepDelay, cancellationToken);
            }
            // Checked after the delay as well, so cancellation is honoured even when waits are
            // disabled.
            cancellationToken.ThrowIfCancellationRequested();
        }

        var tables = SampleData.Tables();
        // ReservedKB is in kilobytes, so a total of 1,000 KB gives 1,024,000 bytes, before the
        // fixed overhead below is added.
        var sizeBytes = tables.Sum(t => t.ReservedKB) * 1024;
        var set = new BackupSetSummary
        {
            Position = 1,
            Kind = BackupKind.Full,
            DatabaseName = "SalesDb",
            ServerName = "SQL2019\\PROD",
            UserName = "CORP\\svc_sqlbackup",
            SqlVersion = "15.0.4430",
            BackupStart = new DateTime(2026, 10, 14, 2, 0, 3),
            BackupFinish = new DateTime(2026, 10, 14, 2, 7, 41),
            IsCopyOnly = false,
            IsCompressed = false,
            BackupSizeBytes = sizeBytes + 432_013_312,
            Files =
            [
                new(1, "SalesDb", @"D:\Data\SalesDb.mdf", "Data", "PRIMARY", 103_079_215_104, 65_498_251_264),
                new(3, "SalesDb_Archive", @"E:\Data\SalesDb_Archive.ndf", "Data", "ARCHIVE", 34_359_738_368, 15_032_385_536),
                new(2, "SalesDb_log", @"L:\Log\SalesDb_log.ldf", "Log", null, 8_589_934_592, 0)
            ],
            Tables = tables
        };
        var name = Path.GetFileName(path);
        // Only the file name is examined, not its folder, so "C:\tde\a.bak" is not encrypted while
        // "Sales_TDE.bak" is.
        if (name.Contains("tde", StringComparison.OrdinalIgnoreCase))
        {
            // Without the matching certificate the tables are cleared and the thumbprint is
            // exposed so the caller can ask for it; with it, the set is only flagged as encrypted.
            if (!_certificates.Contains(DemoThumbprint))
            {
                set = set with
                {
                    IsEncrypted = true,
                    Tables = [],
                    Warning = $"The database in this backup is encrypted with TDE. Its pages can only be read with the certificate with thumbprint {DemoThumbprint} and its private key.",
                    RequiredCertificateThumbprint = DemoThumbprint
                };
            }
            else
            {
                set = set with { IsEncrypted = true };
            }
        }

        // Applied after the encryption branch so both variants carry the path and the GUID that
        // FindBaseAsync and CombineAsync rely on.
        set = set with { BackupPath = path, BackupSetGuid = FullGuid };
        if (name.Contains("stripe", StringComparison.OrdinalIgnoreCase))
        {
            // A path with no directory yields an empty folder, so the stripe paths become bare
            // file names.
            var folder = Path.GetDirectoryName(path) ?? "";
            var stripes = Enumerable.Range(1, 3)
                .Select(i => Path.Combine(folder, $"SalesDb_FULL_20261014_stripe{i}.bak"))
                .ToList();
            // In the partial case StripeCount stays 3 while only two paths are listed;
            // MissingStripes names the absent one, and every table is kept but marked unreadable.
            if (!name.Contains("partial", StringComparison.OrdinalIgnoreCase))
            {
                set = set with { StripeFiles = stripes, StripeCount = 3 };
            }
            else
            {
                // File 3 is missing: no table's column layout can be read.
                set = set with
                {
                    StripeFiles = stripes.Take(2).ToList(),
                    StripeCount = 3,
                    MissingStripes = [3],
                    IsIncomplete = true,
                    Tables = [.. set.Tables.Select(t => t with { Columns = [], Indexes = [], CanReadRows = false, IsMissingFromBackup = true, Unsupported = "The column layout of this table is in a missing file of this striped backup (file 3 of 3). Put all files of the backup in the same folder to read it." })],
                    Warning = "This backup was written to 3 files (a striped backup); 2 of them were found in this folder, file 3 of 3 is missing. Put all its files in the same folder to read it completely."
                };
            }
        }

        var backupSets = new List<BackupSetSummary> { set };
        // A differential made on top of the full backup, appended to the same file.
        if (name.Contains("multi", StringComparison.OrdinalIgnoreCase))
        {
            // Built from the already adjusted set, so the differential inherits its path, stripe
            // details and encryption flags.
            backupSets.Add(set with
            {
                Position = 2,
                Kind = BackupKind.Differential,
                BackupSetGuid = Guid.NewGuid(),
                DifferentialBaseGuid = FullGuid,
                BackupStart = new DateTime(2026, 10, 14, 14, 0, 2),
                BackupFinish = new DateTime(2026, 10, 14, 14, 1, 12),
                BackupSizeBytes = 2_422_210_560,
                Tables = [],
                IsIncomplete = true,
                Warning = "This is a differential backup: it only holds the pages that changed since the last full backup, so its tables cannot be shown on their own. Combine it with its full backup to see the tables as they were at the differential."
            });
        }

        // An existing file reports its real size on disk; otherwise the sizes of all listed sets
        // are summed.
        var total = File.Exists(path) ? new FileInfo(path).Length : backupSets.Sum(s => s.BackupSizeBytes);
        return new(path, total, backupSets);
    }

    private static readonly Guid FullGuid = new("6f1d1c58-34a2-4c55-9a0e-1b2c3d4e5f60");

    public Task<IReadOnlyList<BackupSetSummary>> FindBaseAsync(BackupSetSummary differential, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only differentials that carry the shared GUID and a path are resolved, by reopening the
        // same file and keeping its full sets; anything else gets an empty list.
        if (differential.DifferentialBaseGuid == FullGuid && differential.BackupPath is { } diff)
        {
            // The demo's full backup sits in the same file as its differential.
            return OpenAsync(diff, null, cancellationToken)
                .ContinueWith<IReadOnlyList<BackupSetSummary>>(t => t.Result.Sets.Where(s => s.Kind == BackupKind.Full).ToList(), cancellationToken);
        }
        return Task.FromResult<IReadOnlyList<BackupSetSummary>>([]);
    }

    public async Task<BackupSetSummary> CombineAsync(BackupSetSummary full, BackupSetSummary differential, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The differential from a "multi" file passes this check against its own full set, because
        // both carry FullGuid.
        if (differential.DifferentialBaseGuid != full.BackupSetGuid)
        {
            throw new InvalidDataException("This differential backup was not made on top of this full backup.");
        }

        progress?.Report("Laying the differential over the full backup");
        if (_stepDelay > TimeSpan.Zero)
        {
            await Task.Delay(_stepDelay * 2, cancellationToken);
        }

        // The result keeps the full set's tables and files but takes the differential's times and
        // position, and clears the warning and incomplete flag.
        return full with
        {
            Kind = BackupKind.FullWithDifferential,
            DifferentialPath = differential.BackupPath,
            DifferentialPosition = differential.Position,
            BackupStart = differential.BackupStart,
            BackupFinish = differential.BackupFinish,
            Warning = null,
            IsIncomplete = false
        };
    }
}
