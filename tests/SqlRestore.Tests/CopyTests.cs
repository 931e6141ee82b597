using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.App.ViewModels;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;
using SqlServerStandIn;

namespace SqlRestore.Tests;

// Copying tables to SQL Server, against the SQL Server stand-in on a free loopback port.
public sealed class CopyTests : IDisposable
{
    readonly TdsServer _server = new(0, "copier", "Copy#1");
    /// <summary>
    /// One reader over pubs.bak serves as the exporter's row source and as the source of the
    /// expected rows.
    /// </summary>
    readonly TableReader _reader = new(TestData.Path("pubs.bak"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts against a freshly started
    /// server.
    /// </summary>
    public CopyTests() => _server.Start();

    public void Dispose()
    {
        // Pooled connections are cleared before the server goes, so no pooled connection outlives
        // the server it points at.
        SqlConnection.ClearAllPools();
        _server.Dispose();
    }

    ConnectionInfo Info(string password = "Copy#1") => new()
    {
        Server = $"127.0.0.1,{_server.Port}", Authentication = AuthenticationMode.SqlServer, UserName = "copier",
        Password = password, Database = "PubsCopy", Encrypt = false,
    };

    /// <summary>
    /// The connection string leaves the database out, as PubsCopy may not exist yet; the database
    /// name is passed separately.
    /// </summary>
    CopyTarget Target => new(Info().BuildConnectionString(includeDatabase: false), Info().Server, "PubsCopy");

    /// <summary>
    /// Opens the first set of pubs.bak and returns the named tables in the order given; Single
    /// throws if a name is missing.
    /// </summary>
    static async Task<(BackupSetSummary Set, List<TableInfo> Tables)> Pubs(params string[] names)
    {
        var set = (await new BackupInspector().OpenAsync(TestData.Path("pubs.bak"))).Sets[0];
        return (set, names.Select(n => set.Tables.Single(t => t.Name == n)).ToList());
    }

    Task<List<object?[]>> Rows(BackupSetSummary set, TableInfo table) => TestData.Rows(_reader, set, table.Name);

    /// <summary>
    /// Connects without a database and then switches, so a call with "master" works before PubsCopy
    /// exists.
    /// </summary>
    async Task<List<object?[]>> Sql(string sql, string database = "PubsCopy")
    {
        await using var connection = new SqlConnection(Info().BuildConnectionString(includeDatabase: false));
        await connection.OpenAsync();
        await connection.ChangeDatabaseAsync(database);
        await using var reader = await new SqlCommand(sql, connection).ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row!);
            // DBNull becomes null, matching how TestData.Rows gives nulls, so whole rows can be
            // compared with Assert.Equal.
            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
        }
        return rows;
    }

    [Fact]
    public async Task UnlicensedCopyWritesEachTableUnderItsPreviewName()
    {
        var (set, tables) = await Pubs("authors", "titles", "discounts", "employee", "pub_info");
        ITableExportService exporter = new EngineExportService(_reader, () => false);

        var result = await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Append);

