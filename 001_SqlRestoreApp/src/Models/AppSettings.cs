namespace SqlRestore.App.Models;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One entry in the Recents list.</summary>
public sealed class RecentBackup
{
    /// <summary>
    /// Every string property starts empty rather than null, so FileName, AutomationName and the
    /// joins below never see a null from a fresh entry.
    /// </summary>
    public string Path { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string Subtitle { get; set; } = "";        // date / source server
    public long SizeBytes { get; set; }
    public DateTime LastOpened { get; set; }

    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);
    [JsonIgnore]
    public string SizeText => Services.Format.Bytes(SizeBytes);

    /// <summary>What a screen reader should say for this recent backup: the database, the
    /// file and its date, e.g. "MusicStore, MusicStore_full.bak, 12 May 2026". Never the
    /// "12 KB" size shown under it, which says nothing to someone who cannot see the file.</summary>
    [JsonIgnore]
    public string AutomationName =>
        string.Join(", ", new[] { DatabaseName, FileName, Subtitle }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// ToString returns the spoken name so a control that falls back to ToString reads the same
    /// text a screen reader hears.
    /// </summary>
    public override string ToString() => AutomationName;

    /// <summary>
    /// Label for the remove button; blank parts are dropped, so an entry with no database name
    /// reads "Remove MusicStore_full.bak from the list".
    /// </summary>
    [JsonIgnore]
    public string RemoveName => "Remove " + string.Join(", ", new[] { DatabaseName, FileName }
        .Where(s => !string.IsNullOrWhiteSpace(s))) + " from the list";
}

/// <summary>
/// A server the user has already connected to. The password sits next to the rest so the
/// whole list can move as one file.
///
/// ProtectedPassword is the secret, sealed by CredentialProtector; the rest of the entry is
/// kept in the clear.
/// </summary>
public sealed class SavedConnection
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public AuthenticationMode Authentication { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>The password, sealed by CredentialProtector. Null when none was saved.</summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>
    /// Encrypt and TrustServerCertificate both default to true and ConnectTimeout to 15, so an
    /// older entry missing these fields still loads with the same settings a new one gets.
    /// </summary>
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeout { get; set; } = 15;

    /// <summary>When it was last used, so the list can be ordered and trimmed.</summary>
    public DateTime LastUsed { get; set; }

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);

    /// <summary>What the combo box shows - the server alone reads like the whole row.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Database) ? Server : $"{Server}  ·  {Database}";

    [JsonIgnore]
    public string Detail
    {
        get
        {
            // A throwaway ConnectionInfo is built only to reuse its AuthenticationDisplay text, so
            // the wording of the sign-in method lives in one place.
            string method = new ConnectionInfo { Authentication = Authentication, UserName = UserName }
                .AuthenticationDisplay;
            return method + (HasPassword ? ", password saved" : "");
        }
    }

    /// <summary>True when this entry points at the same server, login and database as
    /// <paramref name="info"/> - the test for "already saved" that ignores settings such as
    /// Encrypt, which would otherwise count the same server twice.</summary>
    public bool Matches(ConnectionInfo info) =>
        Same(Server, info.Server) && Same(Database, info.Database)
        && Authentication == info.Authentication && Same(UserName, info.UserName);

    /// <summary>
    /// Both sides are trimmed and compared case-insensitively, so " SQL01 " and "sql01" count as
    /// the same server; a null argument would throw.
    /// </summary>
    static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Captures a ConnectionInfo, sealing the password (when asked to keep one) so it
    /// never reaches disk in the clear.</summary>
    public static SavedConnection From(ConnectionInfo info) => new()
    {
        Server = info.Server.Trim(),
        Database = info.Database.Trim(),
        Authentication = info.Authentication,
        UserName = info.UserName.Trim(),
        ProtectedPassword = info.SavePassword && info.RequiresCredentials && !string.IsNullOrEmpty(info.Password)
            ? Services.CredentialProtector.Protect(info.Password)
            : null,
        Encrypt = info.Encrypt,
        TrustServerCertificate = info.TrustServerCertificate,
        ConnectTimeout = info.ConnectTimeout,
        LastUsed = DateTime.Now,
    };

