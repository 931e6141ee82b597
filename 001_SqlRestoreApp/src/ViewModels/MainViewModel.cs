using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// The window: which page is shown (start, an open backup, settings), and what the pages share:
/// settings, the engine, dialogs, updates, the licence, certificates and saved connections.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly StartViewModel _start;
    // The backup opened last; it stays behind the start and settings pages, so closing still waits for its work.
    private BackupViewModel? _backup;
    // The page Settings was opened from; the licence banner opening Settings again keeps it.
    private object? _beforeSettings;
    private List<CertificateKey> _certificates = [];
    private bool _closeConfirmed;

    public MainViewModel(AppSettings settings, IUpdateService update, Engine engine, IAppDialogs dialogs, LicenseManager licenses)
    {
        Settings = settings;
        Engine = engine;
        Dialogs = dialogs;
        BetaChannelAtStart = settings.UseBetaChannel;
        // The scheduler checks through the banner, and the pages read both, so they come first.
        Update = new UpdateBannerViewModel(update, settings);
        Scheduler = new UpdateScheduler(settings, userInitiated => Update.CheckAsync(userInitiated));
        License = new LicenseViewModel(licenses, () => OpenSettingsCommand.Execute(null), dialogs);
        _start = new StartViewModel(this);
        _currentPage = _start;
    }

    public AppSettings Settings { get; }
    public IAppDialogs Dialogs { get; }
    public UpdateBannerViewModel Update { get; }
    public UpdateScheduler Scheduler { get; }
    public LicenseViewModel License { get; }

    /// <summary>The update channel this run started on; a switch in Settings applies after a restart.</summary>
    public bool BetaChannelAtStart { get; }

    /// <summary>The window dialogs are centred over.</summary>
    public Window? Owner { get; set; }

    /// <summary>Builds the engine again with other certificates.</summary>
    public Func<IReadOnlyList<CertificateKey>, IReadOnlyList<string>, Engine>? EngineFactory { get; init; }

    [ObservableProperty]
    private Engine _engine;

    [ObservableProperty]
    private object _currentPage;

    /// <summary>A backup file is being dragged over the window.</summary>
    [ObservableProperty]
    private bool _isDragOver;

    public static bool IsBackupFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".bak" or ".trn";

    // ---------- pages ----------

    public void GoHome()
    {
        _start.RefreshRecent();
        CurrentPage = _start;
    }

    [RelayCommand]
    private void OpenSettings()
    {
        if (CurrentPage is not SettingsViewModel)
            _beforeSettings = CurrentPage;
        CurrentPage = new SettingsViewModel(this);
    }

    /// <summary>Back to the backup page as it was when Settings was opened from it; otherwise home.</summary>
    [RelayCommand]
    private void LeaveSettings()
    {
        if (_beforeSettings is BackupViewModel page)
            CurrentPage = page;
        else
            GoHome();
    }

    /// <summary>Opens a backup into the backup page; a null path asks for the file first.</summary>
    public async Task OpenBackupAsync(string? path)
    {
        path ??= Dialogs.PickBackupFile();
        if (path is null)
            return;
        // The page it replaces can no longer be reached, so its work stops.
        _backup?.CancelWork();
        var page = _backup = new BackupViewModel(this, path);
        CurrentPage = page;
        if (await page.LoadAsync() is { } summary)
            RegisterRecent(summary);
    }

    // ---------- recent backups ----------

    public void RegisterRecent(BackupSummary summary)
    {
        var set = summary.Sets[0];
        Settings.RecentBackups.RemoveAll(r => string.Equals(r.Path, summary.Path, StringComparison.OrdinalIgnoreCase));
        Settings.RecentBackups.Add(new RecentBackup
        {
            Path = summary.Path,
            DatabaseName = set.DatabaseName,
            Subtitle = string.Join("  ·  ", new[] { Format.Date(set.BackupStart), set.ServerName }.Where(s => !string.IsNullOrWhiteSpace(s))),
            SizeBytes = summary.FileSizeBytes,
            LastOpened = DateTime.Now,
        });
        SaveSettings();
        _start.RefreshRecent();
    }

    public void RemoveRecent(string path)
    {
        Settings.RecentBackups.RemoveAll(r => r.Path == path);
        SaveSettings();
        _start.RefreshRecent();
    }

    public void ClearRecent()
    {
        Settings.RecentBackups.Clear();
        SaveSettings();
        _start.RefreshRecent();
    }

    // ---------- certificates ----------

    public bool HasCertificate(string thumbprint) =>
        _certificates.Any(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));

    /// <summary>The engine decrypts with these from now on; it is built again with them.</summary>
    public void UseCertificates(IReadOnlyList<CertificateKey> certificates)
    {
        _certificates = [.. certificates];
        if (EngineFactory is { } factory)
            Engine = factory(_certificates, Settings.Certificates.Select(c => c.Thumbprint).ToList());
    }

    /// <summary>Asks for a certificate (the one with <paramref name="thumbprint"/> when given) and keeps it.</summary>
    public async Task<bool> AddCertificateAsync(string? thumbprint)
    {
        if (await Dialogs.PickCertificateAsync(thumbprint) is not { } loaded)
            return false;
        Settings.Certificates.RemoveAll(c => c.Thumbprint.Equals(loaded.Saved.Thumbprint, StringComparison.OrdinalIgnoreCase));
        Settings.Certificates.Add(loaded.Saved);
        SaveSettings();
        UseCertificates([.. _certificates.Where(c => !c.Thumbprint.Equals(loaded.Key.Thumbprint, StringComparison.OrdinalIgnoreCase)), loaded.Key]);
        return true;
    }

    public void RemoveCertificate(SavedCertificate certificate)
    {
        Settings.Certificates.Remove(certificate);
        SaveSettings();
        UseCertificates([.. _certificates.Where(c => !c.Thumbprint.Equals(certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))]);
    }

    // ---------- connections ----------

    /// <summary>The target picked last, with its password when one was saved.</summary>
    public ConnectionInfo? LastTarget() => Settings.LastTarget?.ToInfo();

    public void RememberConnection(ConnectionInfo connection)
    {
        var saved = SavedConnection.From(connection);
        Settings.LastTarget = saved;
        string server = connection.Server.Trim();
        Settings.RecentServers.RemoveAll(s => string.Equals(s, server, StringComparison.OrdinalIgnoreCase));
        Settings.RecentServers.Insert(0, server);
        if (Settings.RememberConnections)
        {
            Settings.SavedConnections.RemoveAll(c => c.Matches(connection));
            Settings.SavedConnections.Insert(0, saved);
        }
        SaveSettings();
    }

    public void ForgetConnection(SavedConnection connection)
    {
        Settings.SavedConnections.Remove(connection);
        SaveSettings();
    }

    public void ClearSavedConnections()
    {
        Settings.SavedConnections.Clear();
        Settings.RecentServers.Clear();
        Settings.LastTarget = null;
        SaveSettings();
    }

    public void SaveSettings() => SettingsStore.Save(Settings);

    // ---------- closing ----------

    /// <summary>
    /// Whether the window may close now. While an export or copy writes, it may not: the user is
    /// asked, and <paramref name="closeLater"/> closes the window once the work has stopped.
    /// </summary>
    public bool AllowClose(Func<Task> closeLater)
    {
        if (_closeConfirmed || _backup is not { IsWriting: true })
        {
            _backup?.CancelWork();
            return true;
        }
        _ = CloseWhenStoppedAsync(closeLater);
        return false;
    }

    private async Task CloseWhenStoppedAsync(Func<Task> closeLater)
    {
        if (!await ConfirmCloseAsync())
            return;
        _closeConfirmed = true;
        await closeLater();
    }

    /// <summary>True when nothing is being written, or the user chose to stop it; it has stopped then.</summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (_backup is not { IsWriting: true } page)
            return true;
        bool copy = page.RunningOperation == "copy";
        if (!await Dialogs.ConfirmAsync(copy ? "A copy is running" : "An export is running",
                $"{(copy ? "Tables are being copied to SQL Server" : "Tables are being exported to CSV")}. Stop and close {AppInfo.ProductName}? " +
                "The tables that are finished stay; the table being written is left out.",
                "Stop and close", "Keep going"))
            return false;
        await page.StopOperationAsync();
        return true;
    }
}
