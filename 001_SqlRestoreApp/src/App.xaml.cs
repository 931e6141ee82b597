using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.App.ViewModels;
using SqlRestore.App.Views;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Backup;
using SqlRestore.Core.Licensing;

namespace SqlRestore.App;

public partial class App : Application
{
    const string SnapshotBackup = @"D:\Backups\SalesDb_FULL_20261014_020003.bak";
    internal const string LicensePreviewVariable = "SQLRESTORE_LICENSE_PREVIEW";
    const string PreviewLicensePrefix = "sqlrestore-preview-license-";

    public static AppSettings Settings { get; private set; } = new();
    public static MainViewModel Main { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Marked observed so an exception from a fire-and-forget task is swallowed rather than
        // escalated when the task is collected.
        TaskScheduler.UnobservedTaskException += (_, args) => args.SetObserved();

        Settings = SettingsStore.Load();
        ThemeService.Apply(Settings.Theme);

        IUpdateService update = Environment.GetEnvironmentVariable("SQLRESTORE_FAKE_UPDATE") == "1"
            ? new FakeUpdateService()
            : new VelopackUpdateService(Settings.UpdateFeedUrl, Settings.UseBetaChannel);

        var loadErrors = new List<string>();
        IReadOnlyList<CertificateKey> certificates = InspectorFactory.FakeRequested
            ? []
            : CertificateService.LoadAll(Settings.Certificates, loadErrors);
        foreach (string problem in loadErrors)
        {
            DebugLog.Write($"certificate not loaded: {problem}");
        }

        string? fakeSetting = Environment.GetEnvironmentVariable("SQLRESTORE_FAKE");
        string? snapshotFile = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_FILE");
        string? snapshotPath = snapshotFile is { Length: > 0 } ? Path.GetFullPath(snapshotFile) : null;
        IAppDialogs dialogs = snapshotPath is null ? new AppDialogs() : new SnapshotDialogs(new AppDialogs());
        // A preview store replaces the real licence file for this run, so a preview never reads or
        // writes license.json.
        var previewStore = LicenseStoreForPreview(InspectorFactory.IsFakeSetting(fakeSetting));
        var licenses = new LicenseManager(
            previewStore ?? LicenseStoreForRun(), new LicenseClient(Settings.LicenseServiceUrl), AppVersion.Current);
        // Neither a snapshot nor a preview counts as a start of the licence.
        if (snapshotPath is null && previewStore is null)
        {
            licenses.RegisterStart();
        }

        // Counted from the same moment as the licence.
        if (snapshotPath is null && previewStore is null && !InspectorFactory.FakeRequested
            && !SettingsStore.IsOverridden)
        {
            ReportStart(licenses.State.LicenseKey);
        }

        // Read on every call, so engines created later by EngineFactory see a licence that changes
        // while the app runs.
        bool isLicensed() => licenses.IsAllowed;
        var engine = InspectorFactory.Create(fakeSetting, certificates,
            Settings.Certificates.Select(c => c.Thumbprint).ToList(), isLicensed);
        DebugLog.Write("engine: " + engine.Description);

        Main = new MainViewModel(Settings, update, engine, dialogs, licenses)
        {
            EngineFactory = (keys, thumbprints) => InspectorFactory.Create(fakeSetting, keys, thumbprints, isLicensed)
        };
        Main.UseCertificates(certificates);
        var window = new MainWindow { DataContext = Main };
        // Before the window is shown, so dialogs are centred over it rather than the screen.
        Main.Owner = window;
        MainWindow = window;
        window.Show();

        // A snapshot skips the scheduler and the licence check, so neither a welcome dialog nor a
        // network result can change what is captured.
        if (snapshotPath is null)
        {
            Main.Scheduler.Start();
            _ = StartLicenseAsync(previewStore is null);
        }
        else
        {
            _ = SnapshotAsync(window, snapshotPath);
        }

        // Only the first argument that looks like a backup file is opened; a snapshot ignores it
        // and opens its own backup.
        string? argFile = e.Args.FirstOrDefault(MainViewModel.IsBackupFile);
        if (argFile is not null && snapshotPath is null)
        {
            _ = Main.OpenBackupAsync(argFile);
        }
    }

