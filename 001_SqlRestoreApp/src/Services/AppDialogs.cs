/*
 * Implements IAppDialogs by handing most requests to DialogService, ConnectionDialog and
 * CertificateDialog, and builds two three-button message boxes of its own. Each of those boxes
 * maps its result onto an enum: primary, secondary, and any other result (the close button or a
 * dismissal) onto the cancel or close choice. The wording of the existing-tables question is built
 * by a separate public static method, so the text can be produced without showing a dialog.
 */
using System.Windows;
using SqlRestore.App.ViewModels;
using SqlRestore.App.Views;

namespace SqlRestore.App.Services;

/// <summary>The actual dialogs. The wording and the common dialog live in
/// <see cref="DialogService"/>.</summary>
public sealed class AppDialogs : IAppDialogs
{
    /// <summary>
    /// Entries alternate between a display name and a pattern, separated by "|". The first entry
    /// matches both .bak and .trn, and the second matches any file.
    /// </summary>
    public const string BackupFilter = "Backup files (*.bak;*.trn)|*.bak;*.trn|All files (*.*)|*.*";

    public string? PickBackupFile() => DialogService.OpenFile(BackupFilter, null);

    public string? PickExportFolder(string? initialFolder)
        => DialogService.OpenFolder("Export to CSV: choose a folder", initialFolder);

    /// <summary>
    /// The owner is the view model's window, or else the application's main window. The ! operator
    /// changes no value at run time, so if both are null, null is what gets passed.
    /// </summary>
    public Task<Models.ConnectionInfo?> PickCopyTargetAsync(MainViewModel main, string suggestedDatabase)
        => ConnectionDialog.ShowAsync((main.Owner ?? Application.Current?.MainWindow)!, main, suggestedDatabase);

    public Task ShowErrorAsync(string title, string message) => DialogService.ShowErrorAsync(title, message);

    public Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText = "Cancel")
        => DialogService.ConfirmAsync(title, message, primaryText, closeText);

    public Task<LoadedCertificate?> PickCertificateAsync(string? requiredThumbprint)
        => CertificateDialog.ShowAsync(Application.Current?.MainWindow, requiredThumbprint);

    public async Task<ExistingTablesChoice> AskExistingTablesAsync(
        IReadOnlyList<string> tables,
        string target,
        IReadOnlyList<string>? incompatible = null)
    {
        // One table gives a singular title, while several give a count, e.g. "3 tables exist
        // already".
        var dialog = new Wpf.Ui.Controls.MessageBox
        {
            Title = tables.Count == 1 ? "The table exists already" : $"{tables.Count} tables exist already",
            Content = new System.Windows.Controls.TextBlock
                { Text = ExistingTablesMessage(tables, target, incompatible), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 480 },
            PrimaryButtonText = "Add rows",
            SecondaryButtonText = "Replace rows",
            CloseButtonText = "Cancel",
        };
        var result = await DialogService.Named(dialog).ShowDialogAsync();
        // Close, and any other result, counts as Cancel, so dismissing the box never changes data.
        return result switch
        {
            Wpf.Ui.Controls.MessageBoxResult.Primary => ExistingTablesChoice.Append,
            Wpf.Ui.Controls.MessageBoxResult.Secondary => ExistingTablesChoice.Replace,
            _ => ExistingTablesChoice.Cancel,
        };
    }

    /// <summary>The text of the question, with the tables listed by name (up to ten, then a count).</summary>
    public static string ExistingTablesMessage(
        IReadOnlyList<string> tables,
        string target,
        IReadOnlyList<string>? incompatible = null)
    {
        // At most ten names are listed, each on its own bulleted line.
        var list = string.Join("\n", tables.Take(10).Select(t => "•  " + t));
        // For example, 13 tables list the first ten and then "… and 3 more".
        if (tables.Count > 10) list += $"\n•  … and {tables.Count - 10} more";
        var text = $"{(tables.Count == 1 ? "This table exists" : "These tables exist")} in {target} already:\n\n{list}\n\n";
        // The property pattern matches only a non-null list with at least one entry, so a null or
        // empty list leaves this paragraph out.
        if (incompatible is { Count: > 0 })
        {
            // Incompatible tables are capped at six; for example, 8 give six names and then "… and
            // 2 more".
            var names = string.Join("\n", incompatible.Take(6).Select(t => "•  " + t));
            if (incompatible.Count > 6) names += $"\n•  … and {incompatible.Count - 6} more";
            // The verbs follow the count: "This one does … is" for one table, "These 3 do … are"
            // for three.
            text += $"{(incompatible.Count == 1 ? "This one does" : $"These {incompatible.Count} do")} not fit the rows of the backup and {(incompatible.Count == 1 ? "is" : "are")} not copied either way:\n\n{names}\n\n";
        }
        return text
            + "Add rows keeps the rows that are there and adds the rows of the backup; when a row with the "
            + "same key is there already, that table fails and is left as it was. Replace rows empties each "
            + "of them first and then copies the rows of the backup. Tables that do not exist yet are "
            + "created either way.";
    }

    public async Task<LicensePromptChoice> LicensePromptAsync(string title, string message, string closeText = "Close")
    {
        var dialog = new Wpf.Ui.Controls.MessageBox
        {
            Title = title,
            Content = new System.Windows.Controls.TextBlock { Text = message, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 460 },
            PrimaryButtonText = "Buy a license",
            SecondaryButtonText = "Enter license key",
            CloseButtonText = closeText,
        };
        var result = await DialogService.Named(dialog).ShowDialogAsync();
        // The primary button leads to Buy, the secondary to EnterKey, and anything else to Close.
        return result switch
        {
            Wpf.Ui.Controls.MessageBoxResult.Primary => LicensePromptChoice.Buy,
            Wpf.Ui.Controls.MessageBoxResult.Secondary => LicensePromptChoice.EnterKey,
            _ => LicensePromptChoice.Close,
        };
    }
}
