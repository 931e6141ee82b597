using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace SqlRestore.App.Services;

/// <summary>The common dialogs and the message boxes, with their wording.</summary>
public static class DialogService
{
    /// <summary>The chosen file, or null when the user cancelled.</summary>
    public static string? OpenFile(string filter, string? initialFolder)
    {
        var dialog = new OpenFileDialog { Filter = filter, InitialDirectory = initialFolder ?? "" };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }

    public static string? OpenFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialFolder ?? "" };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FolderName : null;
    }

    public static Task ShowErrorAsync(string title, string message) =>
        Named(new MessageBox { Title = title, Content = Text(message), CloseButtonText = "Close" }).ShowDialogAsync();

    /// <summary>True only when the user picks <paramref name="primaryText"/>.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText = "Cancel")
    {
        var dialog = new MessageBox { Title = title, Content = Text(message), PrimaryButtonText = primaryText, CloseButtonText = closeText };
        return await Named(dialog).ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary;
    }

    /// <summary>Gives the dialog its title as its accessible name, so a screen reader announces what it asks.</summary>
    public static MessageBox Named(MessageBox dialog)
    {
        AutomationProperties.SetName(dialog, dialog.Title);
        return dialog;
    }

    private static TextBlock Text(string message) => new() { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
}
