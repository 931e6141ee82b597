/*
 * Drives one opened backup file. LoadAsync reads the file off the UI thread through the engine's
 * inspector and refills Sets. Selecting a set rebuilds the table rows, the filtered view and the
 * pick count. Selecting a table starts a delayed, cancellable preview read. Export and copy first
 * narrow the picks to readable tables and confirm through dialogs, then run in
 * RunOperationCoreAsync. Combining a differential uses the same card, the same OperationBusy flag
 * and the same cancellation source. Load, preview and operation work each have their own
 * CancellationTokenSource, so each can be replaced or stopped alone; CancelWork cancels all three
 * without waiting.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using Wpf.Ui.Controls;

namespace SqlRestore.App.ViewModels;

// One open backup file with all the tabs on it.
public partial class BackupViewModel : ObservableObject
{
    // Rows shown in the table preview.
    public const int PreviewRowLimit = 1000;

    /// <summary>
    /// Owning view model. Every engine, dialog, settings, license and certificate call here goes
    /// through it.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Replaced on each load. LoadAsync compares its own source with this field to tell whether a
    /// newer load has taken over.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Cancelled whenever the selected table or set changes, so an earlier, slower read cannot
    /// write its rows over a newer one.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Shared by combine, export and copy, so starting any one of them cancels the one that ran
    /// before.
    /// </summary>
    private CancellationTokenSource? _operationCts;

    /// <summary>
    /// Only records the path. Nothing is read until LoadAsync is called.
    /// </summary>
    public BackupViewModel(MainViewModel main, string path)
    {
        _main = main;
        Path = path;
        // Written to the backing field. It is shown until the inspector reports its first progress
        // text.
        _loadingText = "Opening the backup file…";
    }

    public string Path { get; }
    /// <summary>
    /// System.IO.Path is written out in full because the Path property hides that type inside this
    /// class.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// GetDirectoryName returns null for a root path. The empty string then also reaches the export
    /// folder suggestion.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

    // Simulated engine results. The UI shows a notice.
    public bool IsFake => _main.Engine.IsFake;
    /// <summary>
    /// Read through on each access, so it follows whatever engine _main holds at that moment.
    /// </summary>
    public string EngineNote => _main.Engine.Description;

    // Window title and the open tab while this one is shown.
    public string Title => string.IsNullOrEmpty(SelectedSet?.DatabaseName)
        ? FileName
        : SelectedSet!.DatabaseName + "  ·  " + FileName;

    /// <summary>
    /// True only when loading has ended, with no error and with a summary. IsLoading, LoadError and
    /// Summary each raise it.
    /// </summary>
    public bool IsLoaded => !IsLoading && LoadError == null && Summary != null;
    public bool HasLoadError => LoadError != null;
    /// <summary>
    /// The property pattern reads Summary once, and a null summary gives an empty string.
    /// </summary>
    public string FileSizeText => Summary is { } summary ? Format.Bytes(summary.FileSizeBytes) : "";

    // The sets in the file. LoadAsync refills it in place.
    public ObservableCollection<BackupSetSummary> Sets { get; } = [];

    /// <summary>
    /// Replaced as a whole rather than cleared when the set changes, so TablesView is rebuilt over
    /// the new collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TableRowViewModel> _tables = [];

    /// <summary>
    /// Each change re-runs the filter through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Names of the table's columns, in table order, filled when a preview read completes.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _previewColumns = Array.Empty<string>();

    /// <summary>
    /// Each array holds one cell per entry of PreviewColumns, in the same order.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string[]> _previewRows = Array.Empty<string[]>();

    [ObservableProperty]
    private string _previewPillText = "";

    // Opening can take a while on big striped backups.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded))]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvCommand), nameof(CopyToServerCommand))]
    private bool _isLoading;

    /// <summary>
    /// Updated from the inspector's progress reports while the file opens.
    /// </summary>
    [ObservableProperty]
    private string _loadingText;

    /// <summary>
    /// Null means no error. Any non-null text makes HasLoadError true and IsLoaded false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded), nameof(HasLoadError))]
    private string? _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded), nameof(FileSizeText))]
    private BackupSummary? _summary;

    // Everything that is about the selected set.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(DatabaseName), nameof(SetHeading),
        nameof(Warning), nameof(HasWarning), nameof(NeedsCertificate), nameof(WarningTitle),
        nameof(Facts), nameof(Files), nameof(HasTables), nameof(CanCombine),
        nameof(IsStriped), nameof(StripeText), nameof(StripeFilesText))]
    [NotifyCanExecuteChangedFor(nameof(CombineCommand))]
    private BackupSetSummary? _selectedSet;

    /// <summary>
    /// A ListCollectionView over Tables with MatchesSearch as its filter. It is rebuilt on each set
    /// change.
    /// </summary>
    [ObservableProperty]
    private ICollectionView? _tablesView;

    // Every change to the table checkboxes recounts this.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPicked), nameof(PickedPillText), nameof(PickedSummary))]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvCommand), nameof(CopyToServerCommand))]
    private int _pickedCount;
    /// <summary>
    /// SelectVisible and SelectNone hold this true around their loops, then clear it and call
    /// Recount once.
    /// </summary>
    bool _bulk; // Skip the recount while many checkboxes change together.

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTable), nameof(SelectedTitle), nameof(SelectedSubtitle), nameof(Columns))]
    private TableRowViewModel? _selectedTable;

    /// <summary>
    /// One of null, "Loading", "Readable", "Warning", "Unsupported" or "Error", set by the preview
    /// code below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviewStatus))]
    private string? _previewStatus;

    [ObservableProperty]
    private string? _previewMessage;

    /// <summary>
    /// True while a new read runs and the previous table's rows are still on screen. It is cleared
    /// when rows arrive or the preview is cleared.
    /// </summary>
    [ObservableProperty]
    private bool _isPreviewStale;

    // Export to csv, copy to a server and combine all report here.
    [ObservableProperty]
    private bool _operationOpen;

    /// <summary>
    /// True while a combine, export or copy runs. It blocks starting another operation and enables
    /// cancel. Progress callbacks check it, so reports that arrive late are dropped.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCsvCommand), nameof(CopyToServerCommand), nameof(CancelOperationCommand))]
    private bool _operationBusy;

    /// <summary>
    /// The severity for the card, set by each ShowOperation call.
    /// </summary>
    [ObservableProperty]
    private InfoBarSeverity _operationSeverity;

    /// <summary>
    /// Percent from 0 to 100. RunOperationCoreAsync fills it from progress reports, and ShowOutcome
    /// sets it to 100.
    /// </summary>
    [ObservableProperty]
    private double _operationProgress;

    // More problems than this go to the "Show all" list.
    public const int OutcomeListLimit = 3;

    /// <summary>
    /// Set only by ShowOutcome when the result carries a row limit. Every ShowOperation clears it.
    /// </summary>
    [ObservableProperty]
    private bool _operationIsPreview;

    /// <summary>
    /// The full outcome text with no list cut short. It is null when nothing was cut, which hides
    /// the toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationDetails))]
    private string? _operationDetails;

    /// <summary>
    /// True while the card shows OperationDetails instead of the short message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationDetailsText))]
    private bool _operationExpanded;

    /// <summary>
    /// Rebuilds everything tied to the set. A pending preview is cancelled, the table selection is
    /// dropped, one row model is made per table, and a filtered view is built over them. Each row
    /// reports checkbox changes to OnRowChecked.
    /// </summary>
    partial void OnSelectedSetChanged(BackupSetSummary? value)
    {
        // Cancelled first, so a read of the old set's table cannot land after the switch.
        _previewCts?.Cancel();
        // When a table was selected, this fires OnSelectedTableChanged, which empties the preview
        // panel.
        SelectedTable = null;
        var rows = new ObservableCollection<TableRowViewModel>(
            (value?.Tables ?? []).Select(t => new TableRowViewModel(t, OnRowChecked)));
        Tables = rows;
        // The filter reads the current SearchText, so a search typed on the previous set also
        // applies to the new one.
        TablesView = new ListCollectionView(rows) { Filter = MatchesSearch };
        // These depend on Tables, which the attributes do not track, so they are raised by hand.
        OnPropertyChanged(nameof(HasTables));
        OnPropertyChanged(nameof(ShowNoTables));
        OnPropertyChanged(nameof(NoTablesText));
        OnPropertyChanged(nameof(TotalsText));
        // The pick count must match the new rows, not the old set's rows.
        Recount();
    }

    /// <summary>
    /// Refresh re-runs MatchesSearch over every row. The counts, the pill and the empty-state text
    /// all depend on what is visible.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        TablesView?.Refresh();
        OnPropertyChanged(nameof(VisibleCountText));
        // The pill includes how many picks the search hides, so it changes with the search too.
        OnPropertyChanged(nameof(PickedPillText));
        OnPropertyChanged(nameof(ShowNoTables));
        OnPropertyChanged(nameof(NoTablesText));
    }

    // Tasks the tab leaves running are observed here, so failures are not "unobserved".
    // Tests wait on these instead of sleeping.
    internal Task PreviewTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Title line of the card, set only through ShowOperation.
    /// </summary>
    [ObservableProperty]
    private string _operationTitle = "";

    [ObservableProperty]
    private string _operationMessage = "";
    /// <summary>
    /// Taken around each statement that clears OperationBusy when a combine, export or copy ends.
    /// </summary>
    readonly object _operationLock = new();
    /// <summary>
    /// The last export or copy task. IsWriting checks it and StopOperationAsync waits on it.
    /// Combine does not set it.
    /// </summary>
    internal Task OperationTask { get; private set; } = Task.CompletedTask;

    // "copy" or "export" for the operation started last. The parent tab reads this.
    public string RunningOperation { get; private set; } = "";
    /// <summary>
    /// The message from the last ShowOperation call. It is restored when the details are collapsed.
    /// </summary>
    string _operationShortMessage = "";

    /// <summary>
    /// A case-insensitive substring match of the trimmed search against FullName; a blank search
    /// matches everything. For example, " ord " matches "dbo.Orders". Because &amp;&amp; binds
    /// tighter than ||, an item that is not a row passes only when the search is blank.
    /// </summary>
    private bool MatchesSearch(object item)
        => string.IsNullOrWhiteSpace(SearchText)
            || item is TableRowViewModel row && row.FullName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the file, refills Sets and selects the first set. It returns the summary only when
    /// there is a set to select; otherwise it returns null with LoadError set. It can run again for
    /// a retry, and it cancels any load still running.
    /// </summary>
    public async Task<BackupSummary?> LoadAsync()
    {
        _loadCts?.Cancel();
        // This load's source is kept in a local variable. Later checks compare it with _loadCts to
        // see whether a newer load has replaced it.
        var cts = _loadCts = new CancellationTokenSource();
        var ct = cts.Token;
        // IsLoading disables export and copy through CanStartOperation.
        IsLoading = true;
        LoadError = null;
        try
        {
            // Progress<T> posts to the context it was created on. Creating it here, on the calling
            // UI thread, lets the inspector update LoadingText from any thread.
            var progress = new Progress<string>(text => LoadingText = text);
            var inspector = _main.Engine.Inspector;
            // Task.Run keeps any synchronous start of OpenAsync off the UI thread. Passing ct also
            // skips the start when the load is already cancelled.
            var summary = await Task.Run(() => inspector.OpenAsync(Path, progress, ct), ct);
            Summary = summary;
            // Cleared and refilled in place, so bindings to Sets keep the same collection.
            Sets.Clear();
            foreach (var set in summary.Sets)
                Sets.Add(set);
            // HasMultipleSets is computed from Sets.Count, which the generator does not track.
            OnPropertyChanged(nameof(HasMultipleSets));
            // Selecting the set runs OnSelectedSetChanged, which builds the table rows.
            SelectedSet = Sets.FirstOrDefault();
            if (SelectedSet is null)
                LoadError = "The file holds no backup sets.";
            // A file with no sets still sets Summary, but it sets LoadError too and returns null,
            // so IsLoaded stays false.
            return LoadError == null ? summary : null;
        }
        catch (OperationCanceledException)
        {
            // A load replaced by a newer one leaves the error and the loading state to that one.
            if (cts == _loadCts)
                LoadError = "Opening the backup file was cancelled.";
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure's message becomes the error text, and null tells callers nothing
            // was loaded.
            LoadError = ex.Message;
            return null;
        }
        finally
        {
            // Only the latest load clears IsLoading. If an older load ended after a newer one
            // began, the newer load's progress would otherwise vanish.
            if (cts == _loadCts)
                IsLoading = false;
        }
    }

    // --- Actions behind the header of the Sets tab ---------------------

    [RelayCommand]
    private void CancelLoad() => _loadCts?.Cancel();

    /// <summary>
    /// Passes the summary to _main.RegisterRecent only when LoadAsync returned one, so a failed
    /// retry records nothing.
    /// </summary>
    [RelayCommand]
    private async Task RetryAsync()
    {
        var summary = await LoadAsync();
        if (summary != null)
            _main.RegisterRecent(summary);
    }

    [RelayCommand]
    private void GoHome() => _main.GoHome();

    // The window is closing.
    public void CancelWork()
    {
        // Cancels all three kinds of work and does not wait. StopOperationAsync is the call that
        // waits for a running export or copy.
        _loadCts?.Cancel();
        _previewCts?.Cancel();
        _operationCts?.Cancel();
    }

    // Several sets in one file are normal for a log backup chain and rare for data backups.
    // The selector must never cover the summary, so it only shows up when it is needed.
    public bool HasMultipleSets => Sets.Count > 1;

    /// <summary>
    /// The larger of the declared stripe count and the number of stripe files found. A declared
    /// count of 3 with 2 files gives 3; a declared count of 0 with 2 files gives 2.
    /// </summary>
    int StripeCount => SelectedSet is { } s ? Math.Max(s.StripeCount, s.StripeFiles?.Count ?? 0) : 0;
    public bool IsStriped => StripeCount > 1;
    /// <summary>
    /// Example: 3 stripes, 2 files found and stripe 3 missing gives "Striped over 3 files, 2
    /// found".
    /// </summary>
    public string StripeText => IsStriped
        ? SelectedSet!.MissingStripes.Count > 0
            ? $"Striped over {StripeCount} files, {SelectedSet.StripeFiles?.Count ?? 0} found"
            : $"Striped over {StripeCount} files"
        : "";
    /// <summary>
    /// The paths of the files found come first, then one line for each missing stripe number, such
    /// as "File 3 of 3: not found".
    /// </summary>
    public string StripeFilesText => SelectedSet is { } s
        ? string.Join("\n", (s.StripeFiles ?? []).Concat(
            s.MissingStripes.Select(n => $"File {n} of {StripeCount}: not found")))
        : "";

    /// <summary>
    /// Only a plain differential qualifies. A set that is already combined has the kind
    /// FullWithDifferential and cannot be combined again.
    /// </summary>
    public bool CanCombine => SelectedSet is { Kind: BackupKind.Differential };

    /// <summary>
    /// Finds the full backup the selected differential was made on, confirmed by the user or picked
    /// by the user. The inspector merges the two, and the result goes into Sets as a new set. It
    /// shares _operationCts and the card with export and copy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCombine))]
    private async Task CombineAsync()
    {
        // Binds the selected set to a local variable typed as a differential. The rest of the
        // method uses that local, even if the selection changes during an await.
        if (SelectedSet is not { Kind: BackupKind.Differential } differential)
            return;

        // Combining the same differential twice would show the same data twice.
        var existing = Sets.FirstOrDefault(s => s.Kind == BackupKind.FullWithDifferential
            && s.DifferentialPosition == differential.Position
            && string.Equals(s.DifferentialPath, differential.BackupPath, StringComparison.OrdinalIgnoreCase));
        // A combined set with the same differential position and path means this differential was
        // merged before, so that set is shown instead.
        if (existing != null)
        {
            SelectedSet = existing;
            return;
        }

        var inspector = _main.Engine.Inspector;
        // Starting a combine cancels a running export or copy.
        _operationCts?.Cancel();
        var cts = _operationCts = new CancellationTokenSource();
        // Text is ignored once OperationBusy is false, so a late report cannot replace the final
        // message.
        var progress = new Progress<string>(text => { if (OperationBusy) OperationMessage = text; });

        // Set before the card opens. This disables export and copy and enables cancel for the
        // whole combine, dialogs included.
        OperationBusy = true;
        OperationProgress = 0;
        ShowOperation(InfoBarSeverity.Informational, "Combining with the full backup…",
            "Looking for the full backup this differential was made on…");
        try
        {
            // Exactly one candidate is offered for confirmation. Zero or several candidates send
            // the user to pick the file.
            var candidates = await inspector.FindBaseAsync(differential, progress, cts.Token);
            BackupSetSummary? full = null;
            if (candidates.Count == 1)
            {
                var candidate = candidates[0];
                // When the full backup is in this same file, the prompt says "this file" instead
                // of a file name.
                var sameFile = string.Equals(candidate.BackupPath, differential.BackupPath, StringComparison.OrdinalIgnoreCase);
                var name = sameFile ? "this file" : System.IO.Path.GetFileName(candidate.BackupPath);
                // The card is hidden while the dialog is up and reopened only if the user
                // confirms. OperationBusy stays true meanwhile.
                OperationOpen = false;
                if (!await _main.Dialogs.ConfirmAsync("Combine with full backup",
                        $"Combine with {Format.SetDescription(candidate, sameFile || Sets.Count > 1)} in {name}?\n\n" +
                        "The tables are then shown as they were when the differential backup was made.",
                        "Combine", "Cancel"))
                {
                    // When the user declines, the card stays closed, because OperationOpen was
                    // already set to false.
                    OperationBusy = false;
                    return;
                }
                OperationOpen = true;
                full = candidate;
            }
            else
            {
                // Explains why a file is asked for. With two candidates, for example, it reads "2
                // full backups match. Choose the file of the one to use."
                OperationMessage = candidates.Count == 0
                    ? "The full backup was not found next to the differential. Choose its file."
                    : $"{candidates.Count} full backups match. Choose the file of the one to use.";
                // A synchronous dialog. Cancelling it clears the busy state and closes the card.
                string? file = _main.Dialogs.PickBackupFile();
                if (file is null)
                {
                    OperationBusy = false;
                    OperationOpen = false;
                    return;
                }
                ShowOperation(InfoBarSeverity.Informational, "Combining with the full backup…", $"Reading {System.IO.Path.GetFileName(file)}…");
                // Opened with the same token, so Cancel also stops reading the picked file.
                var backupFile = await inspector.OpenAsync(file, progress, cts.Token);
                var fulls = backupFile.Sets.Where(s => s.Kind == BackupKind.Full).ToList();
                // A full backup whose set GUID equals the differential's base GUID comes first.
                // Without one, a file holding exactly one full backup uses it. A file with two
                // full backups, neither matching, gives null.
                full = fulls.FirstOrDefault(s => differential.DifferentialBaseGuid is { } base_ && s.BackupSetGuid == base_)
                    ?? (fulls.Count == 1 ? fulls[0] : null);
                if (full is null)
                {
                    // Busy is cleared before the error shows, so further progress text is dropped.
                    lock (_operationLock) OperationBusy = false;
                    ShowOperation(InfoBarSeverity.Error, "Combine with full backup failed",
                        fulls.Count == 0
                            ? System.IO.Path.GetFileName(file) + " holds no full backup."
                            : $"None of the {fulls.Count} full backups in {System.IO.Path.GetFileName(file)} is the one this differential was made on.");
                    return;
                }
            }

            OperationMessage = "Laying the differential over the full backup…";
            var merged = await inspector.CombineAsync(full, differential, progress, cts.Token);
            // Busy is cleared before the result is shown, so the success message is the last one
            // on the card.
            lock (_operationLock) OperationBusy = false;

            // Right after the differential it was made of.
            Sets.Insert(Sets.IndexOf(differential) + 1, merged);
            // The set count changed, so the set selector may need to appear.
            OnPropertyChanged(nameof(HasMultipleSets));
            // Selecting the merged set rebuilds the table list from it.
            SelectedSet = merged;
            ShowOperation(InfoBarSeverity.Success, "Combined with the full backup",
                $"The full backup of {Format.Date(full.BackupStart)} with the differential of {Format.Date(differential.BackupStart)}: " +
                $"{merged.Tables.Count} tables, as at the differential.");
        }
        catch (OperationCanceledException)
        {
            // A cancelled combine leaves Sets as it was.
            lock (_operationLock) OperationBusy = false;
            ShowOperation(InfoBarSeverity.Warning, "Combine with full backup: cancelled", "The differential was not combined.");
        }
        catch (Exception ex)
        {
            // The exception's message is shown on the card as the error.
            lock (_operationLock) OperationBusy = false;
            ShowOperation(InfoBarSeverity.Error, "Combine with full backup failed", ex.Message);
        }
    }

    // --- The selected set ---------------------------------------------
    public string DatabaseName => SelectedSet?.DatabaseName ?? System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>
    /// Combined sets are left out of the count, so "set 2 of 3" counts only sets in the file. A
    /// file with 3 sets and one combined set still says "of 3".
    /// </summary>
    public string SetHeading => SelectedSet is not { } s ? ""
        : s.Kind == BackupKind.FullWithDifferential ? "Full + differential backup"
        : $"{Format.Kind(s.Kind)} backup  ·  set {s.Position} of {Sets.Count(x => x.Kind != BackupKind.FullWithDifferential)}";
    public string? Warning => SelectedSet?.Warning;
    /// <summary>
    /// A warning made only of whitespace counts as no warning.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

    // The set is encrypted and its own certificate is not imported.
    public bool NeedsCertificate =>
        SelectedSet?.RequiredCertificateThumbprint is { } thumbprint && !_main.HasCertificate(thumbprint);

    /// <summary>
    /// When no certificate is missing, the title is generic and the set's Warning text carries the
    /// detail.
    /// </summary>
    public string WarningTitle => NeedsCertificate
        ? "This backup needs certificate " + SelectedSet!.RequiredCertificateThumbprint
        : "Not everything in this backup set can be read";

    /// <summary>
    /// Returns quietly when the set needs no certificate or when _main.AddCertificateAsync returns
    /// false. Otherwise it opens this path again through _main.OpenBackupAsync.
    /// </summary>
    [RelayCommand]
    private async Task AddCertificateAsync()
    {
        if (SelectedSet?.RequiredCertificateThumbprint is not { } thumbprint)
            return;

        if (!await _main.AddCertificateAsync(thumbprint))
            return;

        // Reopen the file now that the certificate is there.
        await _main.OpenBackupAsync(Path);
    }

    /// <summary>
    /// Computed from Tables and raised by hand in OnSelectedSetChanged.
    /// </summary>
    public bool HasTables => Tables.Count > 0;

    /// <summary>
    /// A new array on each read, and empty when no set is selected. Only the server name has its
    /// own "Unknown" text; the other values go through Format.
    /// </summary>
    public IReadOnlyList<FactRow> Facts => SelectedSet is not { } s
        ? Array.Empty<FactRow>()
        : new FactRow[]
        {
            new("Server", s.ServerName ?? "Unknown"),
            new("SQL Server version", Format.SqlVersion(s.SqlVersion)),
            new("Backup type", Format.Kind(s.Kind) + (s.IsCopyOnly ? ", copy-only" : "")),
            new("Backup size", Format.Bytes(s.BackupSizeBytes)),
            new("Started", Format.Date(s.BackupStart)),
            new("Finished", Format.Date(s.BackupFinish) + Duration(s)),
            new("Compressed", s.IsCompressed ? "Yes" : "No"),
            new("Copy-only", s.IsCopyOnly ? "Yes" : "No"),
        };

    /// <summary>
    /// Gives an empty string when either time is missing or the finish is before the start. 1 h 35
    /// min 20 s gives "  (1 h 35 min)", 4 min 40 s gives "  (5 min)", and 42 s gives "  (42 s)".
    /// </summary>
    private static string Duration(BackupSetSummary s)
    {
        if (s.BackupStart is null || s.BackupFinish is null || s.BackupFinish < s.BackupStart)
            return "";
        var elapsed = s.BackupFinish.Value - s.BackupStart.Value;
        // The cast to int truncates the hours: 2.9 hours shows as "2 h 54 min". Math.Round rounds
        // halves to even, so 2.5 minutes shows as 2.
        return elapsed.TotalHours >= 1 ? $"  ({(int)elapsed.TotalHours} h {elapsed.Minutes} min)"
            : elapsed.TotalMinutes >= 1 ? $"  ({Math.Round(elapsed.TotalMinutes):0} min)"
            : $"  ({elapsed.Seconds} s)";
    }

    /// <summary>
    /// A file with no file group shows an empty string.
    /// </summary>
    public IReadOnlyList<FileRow> Files => SelectedSet is not { } s ? Array.Empty<FileRow>()
        : s.Files.Select(f => new FileRow(f.LogicalName, f.PhysicalName, f.Type, f.FileGroup ?? "",
            Format.Bytes(f.SizeBytes), Format.Bytes(f.BackupSizeBytes))).ToList();

    /// <summary>
    /// Counts by walking the filtered view. Before the view exists, it counts all rows.
    /// </summary>
    private int VisibleCount => TablesView is { } v ? v.Cast<object>().Count() : Tables.Count;
    public bool ShowNoTables => !HasTables || VisibleCount == 0;
    /// <summary>
    /// The "No tables match" text applies only when tables exist but the search hides all of them.
    /// </summary>
    public string NoTablesText => HasTables
        ? $"No tables match '{SearchText.Trim()}'."
        : "No tables to show for this backup set.";
    /// <summary>
    /// Totals cover every row of the set, not only the rows the search shows.
    /// </summary>
    public string TotalsText => Tables.Count == 0 ? "" : string.Format(
        "{0} tables  ·  {1} rows  ·  {2}",
        Tables.Count,
        Format.ShortCount(Tables.Sum(t => t.RowCount)),
        Format.Kilobytes(Tables.Sum(t => t.ReservedKB)));
    /// <summary>
    /// Empty when there is no search; otherwise, for example, "12 of 80 shown".
    /// </summary>
    public string VisibleCountText => !string.IsNullOrWhiteSpace(SearchText) && TablesView is { } v
        ? $"{v.Cast<object>().Count()} of {Tables.Count} shown"
        : "";

    // Picks are made while filtering and survive changing it, but a hidden pick is never in the export.
    public bool HasPicked => PickedCount > 0;
    /// <summary>
    /// Picks that the current search hides. It is 0 when the search is blank.
    /// </summary>
    public int HiddenPickedCount => !string.IsNullOrWhiteSpace(SearchText)
        ? Tables.Count(t => t.IsChecked && !MatchesSearch(t))
        : 0;
    /// <summary>
    /// Example: 40 tables, 5 picked and 2 of them hidden gives "5 of 40 picked (2 hidden by the
    /// search)".
    /// </summary>
    public string PickedPillText
    {
        get
        {
            int hidden = HiddenPickedCount;
            return hidden > 0
                ? $"{PickedCount} of {Tables.Count} picked ({hidden} hidden by the search)"
                : $"{PickedCount} of {Tables.Count} picked";
        }
    }

    /// <summary>
    /// Sums rows and data KB over all checked rows. Reserved KB is not used here, unlike in
    /// TotalsText. Picks that cannot be read are counted separately.
    /// </summary>
    public string PickedSummary
    {
        get
        {
            if (PickedCount == 0)
                return "Tick the tables to export or copy.";
            var picked = Tables.Where(t => t.IsChecked).ToList();
            var size = Format.ShortCount(picked.Sum(t => t.RowCount)) + " rows  ·  " + Format.Kilobytes(picked.Sum(t => t.DataKB)) + " of data";
            int unreadable = picked.Count(t => !t.CanReadRows);
            return unreadable == 0 ? size : size + $"  ·  {unreadable} cannot be read yet";
        }
    }

    // The tables the export or copy acts on. Captured when the job starts, so filtering while it runs changes nothing.
    public IReadOnlyList<TableRowViewModel> PickedTables => Tables.Where(t => t.IsChecked).ToList();

    // _bulk stops the recount while many rows are toggled.
    private void OnRowChecked(TableRowViewModel row)
    {
        // Each single checkbox change recounts at once, except during a bulk change.
        if (!_bulk)
            Recount();
    }

    /// <summary>
    /// The generated PickedCount setter notifies only when the count changes. The summary and pill
    /// depend on which rows are picked, so they are raised on every recount.
    /// </summary>
    private void Recount()
    {
        PickedCount = Tables.Count(t => t.IsChecked);
        OnPropertyChanged(nameof(PickedSummary));
        OnPropertyChanged(nameof(PickedPillText));
    }

    /// <summary>
    /// Checks only the rows the current search shows. Hidden rows keep their state.
    /// </summary>
    [RelayCommand]
    private void SelectVisible()
    {
        // No view exists before the first set is selected.
        if (TablesView is null)
            return;
        _bulk = true;
        foreach (TableRowViewModel row in TablesView.Cast<TableRowViewModel>())
            row.SetCheckedSilently(true);
        _bulk = false;
        Recount();
    }

    /// <summary>
    /// Unlike SelectVisible, this also clears rows the search hides.
    /// </summary>
    [RelayCommand]
    private void SelectNone()
    {
        _bulk = true;
        foreach (var row in Tables)
            row.SetCheckedSilently(false);
        _bulk = false;
        Recount();
    }

    // --- Tables tab: columns and the preview behind the split ----------
    public bool HasSelectedTable => SelectedTable is not null;
    /// <summary>
    /// FullName is shown as the title when a table is selected.
    /// </summary>
    public string SelectedTitle => SelectedTable?.FullName ?? "No table selected";
    /// <summary>
    /// A clustered table's IndexCount includes its clustered index, so one is subtracted. Clustered
    /// with IndexCount 3 gives ", 2 more indexes"; a heap with 2 gives ", 2 more indexes";
    /// clustered with 1 adds nothing.
    /// </summary>
    public string SelectedSubtitle => SelectedTable is { } t
        ? $"{Format.Count(t.RowCount)} rows  ·  {t.ReservedText} reserved  ·  {t.Table.Columns.Count} columns  ·  "
            + (t.Table.IsHeap ? "heap" : "clustered")
            + (t.Table.IndexCount > (!t.Table.IsHeap ? 1 : 0)
                ? $", {t.Table.IndexCount - (!t.Table.IsHeap ? 1 : 0)} more indexes" : "")
        : "Select a table to see its columns and its first rows.";

    /// <summary>
    /// The last cell joins the flags present, giving "identity", "computed", both with a comma, or
    /// an empty string.
    /// </summary>
    public IReadOnlyList<ColumnRow> Columns => SelectedTable is not { } t
        ? Array.Empty<ColumnRow>()
        : t.Table.Columns.Select(c => new ColumnRow(
            c.ColumnId, c.Name, Format.ColumnType(c),
            c.IsNullable ? "null" : "not null",
            string.Join(", ", new[] { c.IsIdentity ? "identity" : null, c.IsComputed ? "computed" : null }.Where(n => n != null))))
          .ToList();

    /// <summary>
    /// The task is kept in PreviewTask, so its failures are observed and tests can wait on it.
    /// </summary>
    partial void OnSelectedTableChanged(TableRowViewModel? value) => LoadPreviewAsync(value);

    /// <summary>
    /// Always cancels the previous read first. It then either empties the panel, shows why the rows
    /// cannot be read, or starts a new read.
    /// </summary>
    private Task LoadPreviewAsync(TableRowViewModel? row)
    {
        _previewCts?.Cancel();

        // Without a table or a set, the panel is emptied and no status is shown.
        if (row is null || SelectedSet is null)
        {
            ClearPreview(null, "", null);
            return PreviewTask = Task.CompletedTask;
        }
        // Unreadable tables never start a read. The pill says "Not readable" for tables missing
        // from the backup and "Unsupported" otherwise.
        if (!row.CanReadRows)
        {
            ClearPreview("Unsupported", row.Table.IsMissingFromBackup ? "Not readable" : "Unsupported",
                row.Unsupported ?? "The rows of this table cannot be read yet.");
            return PreviewTask = Task.CompletedTask;
        }

        var cts = _previewCts = new CancellationTokenSource();
        return PreviewTask = ReadPreviewAsync(row, SelectedSet, cts.Token);
    }

    public bool HasPreviewStatus => PreviewStatus != null;

    /// <summary>
    /// Drops any rows on screen and shows only the given status, pill and message.
    /// </summary>
    private void ClearPreview(string? status, string pill, string? message)
    {
        PreviewColumns = Array.Empty<string>();
        PreviewRows = Array.Empty<string[]>();
        PreviewStatus = status;
        PreviewPillText = pill;
        PreviewMessage = message;
        IsPreviewStale = false;
    }

    // Rows are read off the UI thread and streamed in, so nothing freezes on big tables.
    private async Task ReadPreviewAsync(TableRowViewModel row, BackupSetSummary set, CancellationToken ct)
    {
        // The loading state is shown at once, before the short delay, so the user sees the click
        // register.
        PreviewStatus = "Loading";
        PreviewPillText = "Reading rows…";
        PreviewMessage = null;
        // Stale is true only when old rows are still there to dim.
        IsPreviewStale = PreviewRows.Count > 0;

        try
        {
            // Short pause before reading, so fast selection changes cancel first.
            await Task.Delay(120, ct);

            // The reader is taken from the engine at call time.
            var reader = _main.Engine.Reader;
            var table = row.Table;
            // A computed column that is not persisted has no stored value, so its cells show
            // "(computed)" instead of data.
            bool[] notStored = table.Columns.Select(c => c.IsComputed && !c.IsPersisted).ToArray();

            // The whole enumeration and the cell formatting run on the thread pool, and only the
            // finished list comes back.
            var rows = await Task.Run(async () =>
            {
                var list = new List<string[]>();
                // The limit is passed to the reader and also enforced by the break below.
                await foreach (var values in reader.ReadRowsAsync(set, table, PreviewRowLimit, ct).WithCancellation(ct))
                {
                    // There is one cell per table column. Missing trailing values become "", and
                    // extra values are dropped. With 5 columns and 4 values, the last cell is "".
                    var cells = new string[table.Columns.Count];
                    for (int i = 0; i < cells.Length; i++)
                        cells[i] = notStored[i] ? "(computed)"
                            : i < values.Length ? Format.Cell(values[i], table.Columns[i])
                            : "";
                    list.Add(cells);
                    if (list.Count >= PreviewRowLimit) break;
                }
                return list;
            }, ct);

            // Checked after the read, so if the selection changed while the read was finishing,
            // the rows are dropped and not shown under the wrong table.
            ct.ThrowIfCancellationRequested();
            PreviewColumns = table.Columns.Select(c => c.Name).ToList();
            PreviewRows = rows;

            // The row count is short when it is below the catalog count capped at the limit. With
            // 5000 in the catalog and 1000 read, it is not short and the pill starts with "First".
            // With 300 in the catalog and 120 read, it is short and the status is Warning.
            bool short_ = rows.Count < Math.Min(table.RowCount, PreviewRowLimit);
            PreviewStatus = short_ ? "Warning" : "Readable";
            PreviewPillText = short_
                ? rows.Count == 0 ? "Rows missing" : $"{Format.Count(rows.Count)} of {Format.Count(table.RowCount)} rows, rows missing"
                : rows.Count == 0 ? "No rows"
                : rows.Count < table.RowCount ? $"First {Format.Count(rows.Count)} of {Format.Count(table.RowCount)} rows"
                : $"All {Format.Count(rows.Count)} rows";
            // A message appears only when no rows came back. The wording depends on whether the
            // catalog expected rows.
            PreviewMessage = short_ && rows.Count == 0
                ? "The catalog counts " + Format.Count(table.RowCount) + " rows in this table, but none of them are in this backup"
                    + MissingReason(set) + "."
                : rows.Count == 0 ? "The table is empty in this backup." : null;
            IsPreviewStale = false;
        }
        catch (OperationCanceledException) { }
        catch (MissingPageException ex)
        {
            // The trailing period is trimmed so the reason and the closing clause continue the
            // same sentence.
            ClearPreview("Warning", "Rows missing", ex.Message.TrimEnd('.') + MissingReason(set)
                + ", so rows of this table are missing.");
        }
        catch (NotSupportedException ex)
        {
            // The exception message becomes the explanation shown in the panel.
            ClearPreview("Unsupported", "Unsupported", ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure empties the panel and shows its message.
            ClearPreview("Error", "Error", ex.Message);
        }
    }

    /// <summary>
    /// A differential wins over missing stripes, which win over an incomplete file. Each text
    /// starts with a space so it can follow a sentence.
    /// </summary>
    private static string MissingReason(BackupSetSummary set) => set.Kind switch
    {
        BackupKind.Differential => " (a differential backup holds only the pages changed since its full backup; combine it with the full backup)",
        _ when set.MissingStripes.Count > 0 => " (files of this striped backup are missing)",
        _ when set.IsIncomplete => " (the backup file is incomplete)",
        _ => "",
    };

    public LicenseViewModel License => _main.License;

    // Copying rows out of the preview needs a license.
    public Task<bool> RequirePreviewCopyLicenseAsync() => _main.License.RequireAsync("Copying data out of the preview");

    /// <summary>
    /// Re-evaluated whenever IsLoading, PickedCount or OperationBusy changes, through their
    /// NotifyCanExecuteChangedFor attributes.
    /// </summary>
    private bool CanStartOperation() => PickedCount > 0 && !OperationBusy && !IsLoading;

    // --- Export to csv, copy to a server and combine -------------------

    [RelayCommand(CanExecute = nameof(CanStartOperation))]
    private async Task ExportCsvAsync()
    {
        // The steps run in this order: readable tables, the warning for an incomplete set, the
        // license preview confirmation, the folder, then the overwrite check. Declining at any
        // step returns before anything is written.
        IReadOnlyList<TableInfo>? tables;
        // The assignment inside the condition means tables is non-null past this line.
        if (SelectedSet is not { } set || (tables = await ReadableTablesAsync("Export to CSV")) is null)
            return;
        if (!await ConfirmIncompleteAsync(set, tables, "Export to CSV", "Export anyway"))
            return;

        var exporter = _main.Engine.Exporter;
        if (!await _main.License.ConfirmPreviewAsync(exporter.RowLimit))
            return;
        // The last export folder is suggested first, then the backup's own folder.
        string? folder = _main.Dialogs.PickExportFolder(_main.Settings.LastExportFolder ?? Folder);
        if (folder == null)
            return;

        // The folder is saved once picked, even if the overwrite question is declined afterwards.
        _main.Settings.LastExportFolder = folder;
        _main.SaveSettings();

        // Ask before overwriting files already in the folder.
        var existing = tables.Select(exporter.CsvFileName).Where(f => File.Exists(System.IO.Path.Combine(folder, f))).ToList();
        // Existing files are found by the name exporter.CsvFileName gives each table in the chosen
        // folder.
        if (existing.Count > 0)
        {
            // At most 8 names are listed. With 11 existing files, 8 lines are shown, followed by
            // "… and 3 more".
            var sample = string.Join("\n", existing.Take(8).Select(f => "•  " + f));
            if (existing.Count > 8)
                sample += $"\n•  … and {existing.Count - 8} more";
            if (!await _main.Dialogs.ConfirmAsync("Export to CSV",
                    $"{(existing.Count == 1 ? "This file exists" : $"These {existing.Count} files exist")} in {folder} already:\n\n{sample}\n\nOverwrite {(existing.Count == 1 ? "it" : "them")}?",
                    "Overwrite", "Cancel"))
                return;
        }

        // This message is shown if the run is cancelled.
        await RunOperationAsync("Exporting", "Export to CSV", "exported", tables,
            (progress, ct) => exporter.ExportCsvAsync(set, tables, folder, progress, ct),
            "Stopped before all tables were done. The CSV files of the tables that were finished are in the folder; the table that was being exported left no file.");
    }

    // Shown as a message and as items in the "Show all" list.
    static string Few(IReadOnlyList<string> items, int limit, string more) =>
        string.Join("\n", items.Take(limit).Select(i => "• " + OneLine(i))) +
            (items.Count > limit ? $"\nAnd {items.Count - limit} more {more}." : "");

    // Each item is folded onto one line.
    static string OneLine(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();

    // Tables whose schema name is not in the backup carry a placeholder schema name.
    internal static string UnnamedSchemaText(IReadOnlyList<string> tables, bool copy)
    {
        // The schema is the text before the first dot. For example, "schema_5.A", "schema_5.B" and
        // "schema_7.C" give two schemas and the plural wording.
        var schemaCount = tables.Select(t => t[..t.IndexOf('.')]).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Up to 5 names are listed, followed by ", …" when there are more.
        var sample = string.Join(", ", tables.Take(5)) + (tables.Count > 5 ? ", …" : "");
        string named = tables.Count == 1 ? "The name of the schema of this table is"
                     : schemaCount == 1 ? $"The name of the schema of these {tables.Count} tables is" : $"The names of the schemas of these {tables.Count} tables are";
        // The copy wording speaks of new schemas in the target; the export wording speaks of file
        // names.
        string result = copy
            ? (tables.Count == 1 ? "It" : "They") + (schemaCount == 1 ? " would be created in a new schema of that name." : " would be created in new schemas of these names.")
            : tables.Count == 1 ? "Its file gets that name." : schemaCount == 1 ? "Their files get that name." : "Their files get these names.";
        return $"{named} not in the backup: {sample}. {result}";
    }

    /// <summary>
    /// The same checks as the export run first. Then the target connection is picked and
    /// remembered, and the target is checked for tables that already exist before anything is
    /// written.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartOperation))]
    private async Task CopyToServerAsync()
    {
        IReadOnlyList<TableInfo>? tables;
        if (SelectedSet is not { } set || (tables = await ReadableTablesAsync("Copy to SQL Server")) is null)
            return;
        if (!await ConfirmIncompleteAsync(set, tables, "Copy to SQL Server", "Copy anyway"))
            return;

        var exporter = _main.Engine.Exporter;
        if (!await _main.License.ConfirmPreviewAsync(exporter.RowLimit))
            return;

        // Suggests a new database named after the backup.
        var connection = await _main.Dialogs.PickCopyTargetAsync(_main, DatabaseName + "_Restored");
        // Either a cancelled dialog or a blank database name ends the command.
        if (connection is null || string.IsNullOrWhiteSpace(connection.Database))
            return;

        _main.RememberConnection(connection);
        // Server and database names are trimmed before use in the copy target.
        var target = new CopyTarget(connection.BuildConnectionString(false),
            connection.Server.Trim(), connection.Database.Trim());

        // Anything already in the target must be decided before anything is written.
        IReadOnlyList<TableInfo> existing;
        // Declared outside the try so both lists remain usable after it.
        IReadOnlyList<TableProblem> incompatible;
        try
        {
            // Compatibility is checked only when some picked tables already exist in the target.
            existing = await exporter.ExistingTablesAsync(tables, target);
            incompatible = existing.Count == 0
                ? Array.Empty<TableProblem>()
                : await exporter.IncompatibleTablesAsync(existing, target);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _main.Dialogs.ShowErrorAsync("Copy to SQL Server", "The target could not be checked: " + ex.Message);
            return;
        }

        // Append is used as is when none of the tables exist. Otherwise the user's choice replaces
        // it.
        ExistingTableMode? mode = ExistingTableMode.Append;
        if (existing.Count > 0)
        {
            // Each problem reads "target table name: reason".
            var problems = incompatible.Select(p => exporter.TargetTableName(p.Table) + ": " + p.Reason).ToList();
            var choice = await _main.Dialogs.AskExistingTablesAsync(
                existing.Select(exporter.TargetTableName).ToList(),
                target.Server + " / " + target.Database,
                problems);
            // Any choice other than Replace or Append maps to null and ends the command.
            mode = choice switch
            {
                ExistingTablesChoice.Replace => ExistingTableMode.Replace,
                ExistingTablesChoice.Append => ExistingTableMode.Append,
                _ => (ExistingTableMode?)null,
            };
            if (mode == null)
                return;
        }

        // mode is non-null here, because a null mode returned above.
        await RunOperationAsync("Copying", "Copy to SQL Server", "copied", tables,
            (progress, ct) => exporter.CopyToServerAsync(set, tables, target, mode.Value, progress, ct),
            "Stopped before all tables were done. Tables that were finished are in the target database; the table that was being copied is left as it was before.");
    }

    // Tables the export cannot read yet. Exporting without them needs to know this is what is left out.
    private async Task<IReadOnlyList<TableInfo>?> ReadableTablesAsync(string action)
    {
        // Read once, so one list serves both checks and the result.
        var picked = PickedTables;
        var unreadable = picked.Where(t => !t.CanReadRows).ToList();
        // When every pick is unreadable, nothing runs. A single pick shows its own reason; several
        // picks give one general message.
        if (unreadable.Count == picked.Count)
        {
            await _main.Dialogs.ShowErrorAsync(action, picked.Count == 1
                ? $"The rows of {unreadable[0].FullName} cannot be read yet:\n\n{unreadable[0].Unsupported}"
                : "None of the picked tables can be read yet.");
            return null;
        }
        // Example: 10 picks, 3 of them unreadable, lists the 3 and offers "Continue with 7
        // tables".
        if (unreadable.Count > 0)
        {
            var sample = string.Join("\n", unreadable.Take(8).Select(t => "•  " + t.FullName + ": " + t.Unsupported));
            if (unreadable.Count > 8)
                sample += $"\n•  … and {unreadable.Count - 8} more";
            if (!await _main.Dialogs.ConfirmAsync(action,
                    $"{unreadable.Count} of the {picked.Count} picked tables {(unreadable.Count == 1 ? "cannot be read yet and is" : "cannot be read yet and are")} skipped:\n\n{sample}",
                    $"Continue with {picked.Count - unreadable.Count} tables", "Cancel"))
                return null;
        }
        // Only readable tables are passed on, in pick order.
        return picked.Where(t => t.CanReadRows).Select(t => t.Table).ToList();
    }

    // Tables an export or copy writes only part of.
    // Says what is missing before any file or row is written, then returns whether to go on.
    private async Task<bool> ConfirmIncompleteAsync(BackupSetSummary set, IReadOnlyList<TableInfo> tables,
        string action, string goText)
    {
        // A complete set skips the dialog entirely, including the note about unnamed schemas.
        if (!set.IsIncomplete)
            return true;

        // The reason is chosen in the same order as MissingReason. The stripe total takes the
        // larger of the declared count and the highest missing number: with a declared count of 0
        // and stripes 2 and 3 missing, it reads "(2, 3 of 3)".
        string need = set.Kind == BackupKind.Differential
            ? "This is a differential backup on its own: it holds only the pages that changed since its full backup, so tables will miss rows. Combine it with its full backup first (Combine with full backup…) to get complete tables."
            : set.MissingStripes.Count > 0
                ? $"Files of this striped backup are missing ({string.Join(", ", set.MissingStripes)} of {Math.Max(set.StripeCount, set.MissingStripes.Max())}), so tables can miss rows. Put all its files in the same folder to get complete tables."
                : "The backup file is incomplete, so tables can miss rows.";

        // Tables whose schema name is not in the backup are named schema_<id>.
        var unnamed = tables.Where(t => System.Text.RegularExpressions.Regex.IsMatch(t.Schema, @"^schema_\d+$")).Select(t => t.FullName).ToList();
        // Copy or export wording is chosen by whether the action's text starts with "Copy".
        if (unnamed.Count > 0)
            need += "\n\n" + UnnamedSchemaText(unnamed, action.StartsWith("Copy"));

        // This dialog's answer decides whether the export or copy goes on.
        return await _main.Dialogs.ConfirmAsync(action, need + "\n\nTables that come out with fewer rows than the backup counts are listed when it is done.",
            goText, "Cancel");
    }

    /// <summary>
    /// False during a combine once the last export or copy has finished, because a combine does not
    /// set OperationTask.
    /// </summary>
    public bool IsWriting => OperationBusy && !OperationTask.IsCompleted;

    // Closing stops a copy or export first. Stopping between tables keeps everything done and must not look like an error.
    public async Task StopOperationAsync()
    {
        // Cancels, then waits for the run to reach its own stopped state. Any exception from the
        // wait is swallowed.
        _operationCts?.Cancel();
        try { await OperationTask; } catch { }
    }

    // The copy or export runs as a task the tab can wait on.
    private Task RunOperationAsync(string verb, string action, string pastVerb, IReadOnlyList<TableInfo> tables,
        Func<IProgress<ExportProgress>, CancellationToken, Task<ExportResult>> run,
        string cancelledMessage = "Stopped before all tables were done. Tables that were finished stay where they are.")
    {
        // Any past verb other than "copied" is reported as "export".
        RunningOperation = pastVerb == "copied" ? "copy" : "export";
        // The task is stored before it can finish, so StopOperationAsync always has the current
        // run to wait on.
        return OperationTask = RunOperationCoreAsync(verb, action, pastVerb, tables, run, cancelledMessage);
    }

    // Shows the run on the card: its progress while it writes, then its outcome.
    private async Task RunOperationCoreAsync(string verb, string action, string pastVerb, IReadOnlyList<TableInfo> tables,
        Func<IProgress<ExportProgress>, CancellationToken, Task<ExportResult>> run, string cancelledMessage)
    {
        // Cancels whatever operation ran before, including a combine.
        _operationCts?.Cancel();
        var cts = _operationCts = new CancellationTokenSource();
        OperationBusy = true;
        OperationProgress = 0;
        // The card shows the table count at the start, such as "Exporting 3 tables…".
        ShowOperation(InfoBarSeverity.Informational, $"{verb}…",
            $"{verb} {tables.Count} {(tables.Count == 1 ? "table" : "tables")}…");
        // As with combining, a report that arrives after the end must not overwrite the outcome.
        var progress = new Progress<ExportProgress>(p =>
        {
            // Reports queued before OperationBusy was cleared would otherwise reopen the progress
            // text after the outcome.
            if (!OperationBusy)
                return;
            // Progress is the finished tables plus the fraction of the current one, over all
            // tables. Index 1 of 4 with 250 of 1000 rows gives 100 × 1.25 / 4 = 31.25. Math.Max
            // keeps a count of 0 from dividing by zero.
            double part = p.TotalRows > 0 ? (double)p.Rows / p.TotalRows : 0;
            OperationProgress = 100 * (p.Index + part) / Math.Max(1, p.Count);
            // Reports with no table name move only the bar, not the text.
            if (p.Table.Length > 0)
                OperationMessage = $"{verb} {p.Table} ({p.Index + 1} of {p.Count}): {Format.Count(p.Rows)} of {Format.Count(p.TotalRows)} rows";
        });
        try
        {
            // The delegate does the actual writing; this method only shows its state.
            var result = await run(progress, cts.Token);
            lock (_operationLock) OperationBusy = false;
            // Busy is cleared before the outcome is shown, so it cannot be overwritten.
            ShowOutcome(action, pastVerb, result);
        }
        catch (OperationCanceledException)
        {
            lock (_operationLock) OperationBusy = false;
            // The caller's cancel message explains what was left behind.
            ShowOperation(InfoBarSeverity.Warning, action + ": stopped", cancelledMessage);
        }
        catch (Exception ex)
        {
            lock (_operationLock) OperationBusy = false;
            // The exception's message is shown on the card as the error.
            ShowOperation(InfoBarSeverity.Error, action + " failed", ex.Message);
        }
    }

    // The outcome of an export or copy on the card; a capped run marks the card as a preview.
    public void ShowOutcome(string action, string pastVerb, ExportResult result)
    {
        // The card shows the short text first. Details are passed only when some list was cut.
        var (severity, title, message) = Outcome(action, pastVerb, result);
        ShowOperation(severity, title, message, OutcomeDetails(action, pastVerb, result));
        OperationProgress = 100;
        // Set after ShowOperation, because ShowOperation clears it.
        OperationIsPreview = result.RowLimit != null;
    }

    // Severity, title and message for the card after an export or copy.
    internal static (InfoBarSeverity, string, string) Outcome(string action, string pastVerb, ExportResult result) => Outcome(action, pastVerb, result, OutcomeListLimit);

    /// <summary>
    /// Returns the uncut text only when some list exceeds the limit. For example, 5 failed tables
    /// give details, and 3 do not.
    /// </summary>
    internal static string? OutcomeDetails(string action, string pastVerb, ExportResult result)
    {
        bool shortened = result.Failed.Count > OutcomeListLimit || result.Incomplete.Count > OutcomeListLimit || result.Notes.Count > OutcomeListLimit;
        return shortened ? Outcome(action, pastVerb, result, int.MaxValue).Item3 : null;
    }

    /// <summary>
    /// Builds the "done" sentence, then notes for failed tables, incomplete tables and other notes.
    /// The severity and title follow from which of these exist.
    /// </summary>
    private static (InfoBarSeverity, string, string) Outcome(string action, string pastVerb, ExportResult result, int limit)
    {
        // A row limit means an unlicensed preview. The sentence then compares the rows written
        // with the source rows.
        string done = result.RowLimit != null
            ? $"{result.Tables} {(result.Tables == 1 ? "table" : "tables")}, {Format.Count(result.Rows)} of {Format.Count(result.SourceRows)} rows {pastVerb} to {result.Destination} (unlicensed preview). " +
              $"A license key {(pastVerb == "copied" ? "copies" : "exports")} all rows."
            : $"{result.Tables} {(result.Tables == 1 ? "table" : "tables")}, {Format.Count(result.Rows)} rows {pastVerb} to {result.Destination}.";

        string title = result.RowLimit != null ? action + ": done (unlicensed preview)" : action + ": done";
        InfoBarSeverity severity = result.RowLimit != null ? InfoBarSeverity.Informational : InfoBarSeverity.Success;

        // A simulated run reports only the counts and ignores any lists.
        if (result.Simulated)
            return (severity, title, done + " Demo only: nothing was written.");

        var notes = new List<string>();
        // The "more" wording uses the count beyond the limit. With 4 failed tables and a limit of
        // 3, it reads "And 1 more table was not exported."
        if (result.Failed.Count > 0)
            notes.Add(Few(result.Failed, limit, result.Failed.Count - limit == 1 ? "table was not " + pastVerb : "tables were not " + pastVerb));
        if (result.Incomplete.Count > 0)
            notes.Add("Incomplete, rows are missing from this backup:\n" + Few(result.Incomplete, limit, result.Incomplete.Count - limit == 1 ? "incomplete table" : "incomplete tables"));
        if (result.Notes.Count > 0)
            notes.Add(Few(result.Notes, limit, result.Notes.Count - limit == 1 ? "note" : "notes"));

        if (notes.Count == 0)
            return (severity, title, done);

        // Failed tables come first in the title, then incomplete ones, and otherwise "done, with
        // notes".
        string warningTitle = result.Failed.Count > 0 ? $"{action}: {result.Failed.Count} {(result.Failed.Count == 1 ? "table was" : "tables were")} not {pastVerb}"
            : result.Incomplete.Count > 0 ? $"{action}: {result.Incomplete.Count} {(result.Incomplete.Count == 1 ? "table is" : "tables are")} incomplete"
            : action + ": done, with notes";
        // With both, it reads like "Export to CSV: 2 tables were not exported, 1 incomplete".
        if (result.Failed.Count > 0 && result.Incomplete.Count > 0)
            warningTitle += $", {result.Incomplete.Count} incomplete";
        // Any note turns the card into a warning, even for a licensed run.
        return (InfoBarSeverity.Warning, warningTitle, done + "\n" + string.Join("\n", notes));
    }

    /// <summary>
    /// The single entry point for card content. It clears the preview flag, stores the short
    /// message for the toggle and opens the card.
    /// </summary>
    private void ShowOperation(InfoBarSeverity severity, string title, string message, string? details = null)
    {
        OperationIsPreview = false;
        OperationSeverity = severity;
        OperationTitle = title;
        OperationMessage = message;
        _operationShortMessage = message;
        OperationDetails = details;
        OperationExpanded = false; // Always open on the short version.
        OperationOpen = true;
    }

    // A card taller than the space it is placed in would push its button off screen.
    public bool HasOperationDetails => OperationDetails != null;
    /// <summary>
    /// The button caption follows OperationExpanded.
    /// </summary>
    public string OperationDetailsText => OperationExpanded ? "Show less" : "Show all";

    /// <summary>
    /// Swaps the message between the full details and the stored short text. Without details, it
    /// does nothing.
    /// </summary>
    [RelayCommand]
    private void ToggleOperationDetails()
    {
        if (OperationDetails == null)
            return;
        OperationExpanded = !OperationExpanded;
        OperationMessage = OperationExpanded ? OperationDetails : _operationShortMessage;
    }

    /// <summary>
    /// Tied to OperationBusy, which notifies this command when it changes.
    /// </summary>
    private bool CanCancelOperation() => OperationBusy;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation() => _operationCts?.Cancel();

    /// <summary>
    /// Closing the card while a run is busy cancels it. The run's own stopped branch then calls
    /// ShowOperation, which opens the card again with its stopped message.
    /// </summary>
    [RelayCommand]
    private void DismissOperation()
    {
        if (OperationBusy)
            _operationCts?.Cancel();
        OperationOpen = false;
    }

    /// <summary>
    /// Starts Explorer with /select so the backup file is highlighted in its folder. Any failure to
    /// start is ignored.
    /// </summary>
    [RelayCommand]
    private void ShowInFolder()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Path + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch { }
    }
}