        Assert.Empty(result.Failed);
        // The tuple also asserts a RowLimit of 1000; the full row comparison below passes only
        // because each of these pubs tables has fewer rows than that.
        Assert.Equal((5, tables.Sum(t => t.RowCount), 1000), (result.Tables, result.Rows, result.RowLimit));
        foreach (var table in tables)
            Assert.Equal(await Rows(set, table), await Sql("SELECT * FROM " + LicenseRules.PreviewTable(table).FullName));
    }

    [Fact]
    public async Task AddRowsFailsATableWhoseKeysAreThereAlreadyAndLeavesIt()
    {
        var (set, tables) = await Pubs("authors", "publishers");
        ITableExportService exporter = new EngineExportService(_reader, () => false);
        // A first copy puts authors in place, so the second Append sends keys that are already
        // there.
        await exporter.CopyToServerAsync(set, [tables[0]], Target, ExistingTableMode.Append);

        var append = await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Append);

        // The constraint name ends in 16 hex digits generated by the server, so a regex matches
        // the message; the failure names the source table dbo.authors while the server text names
        // dbo.authors_preview.
        Assert.Matches(@"^dbo\.authors was not copied: Violation of PRIMARY KEY constraint 'PK__authors___[0-9A-F]{16}'\. " +
            @"Cannot insert duplicate key in object 'dbo\.authors_preview'\. The duplicate key value is \(172-32-1176\)\.$", Assert.Single(append.Failed));
        // authors_preview still holds exactly one copy of each row, so none of the failed append's
        // rows stayed behind, while publishers was copied in the same call.
        Assert.Equal(await Rows(set, tables[0]), await Sql("SELECT * FROM dbo.authors_preview"));
        Assert.Equal(await Rows(set, tables[1]), await Sql("SELECT * FROM dbo.publishers_preview"));
    }

    [Fact]
    public async Task ReplaceRowsEmptiesTheTableAndKeepsItsKey()
    {
        var (set, tables) = await Pubs("authors");
        ITableExportService exporter = new EngineExportService(_reader, () => false);
        await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Append);

        var replace = await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Replace);

        Assert.Empty(replace.Failed);
        Assert.Equal(await Rows(set, tables[0]), await Sql("SELECT * FROM dbo.authors_preview"));
        // A further Append must again hit a primary-key violation, which shows Replace kept the
        // table's key and did not drop and recreate it without one.
        Assert.Contains("Violation of PRIMARY KEY", Assert.Single((await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Append)).Failed));
    }

    [Fact]
    public async Task ATableOfAnotherShapeFailsUnderBothChoicesAndIsLeftAsItWas()
    {
        var (set, tables) = await Pubs("titles");
        ITableExportService exporter = new EngineExportService(_reader, () => false);
        await Sql("CREATE DATABASE [PubsCopy]", "master");
        await Sql("CREATE TABLE dbo.titles_preview ([title_id] int NOT NULL)");
        // The reason compares the target table's column count, 1, with the backup table's, 10.
        const string reason = "the target table has 1 columns, the backup's table 10.";

        var existing = await exporter.ExistingTablesAsync(tables, Target);
        var problem = Assert.Single(await exporter.IncompatibleTablesAsync(existing, Target));
        var append = await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Append);
        var replace = await exporter.CopyToServerAsync(set, tables, Target, ExistingTableMode.Replace);

        Assert.Equal(("titles", reason), (problem.Table.Name, problem.Reason));
        Assert.Equal("dbo.titles was not copied: " + reason, Assert.Single(append.Failed));
        Assert.Equal("dbo.titles was not copied: " + reason, Assert.Single(replace.Failed));
        // Asked again after both copies, the same reason comes back, so neither Append nor Replace
        // changed the table's shape.
        Assert.Equal(reason, Assert.Single(await exporter.IncompatibleTablesAsync(existing, Target)).Reason);
    }

    // Gives a table's first row, then fails as an unreadable backup would.
    sealed class FailingReader(ITableReader inner) : ITableReader
    {
        public async IAsyncEnumerable<object?[]> ReadRowsAsync(BackupSetSummary set, TableInfo table, int? maxRows = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var row in inner.ReadRowsAsync(set, table, maxRows, cancellationToken))
            {
                yield return row;
                // Thrown after the first yield, when the consumer asks for the second row.
                throw new IOException("A page could not be read.");
            }
        }
    }

    [Fact]
    public async Task AFailedCopyLeavesTheTargetTableAsItWas()
    {
        var (set, tables) = await Pubs("authors");
        // A good first copy fills authors_preview, so the failing Replace has rows it could lose.
        await new EngineExportService(_reader, () => false).CopyToServerAsync(set, tables, Target, ExistingTableMode.Append);

        var result = await new EngineExportService(new FailingReader(_reader), () => false)
            .CopyToServerAsync(set, tables, Target, ExistingTableMode.Replace);

        // The failure text is the IOException's message, prefixed with the source table's name.
        Assert.Equal("dbo.authors was not copied: A page could not be read.", Assert.Single(result.Failed));
        // The table still holds the first copy's rows, so the failing Replace's emptying and its
        // partial rows were both undone.
        Assert.Equal(await Rows(set, tables[0]), await Sql("SELECT * FROM dbo.authors_preview"));
    }

    [Fact]
    public async Task ConnectionDialogTestsTheConnectionAndListsTheDatabases()
    {
        await Sql("CREATE DATABASE [Sales]", "master");
        // requiresDatabase is true and the target database is PubsCopy, which no statement here
        // has created.
        var dialog = new ConnectionViewModel(Info(), requiresDatabase: true, [], [], _ => { });

        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Connected to SQL Server 16.0.1000.6 (Stand-in Edition). Database PubsCopy does not exist yet and will be created.", dialog.TestResult);
        await dialog.LoadDatabasesCommand.ExecuteAsync(null);
        Assert.Equal(["PubsCopy", "Sales"], dialog.Databases);

        // Changing the password on the dialog alone is enough for the next test to log in with it
        // and fail.
        dialog.Password = "wrong";
        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal((false, "Login failed for user 'copier'."), (dialog.TestSucceeded, dialog.TestResult));
    }
}
