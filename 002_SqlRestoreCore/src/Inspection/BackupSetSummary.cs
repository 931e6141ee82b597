/*
 * Describes one backup set as an immutable record: identity, source server and database, timing,
 * flags, size, contained files and tables, and stripe completeness. Properties are set once
 * through initializers, and those marked null! have no real default, so whoever builds the record
 * must supply them.
 */
namespace SqlRestore.Core.Inspection;

public sealed record BackupSetSummary
{
    public int Position { get; init; }
    public string BackupPath { get; init; } = null!;
    public string? DifferentialPath { get; init; }
    /// <summary>
    /// DifferentialPosition is a plain int, so it reads 0 when no differential position is given.
    /// </summary>
    public int DifferentialPosition { get; init; }
    public IReadOnlyList<string> StripeFiles { get; init; } = null!;
    public Guid BackupSetGuid { get; init; }
    public Guid? DifferentialBaseGuid { get; init; }
    public BackupKind Kind { get; init; }
    public string DatabaseName { get; init; } = null!;
    public string ServerName { get; init; } = null!;
    public string UserName { get; init; } = null!;
    public string SqlVersion { get; init; } = null!;
    public DateTime? BackupStart { get; init; }
    public DateTime? BackupFinish { get; init; }
    public bool IsCopyOnly { get; init; }
    public bool IsCompressed { get; init; }
    public bool IsEncrypted { get; init; }
    public long BackupSizeBytes { get; init; }
    /// <summary>
    /// Files and Tables default to empty lists, so a summary built without them can be enumerated
    /// with no null check.
    /// </summary>
    public IReadOnlyList<DatabaseFileInfo> Files { get; init; } = [];
    public IReadOnlyList<TableInfo> Tables { get; init; } = [];
    public string? Warning { get; init; }
    public string? RequiredCertificateThumbprint { get; init; }
    public bool IsIncomplete { get; init; }

    /// <summary>
    /// Expected number of files in the striped backup set.
    /// </summary>
    public int StripeCount { get; init; }

    /// <summary>
    /// Stripe ordinals (1-based) reported as missing from the backup set.
    /// </summary>
    public IReadOnlyList<int> MissingStripes { get; init; } = [];
}
