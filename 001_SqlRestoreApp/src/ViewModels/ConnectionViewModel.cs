/*
 * Holds the editable fields of a SQL Server connection dialog and converts them to and from a
 * ConnectionInfo. The constructor seeds the fields from a ConnectionInfo, and ToInfo produces a
 * new one from them. Picking a saved profile copies its values into the fields while a flag is
 * set, and any later edit of server, authentication, user name or database clears that pick. Both
 * commands build a catalog-free connection string from ToInfo, hold IsBusy for their run and
 * report through TestSucceeded and TestResult. Generated change notifications recompute CanTest
 * and CanConfirm and refresh whether the commands can run.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlRestore.App.Models;

namespace SqlRestore.App.ViewModels;

/// <summary>
/// Edits a connection as server / authentication / credentials / database, and tests
/// the combination before it is accepted.
/// </summary>
public partial class ConnectionViewModel : ObservableObject
{
    /// <summary>
    /// The constructor and OnSelectedSavedChanged look up entries by Mode with First, so every
    /// AuthenticationMode that can reach them needs an entry here or First throws
    /// InvalidOperationException.
    /// </summary>
    public static readonly IReadOnlyList<AuthenticationOption> AuthenticationModes =
    [
        new(AuthenticationMode.Windows, "Windows authentication"),
        new(AuthenticationMode.SqlServer, "SQL Server authentication"),
        new(AuthenticationMode.EntraInteractive, "Microsoft Entra ID - interactive (MFA)"),
        new(AuthenticationMode.EntraPassword, "Microsoft Entra ID - password"),
        new(AuthenticationMode.EntraIntegrated, "Microsoft Entra ID - integrated"),
        new(AuthenticationMode.EntraDefault, "Microsoft Entra ID - default credential"),
    ];

    /// <summary>
    /// Called with each profile that RemoveSaved takes out of SavedConnections; what it does with
    /// it is up to the constructor's caller.
    /// </summary>
    private readonly Action<SavedConnection> _forget;
    /// <summary>
    /// Setting this runs OnSelectedSavedChanged and refreshes HasSelectedSaved and whether
    /// RemoveSavedCommand can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedSaved)), NotifyCanExecuteChangedFor(nameof(RemoveSavedCommand))]
    private SavedConnection? _selectedSaved;

    // Set while OnSelectedSavedChanged fills the fields in, so the edit-tracking hooks below ignore
    // the changes that pick a saved profile makes.
    private bool _applyingSaved;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConfirm)), NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _server;

    /// <summary>
    /// ShowUserName feeds CanTest, so switching to Windows can enable Test with an empty user name.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(ShowUserName), nameof(ShowPassword), nameof(CanTest), nameof(CanConfirm)),
     NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private AuthenticationOption _authentication;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConfirm)), NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private string _userName;

    /// <summary>
    /// Password and SavePassword notify nothing else because neither affects CanTest; ToInfo keeps
    /// them only when ShowPassword is true.
    /// </summary>
    [ObservableProperty] private string _password;
    [ObservableProperty] private bool _savePassword;
    /// <summary>
    /// Database gates only confirmation, not testing or loading.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirm))] private string _database;
    [ObservableProperty] private bool _encrypt;
    [ObservableProperty] private bool _trustServerCertificate;
    /// <summary>
    /// ToInfo turns zero or a negative value into 15.
    /// </summary>
    [ObservableProperty] private int _connectTimeout;
    [ObservableProperty] private string? _testResult;
    /// <summary>
    /// Null means no current result; the commands set it to true or false, and picking a saved
    /// profile resets it.
    /// </summary>
    [ObservableProperty] private bool? _testSucceeded;
    /// <summary>
    /// CanTest is false while this is true, so neither command reports it can run during either
    /// one's execution.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTest), nameof(CanConfirm)), NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadDatabasesCommand))]
    private bool _isBusy;

    /// <summary>
    /// Seeded with the incoming database, refilled by LoadDatabases, and given a saved profile's
    /// database at the top when it is missing.
    /// </summary>
    public ObservableCollection<string> Databases { get; } = [];

    public bool RequiresDatabase { get; }

    /// <summary>Servers used before, offered so they don't have to be retyped per operation.</summary>
    public ObservableCollection<string> RecentServers { get; }

    public string Heading { get; init; } = "Connection";
    public string DatabaseLabel { get; init; } = "Database";
    public string OkText { get; init; } = "OK";
    public string? Intro { get; init; }
    public string? DatabaseHint { get; init; }

    /// <summary>Sign-in options saved from earlier operations, by name.</summary>
    public ObservableCollection<SavedConnection> SavedConnections { get; }

    /// <summary>
    /// Derived from the count with no generated notification, so RemoveSaved raises it by hand.
    /// </summary>
    public bool HasSavedConnections => SavedConnections.Count > 0;
    public bool HasSelectedSaved => SelectedSaved is not null;

    partial void OnSelectedSavedChanged(SavedConnection? value)
    {
        // Clearing the selection, by editing or by removal, leaves the fields as they are.
        if (value is null)
            return;
        var info = value.ToInfo();
        // Without the flag, setting Server below would call DeselectSavedIfEdited and clear
        // SelectedSaved partway through applying it; finally resets it even if First throws.
        _applyingSaved = true;
        try
        {
            Server = info.Server;
            Authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
            UserName = info.UserName;
            Password = info.Password ?? "";
            SavePassword = info.SavePassword;
            // A profile's database is applied only when this dialog asks for one, and it is
            // inserted into Databases so the list can show it.
            if (RequiresDatabase && !string.IsNullOrEmpty(info.Database))
            {
                if (!Databases.Contains(info.Database))
                    Databases.Insert(0, info.Database);
                Database = info.Database;
            }
            Encrypt = info.Encrypt;
            TrustServerCertificate = info.TrustServerCertificate;
            ConnectTimeout = info.ConnectTimeout;
        }
        finally
        {
            _applyingSaved = false;
        }
        // Any earlier test result described the previous fields, so it is cleared.
        TestSucceeded = null;
        TestResult = null;
    }

    /// <summary>
    /// Only these four fields detach a saved profile; Password, Encrypt, timeout and the other
    /// settings can change without clearing the selection.
    /// </summary>
    partial void OnServerChanged(string value) => DeselectSavedIfEdited();
    partial void OnAuthenticationChanged(AuthenticationOption value) => DeselectSavedIfEdited();
    partial void OnUserNameChanged(string value) => DeselectSavedIfEdited();
    partial void OnDatabaseChanged(string value) => DeselectSavedIfEdited();

    private void DeselectSavedIfEdited()
    {
        if (!_applyingSaved && SelectedSaved is not null)
            SelectedSaved = null;
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSaved))]
    private void RemoveSaved()
    {
        var saved = SelectedSaved;
        if (saved is null)
            return;
        // The profile is removed locally before the callback, and the selection is then cleared,
        // which also disables this command.
        SavedConnections.Remove(saved);
        _forget(saved);
        SelectedSaved = null;
        OnPropertyChanged(nameof(HasSavedConnections));
    }

    /// <summary>SQL Server, Entra ID interactive and Entra ID password take a user name; Windows and the rest of Entra don't.</summary>
    public bool ShowUserName => Authentication.Mode is AuthenticationMode.SqlServer
        or AuthenticationMode.EntraInteractive or AuthenticationMode.EntraPassword;

    /// <summary>Besides the password itself, remembering one is offered so it doesn't have to be retyped each time the connection is used.</summary>
    public bool ShowPassword => Authentication.Mode is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    /// <summary>
    /// Server "db" with SQL Server authentication and user name "  " gives false; the same values
    /// with Windows authentication give true, since no user name is required.
    /// </summary>
    public bool CanTest => !IsBusy && !string.IsNullOrWhiteSpace(Server) && (!ShowUserName || !string.IsNullOrWhiteSpace(UserName));
    public bool CanConfirm => CanTest && (!RequiresDatabase || !string.IsNullOrWhiteSpace(Database));

    /// <param name="requiresDatabase">True when the operation needs a database (browse / retarget),
    /// false when only a server connection is needed (restore target decides its own database).</param>
    /// <param name="recentServers">Servers used before.</param>
    public ConnectionViewModel(ConnectionInfo info, bool requiresDatabase, IEnumerable<string> recentServers,
        IEnumerable<SavedConnection> savedConnections, Action<SavedConnection> forget)
    {
        // Backing fields are assigned directly, so the generated change hooks, including the
        // deselect hook, do not run during construction.
        RequiresDatabase = requiresDatabase;
        RecentServers = new ObservableCollection<string>(recentServers);
        SavedConnections = new ObservableCollection<SavedConnection>(savedConnections);
        _forget = forget;
        _server = info.Server;
        _authentication = AuthenticationModes.First(a => a.Mode == info.Authentication);
        _userName = info.UserName;
        _password = info.Password ?? "";
        _savePassword = info.SavePassword;
        _database = info.Database;
        _encrypt = info.Encrypt;
        _trustServerCertificate = info.TrustServerCertificate;
        _connectTimeout = info.ConnectTimeout;

        if (!string.IsNullOrEmpty(info.Database))
            Databases.Add(info.Database);

        // Track which saved profile these fields came from, so editing them afterwards
        // takes the selection away.
        _selectedSaved = info.IsConfigured ? SavedConnections.FirstOrDefault(c => c.Matches(info)) : null;
    }

    /// <summary>
    /// Text fields are trimmed, a password is kept only for modes that show one, and Database
    /// becomes "" when none is required.
    /// </summary>
    public ConnectionInfo ToInfo() => new()
    {
        Server = Server.Trim(),
        Authentication = Authentication.Mode,
        UserName = UserName.Trim(),
        Password = ShowPassword ? Password : null,
        SavePassword = SavePassword && ShowPassword,
        Database = RequiresDatabase ? Database.Trim() : "",
        Encrypt = Encrypt,
        TrustServerCertificate = TrustServerCertificate,
        ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
    };

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        TestSucceeded = null;
        TestResult = "Connecting…";
        try
        {
            // Open without a catalog, so a database that does not exist yet (it is created
            // when the backup is restored) can be reported rather than failing the connect.
            var info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString(includeDatabase: false));
            await conn.OpenAsync();
            // The query has no FROM, so it yields one row: version, edition, and DB_ID of the
            // name, which is NULL when no database has that name.
            await using var cmd = new SqlCommand(
                "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), " +
                "DB_ID(@db)", conn);
            // Passing the name as a parameter keeps it out of the SQL text; when Database is ""
            // the third column is ignored below.
            cmd.Parameters.AddWithValue("@db", info.Database);
            await using var reader = await cmd.ExecuteReaderAsync();
            await reader.ReadAsync();
            TestSucceeded = true;
            // With Database "Sales" and no such database, DB_ID is NULL and the note says it will
            // be created; with an empty name no note is added.
            var dbNote = string.IsNullOrWhiteSpace(info.Database)
                ? ""
                : reader.IsDBNull(2) ? $" Database {info.Database} does not exist yet and will be created." : $" Database {info.Database} exists.";
            TestResult = $"Connected to SQL Server {reader.GetString(0)} ({reader.GetString(1)}).{dbNote}";
        }
        catch (Exception ex)
        {
            // Any failure, from the connection string, opening or the query, becomes a false
            // result showing the exception message.
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed attempt still re-enables both commands.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task LoadDatabasesAsync()
    {
        IsBusy = true;
        try
        {
            var info = ToInfo();
            await using var conn = new SqlConnection(info.BuildConnectionString(includeDatabase: false));
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(
                "SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 ORDER BY name", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            // The current value is remembered before the list is cleared and reassigned
            // afterwards, so the choice survives the reload.
            var current = Database;
            Databases.Clear();
            while (await reader.ReadAsync())
                Databases.Add(reader.GetString(0));

            // Keep the typed/loaded database even if it doesn't exist yet (restore can target a new database).
            if (!string.IsNullOrEmpty(current) && !Databases.Contains(current))
                Databases.Insert(0, current);
            Database = current;
            TestSucceeded = true;
            // The count includes a typed name that was inserted though it is not on the server.
            TestResult = $"{Databases.Count} database(s) loaded.";
        }
        catch (Exception ex)
        {
            // If reading fails after the clear, Databases keeps only the rows read so far.
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
