using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace SqlRestore.App.Views;

/// <summary>Non-modal text viewer for the legal notices, so the parent stays usable while it is open.</summary>
public partial class LegalTextWindow : FluentWindow
{
    public LegalTextWindow(string title, string text, bool monospace)
    {
        InitializeComponent();
        Title = title;
        Bar.Title = title;
        Body.Text = text;
        if (monospace)
        {
            // Fallback list of fonts; the first one installed is used.
            Body.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New");
            Body.FontSize = 12;
            // Wider so monospaced lines fit without wrapping.
            Width = 1000;
        }
    }

    /// <summary>Opens the window, parented to the owner when it is loaded; otherwise falls back to an
    /// unowned, centered window.</summary>
    public static void Show(string title, string text, Window? owner, bool monospace = false)
    {
        var dlg = new LegalTextWindow(title, text, monospace);
        if (owner is not null && owner.IsLoaded)
            dlg.Owner = owner;
        else
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.Show();
    }

    void OnCopy(object s, RoutedEventArgs e)
    {
        // The clipboard can be held by another process and throw; the copy is then dropped without
        // a message.
        try { Clipboard.SetText(Body.Text); }
        catch (Exception) { /* clipboard busy */ }
    }

    void OnClose(object s, RoutedEventArgs e) => Close();
}
