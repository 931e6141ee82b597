/*
 * Tests the licensing code end to end against a LicenseService on loopback, whose log the tests
 * read to see which requests arrived. The constructor finds a free port and starts the service
 * there. Each Manager() call builds a fresh manager over the same license.json in a per-instance
 * temporary folder, so a second manager reloads what the first one saved. Dispose stops the
 * service and deletes that folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using SqlRestore.Core.Export;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;
using SqlRestore.Stubs;

namespace SqlRestore.Tests;

/// <summary>The licensing code against the licence service stand-in, on a free loopback port.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("license").FullName;
    private readonly StringWriter log = new();
    private readonly LicenseService service;
    private readonly string url;

    public LicenseServiceTests()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            // Port 0 lets the operating system choose a free port; the probe is disposed before
            // the service binds it.
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        // The service writes to log, so an empty log means no request reached it.
        service = new LicenseService(port, log);
        url = $"http://127.0.0.1:{port}/api";
    }

    public void Dispose()
    {
        service.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private LicenseManager Manager() =>
        new(new LicenseStore(Path.Combine(folder, "license.json")), new LicenseClient(url), "1.0.0");

    [Fact]
    public async Task UnknownKeyEndsInvalidSavedAndExportsStayCapped()
    {
        var manager = Manager();
        // A GUID is well-formed, but the service does not know this key, so the answer is Invalid.
        Assert.Equal(LicenseStatus.Invalid, await manager.ApplyKeyAsync(Guid.NewGuid().ToString()));
        Assert.Contains(LicenseService.UnknownKey, manager.StatusText);

        // A second manager over the same file shows that the status and its message were saved.
        var reloaded = Manager();
        Assert.Equal(LicenseStatus.Invalid, reloaded.Status);
        Assert.Equal(manager.StatusText, reloaded.StatusText);
        Assert.False(reloaded.IsAllowed);

        // Not allowed, so every read goes through the engine's cap; the source repeats titles' rows
        // without end, so only the cap stops the export.
        var set = (await new BackupInspector().OpenAsync(TestData.Path("pubs.bak"))).Sets.Single();
        var reader = new RowLimitedReader(new Endless(new TableReader(TestData.Path("pubs.bak"))), LicenseRules.UnlicensedRowLimit);
        // Since Endless never runs out, the row count the export returns can only come from the
        // cap in RowLimitedReader.
        Assert.Equal(1000, await CsvExporter.ExportAsync(reader, set, set.Tables.First(t => t.Name == "titles"), Stream.Null));
    }

    [Fact]
    public void AnUnreadableLicenseFileIsNotAFirstStart()
    {
        // Malformed JSON makes the file exist but be unreadable.
        File.WriteAllText(Path.Combine(folder, "license.json"), "{ not json");
        var manager = Manager();
        Assert.True(manager.State.Unreadable);
        Assert.False(manager.ShouldWelcome);
    }

    [Fact]
    public async Task KeyThatIsNoGuidIsRefusedBeforeTheServiceIsAsked()
    {
        var manager = Manager();
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ApplyKeyAsync("SQLRESTORE-PRO-2026"));
        Assert.False(manager.State.HasKey);
        // The empty log shows the key was refused before any request was sent.
        Assert.Equal("", log.ToString());
    }

    [Fact]
    public async Task StoppedServiceLeavesTheLastAnswerAndSaysSo()
    {
        var manager = Manager();
        await manager.ApplyKeyAsync(Guid.NewGuid().ToString());
        var answered = manager.State.LastValidatedUtc;
        // Stopping the service here makes the next validation fail to connect.
        service.Dispose();

        Assert.Equal(LicenseStatus.Invalid, await manager.ValidateAsync());
        // A failed connection is not an answer, so the time of the last validation stays the same.
        Assert.Equal(answered, manager.State.LastValidatedUtc);
        Assert.StartsWith("License service not reachable", manager.State.Message);
    }

    [Fact]
    public async Task AppStartIsLoggedAndRefused()
    {
        using var reporter = new AppStartReporter(url);
        var installId = Guid.NewGuid();
        Assert.False(await reporter.ReportAsync(AppStartReport.ForThisComputer("1.0.0", installId, null, DateTime.UtcNow)));
        // The install id in the log shows that the refused report still reached the service.
        Assert.Contains(installId.ToString(), log.ToString());
    }

    /// <summary>The inner reader's rows over and over, whatever maxRows asks.</summary>
    private sealed class Endless(ITableReader inner) : ITableReader
    {
        public async IAsyncEnumerable<object?[]> ReadRowsAsync(BackupSetSummary set, TableInfo table, int? maxRows = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Each pass restarts the inner read with maxRows null, so only the consumer ends the
            // sequence.
            while (true)
                await foreach (var row in inner.ReadRowsAsync(set, table, null, cancellationToken))
                    yield return row;
        }
    }
}