    /// <summary>Back to a ConnectionInfo, opening the sealed password. Null when none was
    /// kept.</summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server,
        Database = Database,
        Authentication = Authentication,
        UserName = UserName,
        Password = HasPassword ? Services.CredentialProtector.Unprotect(ProtectedPassword) : null,
        SavePassword = HasPassword,
        Encrypt = Encrypt,
        TrustServerCertificate = TrustServerCertificate,
        ConnectTimeout = ConnectTimeout,
    };
}

/// <summary>
/// A certificate the user has imported, remembered so decryption does not depend on its private
/// key being in the (Windows-only) certificate store.
///
/// The certificate itself stays on disk as the .pvk/.cer pair the user gave us - only the two
/// paths and the protected password live in Settings, so the password never sits on disk in the
/// clear.
/// </summary>
public sealed class SavedCertificate
{
    public string CertificatePath { get; set; } = "";
    public string PrivateKeyPath { get; set; } = "";

    /// <summary>The password entered at the import dialog, sealed by CredentialProtector. Null when
    /// the key is unprotected.</summary>
    public string? ProtectedPassword { get; set; }

    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";

    /// <summary>From the .cer's validity window, where one exists.</summary>
    public DateTime? NotAfter { get; set; }
    public DateTime Added { get; set; }

    [JsonIgnore]
    public string ExpiresText => NotAfter is { } exp ? $"expires {exp:d}" : "no expiry date";
}

/// <summary>
/// Persisted settings; every list starts empty and every optional value null, so a missing or
/// partial file still yields a usable object.
/// </summary>
public sealed class AppSettings
{
    /// <summary>System / Light / Dark.</summary>
    public string Theme { get; set; } = "System";

    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// Hours between update checks when CheckForUpdates is on.
    /// </summary>
    public int UpdateIntervalHours { get; set; } = 4;
    public string? UpdateFeedUrl { get; set; }
    public bool UseBetaChannel { get; set; } = false;
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }
    public string? LicenseServiceUrl { get; set; }
    /// <summary>
    /// Stays Guid.Empty until something assigns it; nothing in this type generates one.
    /// </summary>
    public Guid InstallId { get; set; }
    public List<RecentBackup> RecentBackups { get; set; } = new();
    public List<string> RecentServers { get; set; } = new();

    /// <summary>Keep previously used servers, with their passwords sealed, so reopening the
    /// wizard offers them instead of starting empty and making the user retype where they
    /// last worked.</summary>
    public bool RememberConnections { get; set; } = true;

    /// <summary>Servers the user has connected to, most recent first.</summary>
    public List<SavedConnection> SavedConnections { get; set; } = new();

    /// <summary>The last target the user picked, pre-filled on launch.</summary>
    public SavedConnection? LastTarget { get; set; }

    /// <summary>Where Export T-SQL/CSV last wrote, so the Save dialog reopens there.</summary>
    public string? LastExportFolder { get; set; }

    /// <summary>Certificates the user has imported for encrypted backups. Read back from the two
    /// remembered file paths rather than parsed out of settings.json.</summary>
    public List<SavedCertificate> Certificates { get; set; } = new();

    /// <summary>
    /// Remember how big the window was, so the next launch opens the way the user left it rather
    /// than at the default. Both sizes are null until the window has been resized once, which is
    /// what keeps a first run from opening at 0x0.
    ///
    /// The size is recorded in the "restored" state - Normal - so a window closed while maximised
    /// reopens maximised (that is what WindowMaximized is for) but still has a sensible size to
    /// return to when the user un-maximises it.
    /// </summary>
    public double? WindowWidth { get; set; }
    /// <summary>
    /// Null means the window has not been resized yet, so the default size is used.
    /// </summary>
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
