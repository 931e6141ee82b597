using SqlRestore.App.Services.Fakes;
using SqlRestore.Core.Crypto;
using SqlRestore.Core.Inspection;

namespace SqlRestore.App.Services;

/// <summary>What reads the backups and writes their tables: the real engine or the demo engine.</summary>
public sealed record Engine(IBackupInspector Inspector, ITableReader Reader, ITableExportService Exporter,
    bool IsFake, string Description);

/// <summary>Builds the engine the app runs on; SQLRESTORE_FAKE=1 picks the demo engine.</summary>
public static class InspectorFactory
{
    public static bool FakeRequested => IsFakeSetting(Environment.GetEnvironmentVariable("SQLRESTORE_FAKE"));

    public static bool IsFakeSetting(string? value) => value == "1";

    /// <param name="certificates">The loaded certificates the real engine decrypts with.</param>
    /// <param name="thumbprints">The saved certificates' thumbprints, which are all the demo engine looks at.</param>
    /// <param name="isLicensed">Asked on every export, so a licence entered later lifts the cap.</param>
    public static Engine Create(string? fakeSetting, IReadOnlyList<CertificateKey> certificates,
        IReadOnlyList<string> thumbprints, Func<bool> isLicensed)
    {
        if (IsFakeSetting(fakeSetting))
        {
            var fakeReader = new FakeTableReader();
            return new Engine(new FakeBackupInspector(thumbprints), fakeReader,
                new FakeTableExportService(fakeReader, isLicensed), true,
                "Demo mode (SQLRESTORE_FAKE=1): every backup opens as the same made-up sample database, and nothing is written.");
        }

        var reader = new TableReader(null, certificates);
        return new Engine(new BackupInspector(certificates), reader, new EngineExportService(reader, isLicensed), false,
            $"{AppInfo.ProductName} engine, {certificates.Count} certificate(s)");
    }
}