    /// <summary>Counted once. Sending it again on failure could record one user several times,
    /// while not sending at all would leave the number lower than it should be.</summary>
    static void ReportStart(string? licenseKey)
    {
        // Created here, on the first report, rather than when the settings file is first saved.
        // Otherwise an install that only had a translation saved, and then fell back to the
        // deployment default, would send the same computer as a new one.
        if (Settings.InstallId == Guid.Empty)
        {
            Settings.InstallId = Guid.NewGuid();
            SettingsStore.Save(Settings);
        }

        // Built on the calling thread, so the background task only sends a finished report and
        // never touches Settings.
        AppStartReport report = AppStartReport.ForThisComputer(
            AppVersion.Current, Settings.InstallId, licenseKey, DateTime.UtcNow);
        string? serviceUrl = Settings.LicenseServiceUrl;
        // Not awaited: start-up never waits on the service, and a failure is only logged.
        _ = Task.Run(async () =>
        {
            using var reporter = new AppStartReporter(serviceUrl);
            bool reported = await reporter.ReportAsync(report).ConfigureAwait(false);
            DebugLog.Write($"app start reported: {reported}");
        });
    }

    static LicenseStore LicenseStoreForRun()
    {
        return new LicenseStore(Path.Combine(SettingsStore.Folder, "license.json"));
    }

    internal static LicenseStore? LicenseStoreForPreview(bool demoData)
    {
        // Removed before anything else reads the state. Otherwise a capture that settles
        // nothing would leave an earlier one's value in place.
        DeletePreviewLicenses(exceptRunning: true);

        string? setting = Environment.GetEnvironmentVariable(LicensePreviewVariable);
        LicenseState? preview = PreviewLicense(setting, demoData, DateTime.UtcNow);
        if (preview is null)
        {
            return null;
        }

        // One file per process, so two previews running at once each keep their own state.
        var store = new LicenseStore(PreviewLicensePath(Environment.ProcessId));
        store.Save(preview);
        return store;
    }

    /// <remarks>A preview without demo data is never shown as licensed. Unknown values change
    /// nothing.</remarks>
    internal static LicenseState? PreviewLicense(string? setting, bool demoData, DateTime utcNow)
    {
        // Both values are compared ignoring case. Anything else, including null or empty, returns
        // null and leaves the real store in use.
        if (string.Equals(setting, "unlicensed", StringComparison.OrdinalIgnoreCase))
        {
            // Unlicensed, with the welcome already marked as shown so it doesn't cover the
            // capture.
            return new LicenseState { WelcomeShown = true };
        }

        // "licensed" without demo data falls through to null, so real data is never shown as
        // licensed.
        if (string.Equals(setting, "licensed", StringComparison.OrdinalIgnoreCase) && demoData)
        {
            return new LicenseState
            {
                LicenseKey = "00000000-0000-0000-0000-000000000000",
                KeyEnteredUtc = utcNow,
                LastValidatedUtc = utcNow,
                LastAttemptUtc = utcNow,
                ServiceStatus = 1,
                LicensedTo = "Contoso demo",
                ExpiresUtc = new DateTime(utcNow.Year + 1, 12, 31, 0, 0, 0, DateTimeKind.Utc),
                WelcomeShown = true
            };
        }

        return null;
    }

    /// <remarks>The process id is in the name.</remarks>
    static string PreviewLicensePath(int processId) =>
        Path.Combine(Path.GetTempPath(), $"{PreviewLicensePrefix}{processId}.json");

