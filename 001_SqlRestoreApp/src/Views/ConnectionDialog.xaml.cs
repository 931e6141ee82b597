/*
 * Modal or modeless dialog that gathers SQL Server connection details, built around a
 * ConnectionViewModel. CreateCopyTarget configures that view model for copying picked tables. It
 * starts from the main view model's last target, the recent servers and the saved connections, and
 * sets copy-specific texts. ShowAsync and ShowModeless both build on it. Ok and Cancel set
 * DialogResult, which decides whether ShowAsync returns ToInfo or null.
 */
using System.Windows;
using SqlRestore.App.Models;
using SqlRestore.App.ViewModels;
using Wpf.Ui.Controls;

namespace SqlRestore.App.Views;

/// <summary>Connection details for a copy into a SQL Server database.</summary>
public partial class ConnectionDialog : FluentWindow
{
    ConnectionDialog(ConnectionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public ConnectionViewModel ViewModel => (ConnectionViewModel)DataContext;

    /// <summary>Connection view model for copying the stored backup's tables into another SQL Server
    /// database — shared by the dialog and the window.</summary>
    public static ConnectionViewModel CreateCopyTarget(MainViewModel main, string suggestedDatabase, int tableCount)
    {
        var s = main.Settings;
        // Saved connections are offered only while RememberConnections is on. Otherwise the list
        // is empty.
        var connections = s.RememberConnections ? s.SavedConnections : [];
        // A new ConnectionInfo is used when there is no last target.
        var target = main.LastTarget() ?? new ConnectionInfo();
        if (string.IsNullOrWhiteSpace(target.Database))
            target.Database = suggestedDatabase;
        return new ConnectionViewModel(target, requiresDatabase: true, s.RecentServers, connections,
            main.ForgetConnection)
        {
            Heading = "Copy to SQL Server",
            Intro = tableCount == 1
                ? "The rows of the picked table are copied into a database on this server. A table that does not exist there is created."
                : $"The rows of the {tableCount} picked tables are copied into a database on this server. Tables that do not exist there are created.",
            DatabaseLabel = "Target database",
            DatabaseHint = "An existing database, or a new name: the database is then created.",
            OkText = "Copy",
        };
    }

    public static Task<ConnectionInfo?> ShowAsync(Window? owner, MainViewModel main, string suggestedDatabase)
    {
        // Pre-fill the last target connection; an empty database takes the suggested one.
        int count = (main.CurrentPage as BackupViewModel)?.PickedCount ?? 0;
        var vm = CreateCopyTarget(main, suggestedDatabase, count);
        var dlg = new ConnectionDialog(vm) { Owner = owner };
        // ShowDialog blocks, so the Task is complete on return. ToInfo is read only after OK, and
        // otherwise the result is null.
        return Task.FromResult(dlg.ShowDialog() == true ? vm.ToInfo() : null);
    }

    /// <summary>Opens the dialog non-modally.</summary>
    internal static ConnectionDialog ShowModeless(Window? owner, ConnectionViewModel vm)
    {
        var dlg = new ConnectionDialog(vm) { Owner = owner };
        dlg.Show();
        return dlg;
    }

    void Ok_Click(object s, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    void Cancel_Click(object s, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
