using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Models;
using SqlRestore.App.Services;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// Start area: Open Backup entry point and the recent-backups list.
/// </summary>
public partial class StartViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public StartViewModel(MainViewModel main)
    {
        _main = main;

        // Drive the update banner off the update panel's change notifications.
        main.Update.PropertyChanged += (_, _) =>
        {
            // The computed update properties depend on the update panel's state, so every change
            // there re-raises all four, whatever property changed.
            OnPropertyChanged(nameof(ShowCheckButton));
            OnPropertyChanged(nameof(UpdateButtonText));
            OnPropertyChanged(nameof(LastCheckedText));
            OnPropertyChanged(nameof(UpdateStatusText));
        };

        // Filled once here so the list shows on first display; later changes need an explicit
        // call.
        RefreshRecent();
    }

    public ObservableCollection<RecentBackup> RecentBackups { get; } = new();

    /// <summary>
    /// Only accurate after RefreshRecent, which raises its change notification.
    /// </summary>
    public bool HasRecent => RecentBackups.Count > 0;

    /// <summary>e.g. "Version 0.1.2", shown in the page header.</summary>
    public string Version => $"Version {AppVersion.Current}";

    /// <summary>Just the number, e.g. "0.1.2", for the header's largest element.</summary>
    public string VersionNumber => AppVersion.Current;

    /// <summary>A note shown when the app is running off the fake read side.</summary>
    public string? EngineNote => _main.Engine.IsFake ? _main.Engine.Description : null;

    /// <summary>The inline update status panel, right of the version info.</summary>
    public UpdateBannerViewModel Update => _main.Update;

    /// <summary>The inline license status panel, under the update panel.</summary>
    public LicenseViewModel License => _main.License;

    /// <summary>Idle state shows a manual "Check for Updates…" card instead.</summary>
    public bool ShowCheckButton => !Update.CanUpdate && !Update.CanRestart;

    /// <summary>Dynamic so it names the actual available version, e.g. "Update to 0.3.2".</summary>
    public string UpdateButtonText => $"Update to {Update.AvailableVersion}";

    /// <summary>Status shown next to the idle Check for Updates button.</summary>
    public string UpdateStatusText => Update.State == UpdateState.Hidden && Update.IsSupported
        ? "Click to check whether a newer version is available."
        : Update.StatusText;

    /// <summary>When the background check last ran, or a prompt if it hasn't.</summary>
    public string LastCheckedText => _main.Settings.LastUpdateCheck is { } time
        ? $"Last checked {time.ToLocalTime():g}"
        : "Not checked yet";

    public void RefreshRecent()
    {
        RecentBackups.Clear();
        // Newest first. The collection is rebuilt rather than diffed, so a bound selection is lost
        // on each refresh.
        foreach (var recent in _main.Settings.RecentBackups.OrderByDescending(r => r.LastOpened))
            RecentBackups.Add(recent);
        // HasRecent is computed from the count and has no notification of its own, so it is raised
        // after the rebuild.
        OnPropertyChanged(nameof(HasRecent));
    }

    [RelayCommand]
    private Task OpenBackup() => _main.OpenBackupAsync(null);

    [RelayCommand]
    private Task OpenRecent(RecentBackup recent) => _main.OpenBackupAsync(recent.Path);

    [RelayCommand]
    private void RemoveRecent(RecentBackup recent) => _main.RemoveRecent(recent.Path);

    /// <summary>
    /// Delegates to the main view model's command so settings open the same way from every screen.
    /// </summary>
    [RelayCommand]
    private void OpenSettings() => _main.OpenSettingsCommand.Execute(null);
}
