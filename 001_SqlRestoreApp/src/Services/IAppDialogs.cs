/*
 * Declares the dialogs a view-model can ask for. The file and folder pickers return at once; the
 * rest return tasks, so a view-model awaits the user's answer. Answers come back as a bool, an
 * enum or a nullable result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SqlRestore.App.Models;
using SqlRestore.App.ViewModels;

namespace SqlRestore.App.Services;

/// <summary>The dialogs the view-models ask for, kept behind an interface so they never touch
/// a window themselves.</summary>
public interface IAppDialogs
{
    string? PickBackupFile();
    string? PickExportFolder(string? initialFolder);
    Task<ConnectionInfo?> PickCopyTargetAsync(MainViewModel main, string suggestedDatabase);
    Task ShowErrorAsync(string title, string message);
    Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText = "Cancel");
    Task<LicensePromptChoice> LicensePromptAsync(string title, string message, string closeText = "Close");
    /// <summary>
    /// incompatible defaults to null, so a caller with no incompatible tables can leave it out.
    /// </summary>
    Task<ExistingTablesChoice> AskExistingTablesAsync(IReadOnlyList<string> tables, string target, IReadOnlyList<string>? incompatible = null);
    Task<LoadedCertificate?> PickCertificateAsync(string? requiredThumbprint);
}
