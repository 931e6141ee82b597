/*
 * Presents the license state held by a LicenseManager to WPF bindings, and holds licensed actions
 * behind dialogs. Nearly every property is computed from the manager on each read, so nothing is
 * cached here. Refresh raises PropertyChanged for the whole list whenever the manager's Changed
 * event fires or a command finishes. Actions call RequireAsync for licensed-only features and
 * ConfirmPreviewAsync before a row-limited export or copy. Both share one flag, so only one of
 * their license dialogs is open at a time.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Services;
using SqlRestore.Core.Licensing;
using Wpf.Ui.Controls;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// Drives the license UI: the banner at the top of the window, the Settings → License page
/// and the prompt shown when an export is blocked.
/// </summary>
public partial class LicenseViewModel : ObservableObject
{
    public const string PaidFeatures = "exporting and copying all rows, copying data out of the preview and the command line";
    /// <summary>
    /// FreeFeatures is interpolated after "You can" and "you can still", so it must stay a
    /// lower-case phrase that reads on from those words.
    /// </summary>
    public const string FreeFeatures = "open backups and look at their tables, columns and rows";

    private readonly LicenseManager _manager;
    /// <summary>
    /// Called by EnterKeyCommand to show the page where a key is typed; this view model does not
    /// navigate itself.
    /// </summary>
    private readonly Action _openSettings;
    private readonly IAppDialogs _dialogs;
    private string _keyInput;

    public LicenseViewModel(LicenseManager manager, Action openSettings, IAppDialogs dialogs)
    {
        _manager = manager;
        _openSettings = openSettings;
        _dialogs = dialogs;
        // Seeds the settings box with the saved key, or an empty string when none is saved.
        _keyInput = manager.State.LicenseKey ?? "";
        // Changed may be raised off the UI thread, so Refresh is marshalled there before
        // PropertyChanged reaches the bindings.
        manager.Changed += (_, _) => OnUiThread(Refresh);
    }

    private static void OnUiThread(Action action)
    {
        // With no WPF application (Current is null), or when already on the UI thread, the action
        // runs at once. Otherwise InvokeAsync queues it to run after the caller returns.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.InvokeAsync(action);
    }

    /// <summary>A valid key is close to its end: the renew banner is shown.</summary>
    public bool RenewalDue => _manager.RenewalDue;

    public LicenseManager Manager => _manager;
    public LicenseStatus Status => _manager.Status;
    public string StatusText => _manager.StatusText;
    public bool IsAllowed => _manager.IsAllowed;
    public bool IsLicensed => _manager.IsLicensed;
    public bool IsNotLicensed => Status == LicenseStatus.NotLicensed;
    public bool HasKey => _manager.State.HasKey;
    public int? DaysLeft => _manager.DaysLeft;
    public string LicensedTo => _manager.State.LicensedTo ?? "";
    public string MachineName => _manager.State.MachineName;

    /// <summary>The expiry date for a valid, expired or unverified key; "-" otherwise.</summary>
    public string ExpiresText => Status is LicenseStatus.Licensed or LicenseStatus.Expired or LicenseStatus.Unverified
        && _manager.State.ExpiresUtc is { } expiryUtc && expiryUtc != DateTime.MinValue && expiryUtc.Year < 2100
            ? expiryUtc.ToLocalTime().ToString("d")
            : "-";

    /// <summary>
    /// 1 gives "1 day" and 5 gives "5 days".
    /// </summary>
    public static string Days(int? days) => days == 1 ? "1 day" : $"{days} days";

    /// <summary>
    /// Pairs with ExpiresText, which shows a local short date only for Licensed, Expired or
    /// Unverified keys. DateTime.MinValue, or a year of 2100 or later, gives "-".
    /// </summary>
    public string ExpiresLabel => Status == LicenseStatus.Expired ? "Expired on" : "Valid until";

    public string LastVerifiedText => _manager.State.LastValidatedUtc is { } lastVerifiedUtc
        ? lastVerifiedUtc.ToLocalTime().ToString("g")
        : "never";

    public string ServiceMessage => _manager.State.Message ?? "";
    public string PurchaseUrl => "https://raltevia.example/sqlrestore";

    /// <summary>One line for the status badge.</summary>
    public string ShortStatus => Status switch
    {
        LicenseStatus.NotLicensed => NotLicensedTitle,
        LicenseStatus.Licensed => string.IsNullOrWhiteSpace(LicensedTo) ? "Licensed" : $"Licensed to {LicensedTo}",
        LicenseStatus.Unverified => "License verification pending",
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Deactivated => "License deactivated",
        LicenseStatus.Unreadable => "License file damaged",
        _ => "No valid license",
    };

    /// <summary>
    /// Checked in order: a due renewal is a Warning even for a Licensed key, and Unverified is a
    /// Warning. NotLicensed is Informational, Licensed is Success, and any other status is an
    /// Error.
    /// </summary>
    public InfoBarSeverity Severity => RenewalDue
        ? InfoBarSeverity.Warning
        : Status == LicenseStatus.Unverified
            ? InfoBarSeverity.Warning
            : Status == LicenseStatus.NotLicensed
                ? InfoBarSeverity.Informational
                : Status == LicenseStatus.Licensed
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Error;

    /// <summary>Banner at the top of the window: not licensed, or renewal due.</summary>
    public bool ShowBanner => !IsBannerDismissed && (RenewalDue || Status != LicenseStatus.Licensed);

    /// <summary>
    /// RenewalDue wins over Status, so a valid key near its end gets a countdown. DaysLeft 0 gives
    /// "Your license ends today", and 3 gives "Your license ends in 3 days".
    /// </summary>
    public string BannerTitle => RenewalDue
        // Before it lapses: reassuring, with a renewal link.
        ? (DaysLeft == 0 ? "Your license ends today" : $"Your license ends in {Days(DaysLeft)}")
        : Status switch
        {
            LicenseStatus.NotLicensed => NotLicensedTitle,
            // After it lapses: honest that it is no longer valid.
            LicenseStatus.Expired => "Your license has expired",
            LicenseStatus.Deactivated => "Your license has been deactivated",
            LicenseStatus.Unverified => "License not verified yet",
            LicenseStatus.Unreadable => "The license file could not be read",
            _ => "License key invalid",
        };

    /// <summary>
    /// NotLicensed is tested before RenewalDue. IsAllowed then separates a state where exports
    /// still work from one where they are limited to PreviewRows.
    /// </summary>
    public string BannerMessage => Status == LicenseStatus.NotLicensed
        ? $"You can {FreeFeatures} for free, and export or copy {PreviewRows} to try it. A license key exports and copies all rows and lets you copy data out of the preview."
        : RenewalDue
            ? $"Renew it online to keep exporting and copying tables. Without a renewal the application is view only from {ExpiresText}: you can still {FreeFeatures}, and export or copy {PreviewRows}."
            : IsAllowed
                ? "Everything keeps working for now. Enter a valid license key to keep exporting and copying tables."
                : $"You can still {FreeFeatures}. Without a valid license key, export and copy write only {PreviewRows} and data cannot be copied out of the preview.";

    /// <summary>Small note shown while export and copy are limited to the preview.</summary>
    public string? ViewOnlyNote => IsAllowed
        ? null
        : $"Free preview: you can {FreeFeatures}; export and copy write {PreviewRows}, marked as an unlicensed preview. All rows, copying data out of the preview and the command line need a license key.";

    /// <summary>
    /// A licensed feature was requested: without a license, ask them to buy or enter a key.
    /// Returns whether the action may proceed.
    /// </summary>
    public async Task<bool> RequireAsync(string feature)
    {
        // Licensed-only features have no preview fallback, and this is the only path that returns
        // true.
        if (IsAllowed) return true;
        // A second request while any license prompt is open is refused without a dialog, instead
        // of stacking two.
        if (_promptOpen) return false;
        _promptOpen = true;
        try
        {
            // For a key that exists but fails, the manager's status text is appended so the user
            // sees why.
            var reason = Status == LicenseStatus.NotLicensed ? "" : $" {StatusText}";
            switch (await _dialogs.LicensePromptAsync(
                        "License required",
                        $"{feature} requires a valid license key.{reason}\n\n" +
                        "Opening backups and looking at their tables, columns and rows is free and keeps working without a license.",
                        "Close"))
            {
                // Buy and EnterKey only start the next step and the action is still refused, so
                // the caller must retry once a key is applied. Close does nothing.
                case LicensePromptChoice.Buy:
                    BuyCommand.Execute(null);
                    break;
                case LicensePromptChoice.EnterKey:
                    EnterKeyCommand.Execute(null);
                    break;
            }
        }
        finally
        {
            // Cleared in finally so a dialog that throws does not block every later prompt.
            _promptOpen = false;
        }
        return false;
    }

    /// <summary>What an unlicensed export or copy writes.</summary>
    public static readonly string PreviewRows = $"the first {1000:N0} rows of each table";

    /// <summary>Explains what an unlicensed export or copy will contain.</summary>
    public static string PreviewNoticeText(int limit)
        => $"Without a license key, export and copy write only the first {limit:N0} rows of each " +
           "table, with their exact values.\n\n" +
           $"The CSV files are named \"<table>{LicenseRules.PreviewFileMark}.csv\"; copied tables get the suffix " +
           $"{"_preview"} (dbo.Orders{"_preview"}), so they are never taken for the real tables.\n\n" +
           "A license key exports and copies all rows.";

    private bool _promptOpen;
    /// <summary>
    /// Set only when the preview notice is accepted, and never reset, so it shows once for each
    /// instance of this view model.
    /// </summary>
    private bool _previewNoticeShown;

    /// <summary>
    /// Tells an unlicensed user what a cached export or a copy will contain, before they choose.
    /// Free features keep working: this never blocks, it only warns once. Returns whether the
    /// action may proceed.
    /// </summary>
    public async Task<bool> ConfirmPreviewAsync(int? rowLimit)
    {
        // A null rowLimit means no limit applies. The shown-once check comes before the prompt
        // check, so after acceptance this returns true even while another prompt is open.
        if (rowLimit is not { } limit || _previewNoticeShown) return true;
        if (_promptOpen) return false;
        _promptOpen = true;
        try
        {
            switch (await _dialogs.LicensePromptAsync(
                        $"Unlicensed preview: first {limit:N0} rows per table",
                        PreviewNoticeText(limit),
                        "Continue"))
            {
                // Choosing to buy or enter a key cancels the action and leaves the notice unshown,
                // so it appears again next time.
                case LicensePromptChoice.Buy:
                    BuyCommand.Execute(null);
                    return false;
                case LicensePromptChoice.EnterKey:
                    EnterKeyCommand.Execute(null);
                    return false;
                // Continue, or any other closing choice, accepts the preview and lets the limited
                // action proceed.
                default:
                    _previewNoticeShown = true;
                    return true;
            }
        }
        finally
        {
            _promptOpen = false;
        }
    }

    /// <summary>First start for this account: welcome the customer before there is anything to nag about.</summary>
    public async Task WelcomeAsync()
    {
        if (!_manager.ShouldWelcome) return;
        // Marked before the dialog is awaited, so the welcome is not repeated even if the dialog
        // fails or the app closes while it is open.
        _manager.MarkWelcomeShown();
        await ShowWelcomeAsync();
    }

    /// <summary>
    /// What you can do for free, what needs a license, and where to enter the key. Shown on
    /// first start and on demand, so "open it and look at it" really is still there to discover.
    /// </summary>
    public async Task ShowWelcomeAsync()
    {
        // Unlike WelcomeAsync, this neither checks nor marks the first-start flag, nor does it use
        // _promptOpen, so it can be shown again on demand.
        switch (await _dialogs.LicensePromptAsync(WelcomeTitle, WelcomeText, "Continue"))
        {
            case LicensePromptChoice.Buy:
                BuyCommand.Execute(null);
                break;
            case LicensePromptChoice.EnterKey:
                EnterKeyCommand.Execute(null);
                break;
        }
    }

    public const string WelcomeTitle = "Welcome to RalteVia Restore";

    /// <summary>What is free and what needs a license key.</summary>
    public static readonly string WelcomeText =
        "You can open and look at any backup for free: its backup sets, database files, tables, " +
        "columns and the data preview.\n\n" +
        "Exporting and copying data needs a license key. Without one, Export to CSV and Copy to " +
        $"SQL Server write only the first {1000:N0} rows of each table, " +
        "clearly marked, so you can try them. Copying data out of the preview and the " +
        "sqlrestore command line need a license key.\n\n" +
        "If you already have a license key, enter it under Settings › License.";

    public const string NotLicensedTitle = "Not licensed - free preview";

    public string KeyInput
    {
        get => _keyInput;
        // Re-evaluates CanVerify, so Verify enables once non-blank text is typed.
        set { if (SetProperty(ref _keyInput, value)) VerifyCommand.NotifyCanExecuteChanged(); }
    }

    public bool IsBusy
    {
        get;
        // Both commands depend on IsBusy, so they stay disabled while a validation or key check
        // runs, and calls to the service cannot overlap.
        set { if (SetProperty(ref field, value)) { VerifyCommand.NotifyCanExecuteChanged(); RemoveKeyCommand.NotifyCanExecuteChanged(); } }
    }

    public string? LastResult
    {
        get;
        set => SetProperty(ref field, value);
    }

    public InfoBarSeverity LastResultSeverity
    {
        get;
        set => SetProperty(ref field, value);
    }

    public bool IsBannerDismissed { get; set => SetProperty(ref field, value); }

    /// <summary>Asks the licensing service about the saved key (runs at startup and on demand).</summary>
    public async Task RefreshAsync()
    {
        // With no saved key, the service is not contacted and the bindings are only refreshed.
        if (!_manager.State.HasKey) { Refresh(); return; }
        IsBusy = true;
        try
        {
            await _manager.ValidateAsync();
        }
        finally
        {
            IsBusy = false;
            // Refresh runs in finally so the UI shows whatever state the manager reached, even
            // when ValidateAsync throws. The exception still reaches the caller.
            Refresh();
        }
    }

    public bool CanVerify => !IsBusy && !string.IsNullOrWhiteSpace(KeyInput);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        IsBusy = true;
        try
        {
            // Licensed maps to Success, Unverified to Warning, and every other returned status to
            // Error.
            var status = await _manager.ApplyKeyAsync(KeyInput);
            LastResult = _manager.StatusText;
            LastResultSeverity = status == LicenseStatus.Licensed
                ? InfoBarSeverity.Success
                : status == LicenseStatus.Unverified ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
            // A new result brings back a banner the user had hidden, so a failed or expiring key
            // is not missed.
            IsBannerDismissed = false;
        }
        catch (ArgumentException ex)
        {
            LastResult = ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures get a prefix. OperationCanceledException is excluded by the filter
            // and propagates.
            LastResult = "The key could not be verified: " + ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    private bool CanRemove() => !IsBusy && HasKey;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveKey()
    {
        _manager.RemoveKey();
        // Clearing through the property also updates Verify's enabled state.
        KeyInput = "";
        LastResult = "License key removed. " + _manager.StatusText;
        LastResultSeverity = InfoBarSeverity.Informational;
        // Refresh disables RemoveKeyCommand, because CanRemove reads HasKey, which is now false.
        Refresh();
    }

    [RelayCommand]
    private void EnterKey() => _openSettings();

    [RelayCommand]
    private void Buy()
    {
        try
        {
            // UseShellExecute lets a URL open in the default browser instead of being started as
            // an executable.
            Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
        }
        catch
        {
            // No browser to open; nothing else to do from here.
        }
    }

    [RelayCommand]
    private void DismissBanner()
    {
        IsBannerDismissed = true;
        // The IsBannerDismissed setter announces only its own name, so the computed ShowBanner
        // must be raised here.
        OnPropertyChanged(nameof(ShowBanner));
    }

    public void Refresh()
    {
        // These properties are computed from the manager and nothing else announces them, so each
        // must be named here. A new computed property left off this list will not update in the
        // UI.
        foreach (var name in new[]
        {
            nameof(Status), nameof(StatusText), nameof(IsAllowed), nameof(IsLicensed),
            nameof(IsNotLicensed), nameof(HasKey), nameof(DaysLeft), nameof(LicensedTo),
            nameof(MachineName), nameof(ExpiresText), nameof(ExpiresLabel), nameof(LastVerifiedText), nameof(ServiceMessage),
            nameof(ShortStatus), nameof(Severity), nameof(ShowBanner), nameof(BannerTitle),
            nameof(BannerMessage), nameof(ViewOnlyNote), nameof(RenewalDue),
        })
        {
            OnPropertyChanged(name);
        }
        // VerifyCommand needs no notice here, because CanVerify reads only IsBusy and KeyInput,
        // whose setters already notify it.
        RemoveKeyCommand.NotifyCanExecuteChanged();
    }
}
