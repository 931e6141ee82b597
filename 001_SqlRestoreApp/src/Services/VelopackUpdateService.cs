using Velopack;
using Velopack.Sources;

namespace SqlRestore.App.Services;

/// <summary>
/// Updates the installed build through Velopack. Stable builds follow the
/// "win" channel; beta builds check both the "beta" and the stable channel
/// and take the newer release. Portable copies report <see cref="IsSupported"/>
/// false, which keeps them quiet.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    public const string DefaultFeedUrl = "https://github.com/NorneTix/raltevia-restore-releases";
    public const string StableChannel = "win";
    public const string BetaChannel = "beta";

    private readonly Lazy<UpdateManager?> _manager;

    /// <summary>In beta mode, a stable channel that keeps the user on stable releases too.</summary>
    private readonly Lazy<UpdateManager?> _stable;
    private string? _error;

    public VelopackUpdateService(string? feedUrl, bool betaChannel)
    {
        // Any value that is not an absolute https URL, including null, blank or plain http, falls
        // back to DefaultFeedUrl, so FeedUrl is never empty and updates are never fetched without TLS.
        FeedUrl = ResolveFeedUrl(feedUrl);
        // Creation is deferred until first use, and a failure is kept in _error instead of thrown,
        // so constructing the service never fails.
        _manager = new(() => Create(betaChannel ? BetaChannel : StableChannel, betaChannel));
        // Only beta mode builds a second, stable-channel manager; in stable mode this stays null
        // and CheckAsync skips it.
        _stable = new(() => betaChannel ? Create(StableChannel, false) : null);
    }

    /// <summary>
    /// A GitHub repository address (what users type) stays as is, so GitHub release links
    /// keep working; anything else is used as a direct HTTPS URL that serves the channel
    /// files. "releases-win.json" is appended by Velopack, so no trailing file name here.
    /// </summary>
    public static string ResolveFeedUrl(string? configured) =>
        IsFeedUrl(configured) ? configured!.Trim() : DefaultFeedUrl;

    private UpdateManager? Create(string channel, bool prerelease)
    {
        try
        {
            var options = new UpdateOptions { ExplicitChannel = channel };
            // GitHub addresses go through GithubSource, where prerelease decides whether
            // prerelease releases count; any other URL is read as plain channel files.
            IUpdateSource source = FeedUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
                ? new GithubSource(FeedUrl, null, prerelease)
                : new SimpleWebSource(FeedUrl);
            return new(source, options);
        }
        catch (Exception ex)
        {
            // Only the first failure is kept, so UnsupportedReason reports the earliest cause when
            // both managers fail.
            _error ??= ex.Message;
            return null;
        }
    }

    public string FeedUrl { get; }

    public static bool IsFeedUrl(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Requires both an installed and a non-portable copy; a manager that failed to build also
    /// reads as unsupported.
    /// </summary>
    public bool IsSupported => _manager.Value is { IsInstalled: true, IsPortable: false };

    public string? UnsupportedReason =>
        _manager.Value is { } m
            ? (IsSupported
                ? null
                : !m.IsInstalled
                    ? "Automatic updates are only available in the installed version of RalteVia Restore."
                    : "This is the portable copy of RalteVia Restore: it does not look for updates and does not update itself. Download a new version from the website.")
            : (_error ?? "The update service could not be initialized.");

    /// <summary>
    /// Falls back to the stamped assembly version when no manager exists or Velopack reports no
    /// version.
    /// </summary>
    public string CurrentVersion => _manager.Value?.CurrentVersion?.ToString() ?? AppVersion.Current;

    public async Task<UpdateCheckResult?> CheckAsync(string? skipVersion, CancellationToken ct)
    {
        // Unsupported builds return null without touching the feed, the same answer as "no
        // update".
        if (!IsSupported)
        {
            return null;
        }

        (UpdateManager Manager, UpdateInfo Update)? best = null;
        Exception? failure = null;
        // Beta manager first, stable second; a null entry means stable mode or a failed creation.
        UpdateManager?[] feeds = { _manager.Value, _stable.Value };
        foreach (var mgr in feeds)
        {
            if (mgr is null) continue;
            try
            {
                // Velopack's feed request is synchronous under the hood; keep the UI responsive.
                var info = await Task.Run(() => mgr.CheckForUpdatesAsync(), ct).ConfigureAwait(false);
                // The skipped version is compared as text, case-insensitively, so it must match
                // Version.ToString() exactly.
                if (info is null || string.Equals(info.TargetFullRelease.Version.ToString(), skipVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Strictly greater only, so on equal versions the beta channel found first is
                // kept.
                if (best is null || info.TargetFullRelease.Version > best.Value.Update.TargetFullRelease.Version)
                {
                    best = (mgr, info);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One feed failing does not stop the other; the error only surfaces if no feed
                // offers an update.
                failure ??= ex;
            }
        }

        if (best is null)
        {
            // Rethrows with the original stack trace; if any feed found an update, other failures
            // are dropped.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return null;
        }

        var asset = best.Value.Update.TargetFullRelease;
        return new()
        {
            Version = asset.Version.ToString(),
            ReleaseNotes = asset.NotesMarkdown,
            SizeBytes = asset.Size,
            Handle = best.Value
        };
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        // Throws if Handle is null or another type, so only results from this service's CheckAsync
        // may be passed in.
        var (manager, info) = ((UpdateManager, UpdateInfo))update.Handle!;
        await manager.DownloadUpdatesAsync(info, p => progress.Report(p), ct).ConfigureAwait(false);
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        var (manager, info) = ((UpdateManager, UpdateInfo))update.Handle!;
        // Applies through the same manager that found the update, so a stable release found in
        // beta mode installs from the stable channel.
        manager.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
