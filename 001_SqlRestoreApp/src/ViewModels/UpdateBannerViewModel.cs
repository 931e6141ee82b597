/*
 * View model of the update banner, moving an UpdateState through checking, offering, downloading
 * and restart. CheckAsync stores the found update in _update, and UpdateNow, Restart and Skip all
 * act on that value, so a check must succeed before they do anything. Show sets the state and the
 * banner's text, severity and visibility together. Every change of State re-raises the derived
 * flags and StatusText and re-evaluates the enabled state of the commands. The shared AppSettings
 * holds the skipped version and the time of the last check, and both are saved through
 * SettingsStore.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using Wpf.Ui.Controls;

namespace SqlRestore.App.ViewModels;

public partial class UpdateBannerViewModel : ObservableObject
{
    public const string ReleaseNotesUrl = "https://www.raltevia.example/releases/sqlrestore";

    private readonly IUpdateService _service;
    private readonly AppSettings _settings;
    /// <summary>
    /// The update from the latest successful check, or null when none is offered.
    /// </summary>
    private UpdateCheckResult? _update;
    /// <summary>
    /// A new source is created for each download; Later cancels it, and the download's catch block
    /// reads it to tell Later apart from other cancellations.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public UpdateBannerViewModel(IUpdateService service, AppSettings settings)
    {
        _service = service;
        _settings = settings;
    }

    public bool IsSupported => _service.IsSupported;
    public string? UnsupportedReason => _service.UnsupportedReason;
    public string CurrentVersion => _service.CurrentVersion;

    /// <summary>
    /// Because of these attributes, buttons bound to the three commands enable and disable as the
    /// state moves on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdate), nameof(CanRestart), nameof(IsBusy), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand), nameof(RestartCommand), nameof(CheckNowCommand))]
    private UpdateState _state;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private string _title = "";

    /// <summary>
    /// In the Error state StatusText returns Message, so it also has to be notified when Message
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string _message = "";

    [ObservableProperty]
    private InfoBarSeverity _severity;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string? _releaseNotes;

    [ObservableProperty]
    private string? _availableVersion;

    [ObservableProperty]
    private DateTime? _lastChecked;

    public bool CanUpdate => State == UpdateState.Available;
    public bool CanRestart => State == UpdateState.ReadyToRestart;
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;
    /// <summary>
    /// This is not generated from an attribute, so CheckAsync raises its change notification by
    /// hand after setting ReleaseNotes.
    /// </summary>
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);

    /// <summary>
    /// The default branch covers Hidden and any other state, falling back to the unsupported reason
    /// when updates cannot run here.
    /// </summary>
    public string StatusText => State switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Available => $"Version {AvailableVersion} is available.",
        UpdateState.Downloading => $"Downloading version {AvailableVersion}… {Progress}%",
        UpdateState.ReadyToRestart => $"Version {AvailableVersion} is ready. Restart to finish the update.",
        UpdateState.UpToDate => "RalteVia Restore is up to date.",
        UpdateState.Error => Message,
        _ => IsSupported ? "No update check has run yet." : (UnsupportedReason ?? ""),
    };

    /// <summary>Check for updates. Automatic checks on startup only surface the banner when an update
    /// exists; a failed resolve or probe is shown only for an explicit check.</summary>
    public async Task CheckAsync(bool userInitiated)
    {
        // A running check or download is never overlapped by a second check.
        if (IsBusy) return;
        // Do not interrupt a download that is ready to be applied.
        if (!userInitiated && State == UpdateState.ReadyToRestart) return;

        if (!IsSupported)
        {
            if (userInitiated)
            {
                Show(UpdateState.Error, InfoBarSeverity.Warning, "Updates not available",
                    UnsupportedReason ?? "Updates are not available for this build.");
                // The banner stays open with the warning, but State drops back to Hidden so that
                // no Error state is kept for a build that cannot update.
                State = UpdateState.Hidden;
                OnPropertyChanged(nameof(StatusText));
            }
            return;
        }

        // These are snapshots, so that a failed automatic check can put the banner back exactly as
        // it was.
        var stateBefore = State;
        var updateBefore = _update;
        State = UpdateState.Checking;

        try
        {
            // An explicit check passes null, so a skipped version is offered again; an automatic
            // check passes the skipped version.
            var result = await _service.CheckAsync(userInitiated ? null : _settings.SkippedVersion, CancellationToken.None);
            // The settings keep UTC, while the displayed time is local.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            LastChecked = DateTime.Now;
            SettingsStore.Save(_settings);

            // For an automatic check, a result equal to the skipped version (compared ignoring
            // case) counts as up to date. The banner opens for an up-to-date result only when the
            // user asked for the check.
            if (result is null || (!userInitiated && string.Equals(result.Version, _settings.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
            {
                _update = null;
                State = UpdateState.UpToDate;
                if (userInitiated)
                    Show(UpdateState.UpToDate, InfoBarSeverity.Success, "You're up to date", $"RalteVia Restore {CurrentVersion} is the latest version.");
                return;
            }

            _update = result;
            AvailableVersion = result.Version;
            ReleaseNotes = result.ReleaseNotes;
            OnPropertyChanged(nameof(HasReleaseNotes));
            // For example, 15,938,355 bytes gives " (15.2 MB)"; a size of zero or less adds
            // nothing.
            var size = result.SizeBytes > 0 ? $" ({result.SizeBytes / 1024d / 1024d:0.#} MB)" : "";
            Show(UpdateState.Available, InfoBarSeverity.Informational,
                $"RalteVia Restore {result.Version} is available{size}",
                "Update now to get the latest features and fixes. The application restarts automatically when the update is installed.");
        }
        catch (Exception ex)
        {
            // Only an explicit check reports its failure; an automatic one fails silently and
            // restores the earlier update and state.
            if (userInitiated)
            {
                _update = null;
                Show(UpdateState.Error, InfoBarSeverity.Error, "Update check failed", ex.Message);
            }
            else
            {
                _update = updateBefore;
                State = stateBefore;
            }
        }
    }

    private void Show(UpdateState state, InfoBarSeverity severity, string title, string message)
    {
        State = state;
        Severity = severity;
        Title = title;
        Message = message;
        IsOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateNowAsync()
    {
        if (_update is null) return;
        _downloadCts = new CancellationTokenSource();
        try
        {
            Progress = 0;
            Show(UpdateState.Downloading, InfoBarSeverity.Informational,
                $"Downloading RalteVia Restore {_update.Version}…", "You can keep working while the update downloads.");

            // Progress<int> runs its callback on the context it was created on, here the UI
            // thread, so the properties can be set directly.
            var progress = new Progress<int>(p =>
            {
                Progress = p;
                Message = $"Downloading… {p}%";
                OnPropertyChanged(nameof(StatusText));
            });
            await _service.DownloadAsync(_update, progress, _downloadCts.Token);

            Show(UpdateState.ReadyToRestart, InfoBarSeverity.Success,
                $"RalteVia Restore {_update.Version} is ready to install",
                "Restart now to finish the update. Unsaved work is lost when the application restarts.");
        }
        catch (OperationCanceledException)
        {
            // A download stopped by Later stays closed as Later left it; any other cancelled
            // download offers the same update again.
            if (!_downloadCts.IsCancellationRequested)
                Show(UpdateState.Available, InfoBarSeverity.Informational,
                    $"RalteVia Restore {_update.Version} is available", "The download was cancelled.");
        }
        catch (Exception ex)
        {
            // The error text stays visible, but State returns to Available so CanUpdate is true
            // again and Update now can retry; StatusText then reads "Version … is available.".
            Show(UpdateState.Error, InfoBarSeverity.Error, "Update failed", ex.Message);
            State = UpdateState.Available;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private void Restart()
    {
        if (_update is null) return;
        // This is reachable only in ReadyToRestart, that is, after a download has completed.
        _service.ApplyAndRestart(_update);
    }

    [RelayCommand]
    private void Later()
    {
        // Cancelling makes the download's catch see IsCancellationRequested, so the banner stays
        // closed.
        _downloadCts?.Cancel();
        IsOpen = false;
        // ReadyToRestart and the other states are kept, so a finished download survives Later, and
        // automatic checks then return early.
        if (State is UpdateState.Available or UpdateState.Downloading)
            State = UpdateState.Hidden;
    }

    [RelayCommand]
    private void Skip()
    {
        if (_update is not null)
        {
            // Later automatic checks pass this version and treat it as up to date; explicit checks
            // ignore it.
            _settings.SkippedVersion = _update.Version;
            SettingsStore.Save(_settings);
        }
        IsOpen = false;
        State = UpdateState.Hidden;
    }

    [RelayCommand]
    private async Task ShowNotesAsync()
    {
        var dialog = new MessageBox { Title = $"What's new in {AvailableVersion}" };
        dialog.Content = new System.Windows.Controls.ScrollViewer
        {
            MinWidth = 560, MaxWidth = 680, MaxHeight = 460,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = ReleaseNotesRenderer.Render(ReleaseNotes ?? "No release notes for this version.")
        };
        // Update is offered only while CanUpdate holds, and CanUpdate is checked again after the
        // dialog closes because the state may have changed while it was open.
        dialog.PrimaryButtonText = CanUpdate ? $"Update to {AvailableVersion}" : "";
        dialog.SecondaryButtonText = "All release notes";
        dialog.CloseButtonText = "Close";
        var result = await DialogService.Named(dialog).ShowDialogAsync();
        if (result == MessageBoxResult.Primary)
        {
            if (CanUpdate) await UpdateNowCommand.ExecuteAsync(null);
        }
        else if (result == MessageBoxResult.Secondary)
        {
            // Shell execution opens the page with the system's default handler; any failure is
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ReleaseNotesUrl) { UseShellExecute = true }); } catch { }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => CheckAsync(userInitiated: true);
    /// <summary>
    /// While a check or download runs, Check now is disabled; State's notifications re-evaluate
    /// this.
    /// </summary>
    private bool CanCheckNow() => !IsBusy;

}
