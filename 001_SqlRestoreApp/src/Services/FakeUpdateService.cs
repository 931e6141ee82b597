namespace SqlRestore.App.Services;

/// <summary>
/// Stands in for Velopack during `--fake`, and whenever UI tests need to exercise the
/// update flow deterministically: a newer version is always offered, downloads take a
/// couple of seconds, and nothing is ever actually installed.
/// </summary>
public sealed class FakeUpdateService : IUpdateService
{
    public bool IsSupported => true;

    public string? UnsupportedReason => null;

    public string CurrentVersion => AppVersion.Current;

    public Task<UpdateCheckResult?> CheckAsync(string? skipVersion, CancellationToken ct)
    {
        var version = new Version(0, 1, 0);
        // Only the part before '-' is parsed, so a prerelease such as "0.4.2-beta" yields 0.4.2;
        // unparseable versions fall back to 0.1.0.
        if (Version.TryParse(AppVersion.Current.Split('-')[0], out var parsed))
        {
            version = parsed;
        }

        // Always one minor step up, with build reset: 0.4.2 becomes 0.5.0; skipVersion is ignored,
        // so the offer never goes away.
        var next = new Version(version.Major, version.Minor + 1, 0);
        return Task.FromResult<UpdateCheckResult?>(new()
        {
            Version = next.ToString(),
            ReleaseNotes = "## What's new\n\n- Simulated update for testing the update experience.\n- Nothing will actually be installed.",
            SizeBytes = 42_000_000
        });
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        // 26 reports from 0 to 100 in steps of 4, about 80 ms apart, so a download takes roughly
        // two seconds.
        for (var p = 0; p <= 100; p += 4)
        {
            // Checked before each report, so a cancelled download stops without reporting further
            // progress.
            ct.ThrowIfCancellationRequested();
            progress.Report(p);
            await Task.Delay(80, ct).ConfigureAwait(false);
        }
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        // A real install would restart here; the fake does not.
    }
}
