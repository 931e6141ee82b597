using System.Windows.Threading;
using SqlRestore.App.Models;

namespace SqlRestore.App.Services;

/// <summary>
/// Decides when the app should look for a new version: shortly after start (so it is
/// there before the user starts work) and then once per configured interval while it
/// stays open.
/// </summary>
public sealed class UpdateScheduler
{
    private readonly Func<bool, Task> _check;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;

    /// <summary>Starts up this long after launch, so the window appears first.</summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(4);

    public UpdateScheduler(AppSettings settings, Func<bool, Task> check)
    {
        _settings = settings;
        _check = check;
        // The timer only polls every 5 minutes; the real interval is enforced in TickAsync against
        // LastUpdateCheck.
        _timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(5) };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
        // The timer starts right away too, but its first tick comes 5 minutes later, long after
        // the startup check.
        _ = StartupCheckAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task StartupCheckAsync()
    {
        // The setting is read after the delay, so a change made in those first seconds is
        // respected.
        await Task.Delay(StartupDelay);
        if (_settings.CheckForUpdates)
        {
            await RunAsync();
        }
    }

    private async Task TickAsync()
    {
        if (!_settings.CheckForUpdates)
        {
            return;
        }

        // Intervals below one hour, including zero or negative, are raised to one hour.
        var interval = TimeSpan.FromHours(Math.Max(1, _settings.UpdateIntervalHours));
        // LastUpdateCheck is compared with UtcNow, so it must be stored in UTC; if it is never
        // set, every tick checks again.
        if (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < interval)
        {
            return;
        }
        await RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // false is passed for every scheduled check, both the startup one and the periodic
            // ones.
            await _check(false);
        }
        catch
        {
            // A failed background check must never disturb the app; the next tick retries.
        }
    }
}
