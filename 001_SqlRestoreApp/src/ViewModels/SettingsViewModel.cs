/*
 * Backs a preferences page by mirroring fields of the main view model's settings object; each
 * generated On...Changed hook writes the new value back and calls SaveSettings, so edits persist
 * with no separate save step. The constructor assigns backing fields directly, so loading the
 * stored values fires none of those hooks and writes nothing. Commands clear recent files, saved
 * connections and the index cache, manage certificates, and open folders, legal texts and the
 * website. Display texts are computed from settings on each read, so every command re-raises the
 * ones it affects.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.App.Views;
using SqlRestore.Core.Backup;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// Preferences. Every change is written to the settings file at once.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Entries are matched by Value against the stored theme string; the first entry is the
    /// fallback when nothing matches.
    /// </summary>
    public static readonly IReadOnlyList<ThemeOption> Themes =
        [new("System", "Use Windows setting"), new("Light", "Light"), new("Dark", "Dark")];

    [ObservableProperty]
    private ThemeOption _theme;

    [ObservableProperty]
    private bool _checkForUpdates;

    [ObservableProperty]
    private int _updateIntervalHours;

    [ObservableProperty]
    private bool _useBetaChannel;

    [ObservableProperty]
    private string _updateFeedUrl;

    /// <summary>
    /// Set only by OnUpdateFeedUrlChanged; a non-null message means the typed feed address was not
    /// written to settings.
    /// </summary>
    [ObservableProperty]
    private string? _feedUrlProblem;

    [ObservableProperty]
    private bool _rememberConnections;

    /// <summary>Certificates in the settings file.</summary>
    public ObservableCollection<SavedCertificate> Certificates { get; } = new();

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // The weak-event manager keeps the long-lived update banner from holding this view model
        // alive, and only "LastChecked" notifications are relayed.
        PropertyChangedEventManager.AddHandler(main.Update, OnUpdateChanged, "LastChecked");

        // Stored "Dark" selects the Dark entry; a null or unknown stored value selects System.
        _theme = Themes.FirstOrDefault(t => t.Value == main.Settings.Theme) ?? Themes[0];
        _checkForUpdates = main.Settings.CheckForUpdates;
        _updateIntervalHours = main.Settings.UpdateIntervalHours;
        _useBetaChannel = main.Settings.UseBetaChannel;
        // A null stored feed shows as an empty box; OnUpdateFeedUrlChanged maps blank input back
        // to null.
        _updateFeedUrl = main.Settings.UpdateFeedUrl ?? "";
        _rememberConnections = main.Settings.RememberConnections;

        // The certificate list is filled once here and rebuilt afterwards only by the add and
        // remove commands.
        RefreshCertificates();
    }

    // ---------- updates ----------

    public UpdateBannerViewModel Update => _main.Update;

    public LicenseViewModel License => _main.License;

    public string Version => AppVersion.Current;
    public string ProductName => AppInfo.ProductName;
    public string SettingsFolder => SettingsStore.Folder;

    public bool UpdatesSupported => Update.IsSupported;
    public string UpdatesUnsupportedReason => Update.UnsupportedReason ?? "";

    /// <summary>
    /// The time recorded in settings is converted to local time and shown in the short general
    /// date-time format.
    /// </summary>
    public string LastCheckText => _main.Settings.LastUpdateCheck is { } last
        ? $"Last checked {last.ToLocalTime():g}"
        : "Not checked yet";

    /// <summary>What reads the backup files.</summary>
    public string EngineText => _main.Engine.IsFake ? _main.Engine.Description : "Reads backup files with the RalteVia Restore engine.";

    /// <summary>True once the switch differs from the channel this run is using.</summary>
    public bool BetaChangePending => UseBetaChannel != _main.BetaChannelAtStart;

    public string RestartHint => "Changes to the update channel or feed take effect after restarting RalteVia Restore.";

    public string BetaRestartText => "Takes effect after restarting RalteVia Restore.";

    private void OnUpdateChanged(object? sender, PropertyChangedEventArgs e)
        => OnPropertyChanged(nameof(LastCheckText));

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        await Update.CheckAsync(userInitiated: true);
        // Raised here as well as through OnUpdateChanged, so the text refreshes after a manual
        // check.
        OnPropertyChanged(nameof(LastCheckText));
    }

    // ---------- recent files and saved connections ----------

    public string RecentFilesText
        => _main.Settings.RecentBackups.Count switch
        {
            0 => "No recent backup files.",
            1 => "1 backup file in the recent list on the start page.",
            var n => $"{n} backup files in the recent list on the start page.",
        };

    public bool HasRecentFiles => _main.Settings.RecentBackups.Count > 0;

    [RelayCommand]
    private void ClearRecentFiles()
    {
        // Both texts derive from the recent list count, so both must be re-raised after clearing.
        _main.ClearRecent();
        OnPropertyChanged(nameof(RecentFilesText));
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    public string SavedConnectionsText
        => _main.Settings.SavedConnections.Count switch
        {
            0 => "No saved connections.",
            1 => $"1 saved connection{PasswordCountSuffix()}",
            var n => $"{n} saved connections{PasswordCountSuffix()}",
        };

    private string PasswordCountSuffix()
    {
        // With 3 saved connections, 1 holding a password, the full text reads "3 saved
        // connections, 1 with a stored password."
        int withPassword = _main.Settings.SavedConnections.Count(c => c.HasPassword);
        return withPassword > 0 ? $", {withPassword} with a stored password." : ", no passwords stored.";
    }

    [RelayCommand]
    private async Task ClearSavedConnectionsAsync()
    {
        // Cancelling the dialog returns before anything is removed.
        if (!await _main.Dialogs.ConfirmAsync("Clear saved connections",
                "This removes every remembered server name, login and saved password from this computer.",
                "Clear", "Cancel"))
            return;

        _main.ClearSavedConnections();
        OnPropertyChanged(nameof(SavedConnectionsText));
    }

    // ---------- backup index cache ----------

    public string IndexCacheText
    {
        get
        {
            // The cache is measured on every read, so re-raising IndexCacheText after a clear
            // re-measures it.
            var (files, bytes) = IndexCache.Usage();
            // 1,572,864 bytes shows as "1.5 MB"; 1,500 bytes is 1.46 KB, rounded up to "2 KB", so
            // a small non-empty cache never shows "0 KB".
            string size = bytes >= 1024 * 1024
                ? $"{bytes / 1048576.0:0.#} MB"
                : $"{Math.Ceiling(bytes / 1024.0):0} KB";

            return files switch
            {
                0 => "No saved indexes.",
                1 => $"The index of 1 backup file is saved ({size}), so it opens at once next time.",
                _ => $"The indexes of {files} backup files are saved ({size}), so they open at once next time.",
            };
        }
    }

    [RelayCommand]
    private void ClearIndexCache()
    {
        IndexCache.Clear();
        OnPropertyChanged(nameof(IndexCacheText));
    }

    [RelayCommand]
    private void OpenSettingsFolder()
    {
        try
        {
            // Creating the folder first lets the shell open it even before any settings were
            // written; any failure is swallowed.
            Directory.CreateDirectory(SettingsFolder);
            Process.Start(new ProcessStartInfo(SettingsFolder) { UseShellExecute = true });
        }
        catch
        {
            // Nothing to open.
        }
    }

    // ---------- certificates ----------

    public bool HasCertificates => Certificates.Count > 0;

    /// <summary>
    /// Sorted by subject; HasCertificates is raised by hand because changes to the collection do
    /// not notify that property.
    /// </summary>
    private void RefreshCertificates()
    {
        Certificates.Clear();
        foreach (var certificate in _main.Settings.Certificates.OrderBy(c => c.Subject))
            Certificates.Add(certificate);

        OnPropertyChanged(nameof(HasCertificates));
    }

    [RelayCommand]
    private async Task AddCertificateAsync()
    {
        // The list is rebuilt only when the add reports success.
        if (await _main.AddCertificateAsync(null)) RefreshCertificates();
    }

    [RelayCommand]
    private async Task RemoveCertificateAsync(SavedCertificate certificate)
    {
        // The subject and thumbprint in the message identify the exact entry; declining leaves it
        // in place.
        if (!await _main.Dialogs.ConfirmAsync("Remove certificate",
                $"{certificate.Subject} ({certificate.Thumbprint}) is removed from {AppInfo.ProductName}, with its stored password. " +
                "The certificate files themselves are not deleted.",
                "Remove", "Cancel"))
            return;

        _main.RemoveCertificate(certificate);
        RefreshCertificates();
    }

    // ---------- about ----------

    public string Copyright =>
        typeof(SettingsViewModel).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    [RelayCommand]
    private void ShowEula() => LegalTextWindow.Show(
        $"{AppInfo.ProductName} license agreement", LegalTexts.Eula, _main.Owner, false);

    [RelayCommand]
    private void ShowNotices() => LegalTextWindow.Show(
        "Third-party notices", LegalTexts.ThirdPartyNotices, _main.Owner, true);

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // Opening uses the shell's default handler for the address; a failure is swallowed.
            Process.Start(new ProcessStartInfo(AppInfo.Website) { UseShellExecute = true });
        }
        catch
        {
            // No default web browser.
        }
    }

    // ---------- settings file ----------

    partial void OnThemeChanged(ThemeOption value)
    {
        _main.Settings.Theme = value.Value;
        // The theme is applied to the running app immediately, not only stored for the next start.
        ThemeService.Apply(value.Value);
        _main.SaveSettings();
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        _main.Settings.CheckForUpdates = value;
        _main.SaveSettings();
    }

    partial void OnUpdateIntervalHoursChanged(int value)
    {
        // Only the stored copy is clamped to 1 to 168 hours: entering 0 stores 1 and 500 stores
        // 168, while the property keeps the typed value.
        _main.Settings.UpdateIntervalHours = Math.Clamp(value, 1, 168);
        _main.SaveSettings();
    }

    partial void OnUseBetaChannelChanged(bool value)
    {
        _main.Settings.UseBetaChannel = value;
        _main.SaveSettings();
        // BetaChangePending compares against the channel captured at start, so switching back
        // clears it.
        OnPropertyChanged(nameof(BetaChangePending));
    }

    partial void OnUpdateFeedUrlChanged(string value)
    {
        string? trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // Blank or whitespace input clears any problem and stores null; a value IsFeedUrl rejects
        // sets the message and leaves the stored feed as it was.
        FeedUrlProblem = trimmed is null || VelopackUpdateService.IsFeedUrl(value)
            ? null
            : "Not saved: a feed address starts with https://";

        if (FeedUrlProblem is not null) return;
        _main.Settings.UpdateFeedUrl = trimmed;
        _main.SaveSettings();
    }

    partial void OnRememberConnectionsChanged(bool value)
    {
        _main.Settings.RememberConnections = value;
        _main.SaveSettings();
    }
}