    /// <remarks>A preview killed rather than closed never called OnExit, so every start removes
    /// the files of processes that are no longer running.</remarks>
    internal static void DeletePreviewLicenses(bool exceptRunning)
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(Path.GetTempPath(), PreviewLicensePrefix + "*.json"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // Files whose suffix is not a number are left alone, so only names this class
                // wrote are deleted.
                if (!int.TryParse(name[PreviewLicensePrefix.Length..], out int processId))
                {
                    continue;
                }

                // On start every file of a process that is still running is kept; on exit only
                // this process's own file is deleted.
                if (exceptRunning ? IsRunning(processId) : processId != Environment.ProcessId)
                {
                    continue;
                }

                try
                {
                    File.Delete(path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        // A process this user may not query, such as another user's, still counts as running.
        catch (System.ComponentModel.Win32Exception) { return true; }
    }

    static async Task StartLicenseAsync(bool verify)
    {
        if (Main.License.Manager.ShouldWelcome)
        {
            // Shown only once the picker is up, and without waiting on the network.
            await Task.Delay(800);
            await Main.License.WelcomeAsync();
            return;
        }

        // A preview has no real key to check, so nothing is refreshed.
        if (!verify)
        {
            return;
        }

        // Delayed so the window is drawn before the service is contacted.
        await Task.Delay(1500);
        await Main.License.RefreshAsync();
    }

    /// <remarks>Opens the app in a given state, waits for it to settle, captures it to a PNG and
    /// shuts that app instance down. SQLRESTORE_SNAPSHOT_* put it in a given state first:
    /// PAGE = start/backup/license-prompt/preview-notice/settings/settings:notices/settings:certificates/…,
    /// BACKUP = a .bak to open, SET = a backup set's position to select,
    /// SELECT = a table to open (e.g. AuditDb.dbo.LoginAudit),
    /// PICK = comma-separated tables to tick, SEARCH = text to type into the search box,
    /// SWITCH = theme to select,
    /// EXPORT = if 1, also click Export to CSV once and capture the main window.</remarks>
    static async Task SnapshotAsync(Window window, string path)
    {
        // Gives the window time to load and apply its theme before anything is driven.
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Defaults to the opening state.
        string page = (Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_PAGE") ?? "start").ToLowerInvariant();
        Window? dialog = null;
        try
        {
            // Any page starting with "settings" opens Settings; suffixes after the colon then pick
            // a scroll position or a dialog.
            if (page.StartsWith("settings", StringComparison.Ordinal))
            {
                Main.OpenSettingsCommand.Execute(null);
                await Task.Delay(1200);
                // ":end" scrolls to the bottom, where the notices are.
                if (page.EndsWith(":end", StringComparison.Ordinal)
                    && FindChild<ScrollViewer>(window.Content as DependencyObject) is { } endScroller)
                {
                    endScroller.ScrollToEnd();
                    endScroller.UpdateLayout();
                }
                // Scrolled to the certificates section (690px lands near its top).
                if (page == "settings:certificates"
                    && FindChild<ScrollViewer>(window.Content as DependencyObject) is { } certificateScroller)
                {
                    certificateScroller.ScrollToVerticalOffset(690);
                    certificateScroller.UpdateLayout();
                }
                if (Main.CurrentPage is SettingsViewModel settings
                    && page is "settings:eula" or "settings:notices")
                {
                    if (page == "settings:eula")
                    {
                        settings.ShowEulaCommand.Execute(null);
                    }
                    else
                    {
                        settings.ShowNoticesCommand.Execute(null);
                    }
                    dialog = await WaitForDialogAsync(window);
                }
            }
            else if (page == "welcome")
            {
                // As on a first run. Shown over the empty start page, which is what happens there.
                _ = window.Dispatcher.InvokeAsync(Main.License.ShowWelcomeAsync, DispatcherPriority.Background);
                dialog = await WaitForDialogAsync(window);
            }
            else if (page is "backup" or "copy" or "license-prompt" or "preview-notice" or "existing-tables"
                or "outcome-preview" or "certificate" or "combine" or "outcome" or "close")
            {
                // The copy dialog runs on a backup, so a shot of it needs one open underneath.
                string? backup = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_BACKUP");
                // Falls back to the built-in path when the variable is unset or empty.
                string backupPath = backup is { Length: > 0 } ? backup : SnapshotBackup;
                await Main.OpenBackupAsync(backupPath);
                // Stays on another page if the backup failed to open; then only the plain window
                // is captured.
                if (Main.CurrentPage is BackupViewModel backupPage)
                {
                    // A specific backup set, by its position.
                    if (int.TryParse(Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_SET"), out int position)
                        && backupPage.Sets.FirstOrDefault(x => x.Position == position) is { } set)
                    {
                        backupPage.SelectedSet = set;
                    }
                    string? search = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_SEARCH");
                    if (!string.IsNullOrEmpty(search))
                    {
                        backupPage.SearchText = search;
                    }
                    string? pick = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_PICK");
                    // Matches the full name or the short name, ignoring case; names that match no
                    // table are skipped without an error.
                    foreach (string name in (pick ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (backupPage.Tables.FirstOrDefault(t => t.FullName.Equals(name, StringComparison.OrdinalIgnoreCase)
                            || t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } table)
                        {
                            table.IsChecked = true;
                        }
                    }
                    string? select = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_SELECT");
                    if (!string.IsNullOrEmpty(select)
                        && backupPage.Tables.FirstOrDefault(t => t.FullName.Equals(select, StringComparison.OrdinalIgnoreCase)
                            || t.Name.Equals(select, StringComparison.OrdinalIgnoreCase)) is { } selected)
                    {
                        backupPage.SelectedTable = selected;
                        // The short delay lets the selection start its preview before PreviewTask
                        // is awaited.
                        await Task.Delay(300);
                        await backupPage.PreviewTask;
                        // Scrolled into view and given focus, so its row highlight shows in a shot.
                        if (FindChild<DataGrid>(window.Content as DependencyObject) is { } grid)
                        {
                            window.Activate();
                            grid.Focus();
                            grid.ScrollIntoView(selected);
                            grid.UpdateLayout();
                            // Null when the row isn't generated, e.g. under virtualisation; the
                            // grid keeps focus instead.
                            if (grid.ItemContainerGenerator.ContainerFromItem(selected) is DataGridRow row)
                            {
                                Keyboard.Focus(row);
                            }
                        }
                    }
                    if (page == "close")
                    {
                        await Task.Delay(1000);
                        // Not awaited, so the export is still running when closing is asked, which
                        // is what the close confirmation is about.
                        _ = backupPage.ExportCsvCommand.ExecuteAsync(null);
                        await Task.Delay(800);
                        _ = window.Dispatcher.InvokeAsync(() => Main.ConfirmCloseAsync(), DispatcherPriority.Background);
                        dialog = await WaitForDialogAsync(window);
                    }
                    if (Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_EXPORT") == "1")
                    {
                        await Task.Delay(1000);
                        _ = backupPage.ExportCsvCommand.ExecuteAsync(null);
                        await Task.Delay(1400);
                        // This path captures the main window and shuts down straight away,
                        // skipping the theme switch and any dialog.
                        Render(window, path);
                        Current.Shutdown();
                        return;
                    }
                    if (page == "outcome")
                    {
                        var named = backupPage.Tables.Select(t => t.FullName).ToList();
                        // "Copied" rather than "Exported", as on a real copy.
                        var failed = named.Take(6)
                            .Select(n => $"{n} was not copied: Violation of PRIMARY KEY constraint 'PK_{n.Split('.')[1]}'. Cannot insert duplicate key in object '{n}'.\r\n"
                                + "The statement has been terminated. The table was left as it was.")
                            .ToList();
                        var incomplete = named.Skip(6).Take(2)
                            .Select(n => n + ": 1,200 of 4,000 rows, the other rows are not in this backup.")
                            .ToList();
                        backupPage.ShowOutcome("Copy to SQL Server", "copied",
                            new ExportResult(named.Count - 6, 1234567,
                                $"SQL2022\\TEST / {backupPage.DatabaseName}_Restored", false)
                            { Failed = failed, Incomplete = incomplete });
                    }
                    if (page == "outcome-preview")
                    {
                        var exported = backupPage.PickedTables.Select(t => t.Table).ToList();
                        const int Limit = 1000;
                        backupPage.ShowOutcome("Export to CSV", "exported",
                            new ExportResult(exported.Count, exported.Sum(t => Math.Min(t.RowCount, Limit)), @"C:\Export\SalesDb", false)
                            {
                                RowLimit = Limit,
                                SourceRows = exported.Sum(t => t.RowCount)
                            });
                    }
                    if (page == "copy")
                    {
                        var vm = ConnectionDialog.CreateCopyTarget(Main, backupPage.DatabaseName + "_Restored", backupPage.PickedCount);
                        // Modeless, so the await can go on and capture it; a modal dialog would
                        // block here.
                        dialog = ConnectionDialog.ShowModeless(window, vm);
                    }
                    if (page == "combine")
                    {
                        // Awaited, then delayed, so the combined result is drawn before the
                        // capture.
                        await backupPage.CombineCommand.ExecuteAsync(null);
                        await Task.Delay(800);
                    }
                    if (page == "certificate")
                    {
                        var vm = new CertificateDialogViewModel(backupPage.SelectedSet?.RequiredCertificateThumbprint)
                        {
                            CertificatePath = @"C:\Keys\SQL2019_PROD_TDE.cer",
                            PrivateKeyPath = @"C:\Keys\SQL2019_PROD_TDE.pvk"
                        };
                        dialog = CertificateDialog.ShowModeless(window, vm);
                    }
                    if (page == "existing-tables")
                    {
                        var names = backupPage.PickedTables.Select(t => t.FullName).ToList();
                        _ = window.Dispatcher.InvokeAsync(() => Main.Dialogs.AskExistingTablesAsync(
                            names, $"SQL2022\\TEST / {backupPage.DatabaseName}_Restored"), DispatcherPriority.Background);
                        dialog = await WaitForDialogAsync(window);
                    }
                    // Before its copy is confirmed, so a shot can show what a tester has to agree
                    // to. The copy behind it never ran.
                    if (page == "license-prompt")
                    {
                        // Queued rather than awaited, since the prompt waits for an answer that
                        // never comes in a snapshot.
                        _ = window.Dispatcher.InvokeAsync(backupPage.RequirePreviewCopyLicenseAsync, DispatcherPriority.Background);
                        dialog = await WaitForDialogAsync(window);
                    }
                    if (page == "preview-notice")
                    {
                        _ = window.Dispatcher.InvokeAsync(() => backupPage.ExportCsvCommand.ExecuteAsync(null), DispatcherPriority.Background);
                        dialog = await WaitForDialogAsync(window);
                    }
                }
                // Given time to settle after any of the steps above before the theme switch and
                // the capture.
                await Task.Delay(1500);
            }
            else
            {
                await Task.Delay(500);
            }

            // On Settings the theme is set through the page, so its selector shows the new theme;
            // elsewhere it is applied directly.
            string? switchTheme = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_SWITCH");
            if (!string.IsNullOrEmpty(switchTheme))
            {
                if (Main.CurrentPage is SettingsViewModel settings)
                {
                    // Throws if the value names no known theme; the catch below writes that to the
                    // error file.
                    settings.Theme = SettingsViewModel.Themes.First(t => t.Value == switchTheme);
                }
                else
                {
                    ThemeService.Apply(switchTheme);
                }
                await Task.Delay(1200);
            }

            await Task.Delay(500);
            Render(dialog ?? window, path);
        }
        catch (Exception ex)
        {
            DebugLog.Write("snapshot failed: " + ex);
            // Written next to the expected PNG, so a script that finds no image can read why; the
            // folder is made here too, since the failure may have come before Render made it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".error.txt", ex.ToString());
        }
        // A dialog opened for the capture is closed before the app shuts down.
        dialog?.Close();
        // Always shuts down, whether or not the capture worked, so a scripted run never stays
        // open.
        Current.Shutdown();
    }

    static void Render(Window target, string path)
    {
        target.UpdateLayout();
        // A Wpf.Ui message box is captured from its first visual child, because its Content
        // doesn't cover the whole dialog.
        FrameworkElement content = target is Wpf.Ui.Controls.MessageBox && VisualTreeHelper.GetChildrenCount(target) > 0
            ? (FrameworkElement)VisualTreeHelper.GetChild(target, 0)
            : (FrameworkElement)target.Content;
        int width = (int)Math.Ceiling(content.ActualWidth);
        int height = (int)Math.Ceiling(content.ActualHeight);
        var dpi = VisualTreeHelper.GetDpi(target);
        // Pixel size is scaled by the monitor's DPI so the PNG is sharp, e.g. 800×600 at 150%
        // gives 1200×900 pixels at 144 dpi.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(width * dpi.DpiScaleX), (int)(height * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
            System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (System.Windows.Media.DrawingContext context = visual.RenderOpen())
        {
            // Filled with the theme's window background first, so translucent parts of the window
            // don't come out transparent in the PNG.
            System.Windows.Media.Brush background = Application.Current.TryFindResource("ApplicationBackgroundBrush")
                as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
            context.DrawRectangle(background, null, new Rect(0, 0, width, height));
            context.DrawRectangle(new System.Windows.Media.VisualBrush(content), null, new Rect(0, 0, width, height));
        }
        bitmap.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // Assumes the path has a folder part; the null-forgiving operator only silences the
        // warning.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    static async Task<Window?> WaitForDialogAsync(Window window)
    {
        // Polls up to 50 times, 100 ms apart, so about five seconds before giving up and returning
        // null.
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(100);
            // The last visible window other than the main one counts as the dialog.
            if (Current.Windows.OfType<Window>().LastOrDefault(w => w != window && w.IsVisible) is { } dialog)
            {
                // Let a Wpf.Ui dialog finish opening or closing before screenshotting.
                await Task.Delay(700);
                return dialog;
            }
        }
        return null;
    }

    /// <summary>The first element of type <typeparamref name="T"/> below <paramref name="parent"/>, depth first.</summary>
    internal static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
            return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if ((child as T ?? FindChild<T>(child)) is { } found)
                return found;
        }
        return null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Main can be null if start-up failed before it was assigned.
        Main?.Scheduler.Stop();
        // A snapshot must not overwrite the saved settings of a real run.
        string? snapshotFile = Environment.GetEnvironmentVariable("SQLRESTORE_SNAPSHOT_FILE");
        if (snapshotFile is not { Length: > 0 })
        {
            SettingsStore.Save(Settings);
        }

        // Run on every exit, snapshot or not.
        BackupCache.Clear();

        // Only this process's file; files of other running previews stay.
        DeletePreviewLicenses(exceptRunning: false);
        base.OnExit(e);
    }

    static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so the app stays open; the error is logged and shown instead.
        e.Handled = true;
        DebugLog.Write("unhandled: " + e.Exception);
        // Not awaited, since a dispatcher handler can't wait.
        DialogService.ShowErrorAsync("Unexpected error", e.Exception.Message);
    }

    /// <summary>Passes every dialog through to the real ones, except that exports go to a temp
    /// folder and every confirmation other than closing is answered yes.</summary>
    sealed class SnapshotDialogs(IAppDialogs inner) : IAppDialogs
    {
        public string? PickBackupFile() => inner.PickBackupFile();

        public string? PickExportFolder(string? initialFolder) =>
            Path.Combine(Path.GetTempPath(), "sqlrestore-snapshot-export");

        public Task<ConnectionInfo?> PickCopyTargetAsync(MainViewModel main, string suggestedDatabase) =>
            inner.PickCopyTargetAsync(main, suggestedDatabase);

        public Task ShowErrorAsync(string title, string message) => inner.ShowErrorAsync(title, message);

        // Answers "yes" to every confirmation but the one on closing, so a snapshot can drive
        // a copy through to its result screen.
        public Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText = "Cancel") =>
            primaryText == "Stop and close" ? inner.ConfirmAsync(title, message, primaryText, closeText) : Task.FromResult(true);

        public Task<LicensePromptChoice> LicensePromptAsync(string title, string message, string closeText = "Close") =>
            inner.LicensePromptAsync(title, message, closeText);

        public Task<ExistingTablesChoice> AskExistingTablesAsync(IReadOnlyList<string> tables, string target,
            IReadOnlyList<string>? incompatible = null) =>
            inner.AskExistingTablesAsync(tables, target, incompatible);

        public Task<LoadedCertificate?> PickCertificateAsync(string? requiredThumbprint) =>
            inner.PickCertificateAsync(requiredThumbprint);
    }
}
