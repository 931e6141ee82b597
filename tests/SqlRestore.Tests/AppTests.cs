using SqlRestore.App.Models;
using SqlRestore.App.Services;
using SqlRestore.App.Services.Fakes;
using SqlRestore.App.ViewModels;
using SqlRestore.Core.Inspection;
using SqlRestore.Core.Licensing;

namespace SqlRestore.Tests;

// The app's jobs that run without WPF. The settings folder is pointed at a temp folder for the whole
// class, since the update banner and the settings store write settings.json there.
public sealed class AppTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("sqlrestore-app-").FullName;

    public AppTests() => Environment.SetEnvironmentVariable("SQLRESTORE_SETTINGS_FOLDER", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SQLRESTORE_SETTINGS_FOLDER", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void StartPicksTheEngineAndReadsSettingsFromTheOverriddenFolder()
    {
        Assert.True(SettingsStore.IsOverridden);
        Assert.Equal(_folder, SettingsStore.Folder);
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ not json");
        Assert.Equal("System", SettingsStore.Load().Theme);

        var settings = new AppSettings { Theme = "Dark", RecentBackups = [new RecentBackup { Path = "a.bak" }] };
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();
        Assert.Equal("Dark", loaded.Theme);
        Assert.Equal("a.bak", Assert.Single(loaded.RecentBackups).Path);

        Assert.False(InspectorFactory.Create(null, [], [], () => false).IsFake);
        Assert.False(InspectorFactory.IsFakeSetting("0"));
        var demo = InspectorFactory.Create("1", [], [], () => false);
        Assert.True(demo.IsFake);
        Assert.IsType<FakeBackupInspector>(demo.Inspector);
    }

    [Fact]
    public async Task OpenBackupListsSetsTablesAndPreviewRows()
    {
        var engine = InspectorFactory.Create(null, [], [], () => false);
        var summary = await engine.Inspector.OpenAsync(TestData.Path("pubs.bak"));
        var set = Assert.Single(summary.Sets);
        Assert.Equal(BackupKind.Full, set.Kind);
        Assert.Equal(18, set.Tables.Count);
        Assert.Equal(18, (await TestData.Rows(engine.Reader, set, "titles")).Count);
    }

    [Fact]
    public async Task UnlicensedCsvExportWritesTheFirstThousandRowsUnderThePreviewName()
    {
        var reader = new FakeTableReader(TimeSpan.Zero);
        ITableExportService exporter = new EngineExportService(reader, () => false);
        var set = (await new FakeBackupInspector(TimeSpan.Zero).OpenAsync("demo.bak")).Sets[0];
        var customers = set.Tables.First(t => t.Name == "Customers");
        var broken = customers with { Name = "Broken", CanReadRows = false, Unsupported = "Not readable." };

        var result = await exporter.ExportCsvAsync(set, [customers, broken], _folder);

        var file = Path.Combine(_folder, exporter.CsvFileName(customers));
        Assert.Equal("dbo.Customers (first 1000 rows - unlicensed).csv", Path.GetFileName(file));
        Assert.Equal(1001, File.ReadAllLines(file).Length);
        Assert.Equal((1, 1000L, 1000, customers.RowCount), (result.Tables, result.Rows, result.RowLimit, result.SourceRows));
        Assert.Contains("dbo.Broken was not exported", Assert.Single(result.Failed));
        Assert.Contains("1 table, 1,000 of 1,284,512 rows exported", BackupViewModel.Outcome("Export to CSV", "exported", result).Item3);
    }

    [Fact]
    public async Task DifferentialCombinesWithItsFullBackup()
    {
        var engine = InspectorFactory.Create(null, [], [], () => false);
        var differential = (await engine.Inspector.OpenAsync(TestData.Path("differential/RestoreTimeClean2.bak"))).Sets[0];
        Assert.Equal(BackupKind.Differential, differential.Kind);
        var full = Assert.Single(await engine.Inspector.FindBaseAsync(differential));
        var merged = await engine.Inspector.CombineAsync(full, differential);
        Assert.Equal(BackupKind.FullWithDifferential, merged.Kind);
        Assert.Equal(differential.BackupPath, merged.DifferentialPath);
        Assert.NotEmpty(await TestData.Rows(engine.Reader, merged, "steps"));
    }

    [Fact]
    public async Task DemoEngineCombinesAndSimulatesACappedExport()
    {
        var demo = InspectorFactory.Create("1", [], [], () => false);
        var sets = (await ((FakeBackupInspector)demo.Inspector).OpenAsync("SalesDb_multi.bak")).Sets;
        var full = Assert.Single(await demo.Inspector.FindBaseAsync(sets[1]));
        Assert.Equal(BackupKind.FullWithDifferential, (await demo.Inspector.CombineAsync(full, sets[1])).Kind);

        var exporter = new FakeTableExportService(demo.Reader, TimeSpan.Zero, () => false);
        var result = await exporter.ExportCsvAsync(sets[0], sets[0].Tables.Take(2).ToList(), _folder);
        Assert.True(result.Simulated);
        Assert.Equal((2, 2000L, 1000), (result.Tables, result.Rows, result.RowLimit));
        Assert.Empty(Directory.GetFiles(_folder, "*.csv"));
    }

    [Fact]
    public void CertificateDialogSaysWhenThePasswordIsWrong()
    {
        var dialog = new CertificateDialogViewModel(null)
        {
            CertificatePath = TestData.Path("certificate/MyServerCert.cer"),
            Password = "wrong",
        };
        Assert.Equal(TestData.Path("certificate/MyServerCert.pvk"), dialog.PrivateKeyPath);
        Assert.False(dialog.TryAdd());
        Assert.Equal("The password is wrong for this private key file.", dialog.Error);
    }

    [Fact]
    public async Task UnlicensedUseShowsTheBannerAndAsksBeforeAPreview()
    {
        var dialogs = new Dialogs();
        var manager = new LicenseManager(new LicenseStore(Path.Combine(_folder, "license.json")),
            new LicenseClient("http://127.0.0.1:9"), "1.0");
        var license = new LicenseViewModel(manager, () => { }, dialogs);

        Assert.Equal(LicenseStatus.NotLicensed, license.Status);
        Assert.True(license.ShowBanner);
        Assert.False(await license.RequireAsync("Copying data out of the preview"));
        Assert.True(await license.ConfirmPreviewAsync(1000));
        Assert.True(await license.ConfirmPreviewAsync(1000));
        Assert.Equal(2, dialogs.Prompts);

        license.KeyInput = "not a key";
        await license.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("A license key looks like 12345678-1234-1234-1234-123456789abc.", license.LastResult);
        Assert.False(license.IsAllowed);
    }

    [Fact]
    public async Task FakeUpdateIsOfferedDownloadedAndReadyToRestart()
    {
        var settings = new AppSettings();
        var banner = new UpdateBannerViewModel(new FakeUpdateService(), settings);
        await banner.CheckAsync(userInitiated: false);
        Assert.True(banner.CanUpdate);
        Assert.NotNull(settings.LastUpdateCheck);
        await banner.UpdateNowCommand.ExecuteAsync(null);
        Assert.True(banner.CanRestart);
        banner.RestartCommand.Execute(null);
    }

    [Fact]
    public async Task UninstalledCopySaysUpdatesAreUnsupported()
    {
        var service = new VelopackUpdateService(null, false);
        Assert.False(service.IsSupported);
        Assert.Null(await service.CheckAsync(null, default));
        var banner = new UpdateBannerViewModel(service, new AppSettings());
        await banner.CheckAsync(userInitiated: true);
        Assert.Equal((UpdateState.Hidden, "Updates not available"), (banner.State, banner.Title));
        Assert.Equal(service.UnsupportedReason, banner.Message);
    }

    [Fact]
    public async Task LaterDuringADownloadLeavesTheBannerClosed()
    {
        var banner = new UpdateBannerViewModel(new FakeUpdateService(), new AppSettings());
        await banner.CheckAsync(userInitiated: false);
        var download = banner.UpdateNowCommand.ExecuteAsync(null);
        banner.LaterCommand.Execute(null);
        await download;
        Assert.Equal((false, UpdateState.Hidden), (banner.IsOpen, banner.State));
    }

    [Fact]
    public void AnUpdateFeedWithoutTlsFallsBackToTheDefaultFeed()
    {
        Assert.Equal("https://updates.example.org/feed", new VelopackUpdateService(" https://updates.example.org/feed", false).FeedUrl);
        Assert.Equal(VelopackUpdateService.DefaultFeedUrl, new VelopackUpdateService("http://updates.example.org/feed", false).FeedUrl);
    }

    sealed class Dialogs : IAppDialogs
    {
        public int Prompts;
        public string? PickBackupFile() => null;
        public string? PickExportFolder(string? initialFolder) => null;
        public Task<ConnectionInfo?> PickCopyTargetAsync(MainViewModel main, string suggestedDatabase) => Task.FromResult<ConnectionInfo?>(null);
        public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText = "Cancel") => Task.FromResult(false);
        public Task<LicensePromptChoice> LicensePromptAsync(string title, string message, string closeText = "Close")
        {
            Prompts++;
            return Task.FromResult(LicensePromptChoice.Close);
        }
        public Task<ExistingTablesChoice> AskExistingTablesAsync(IReadOnlyList<string> tables, string target, IReadOnlyList<string>? incompatible = null) =>
            Task.FromResult(ExistingTablesChoice.Cancel);
        public Task<LoadedCertificate?> PickCertificateAsync(string? requiredThumbprint) => Task.FromResult<LoadedCertificate?>(null);
    }
}
