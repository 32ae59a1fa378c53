using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using SqlDebugger.App.Models;

namespace SqlDebugger.App.Services;

/// <summary>
/// Quietly checks for updates in the background once RalteVia is running: a few seconds
/// after start-up and then every <see cref="AppSettings.UpdateIntervalHours"/> hours.
/// Each tick is skipped while the setting to check for updates is off.
/// </summary>
public sealed class UpdateScheduler
{
    private readonly Func<bool, Task> _check;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;

    public UpdateScheduler(AppSettings settings, Func<bool, Task> check)
    {
        _settings = settings;
        _check = check;

        // The timer only wakes the tick every five minutes; the real interval is enforced in
        // TickAsync against LastUpdateCheck, so a long sleep or suspend is caught up within five
        // minutes.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(5) };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
        // Not awaited so Start returns at once; the check runs after a short delay and its
        // failures end in RunAsync.
        _ = StartupCheckAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task StartupCheckAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (_settings.CheckForUpdates)
            await RunAsync();
    }

    private async Task TickAsync()
    {
        if (!_settings.CheckForUpdates)
            return;

        // Values below one hour are raised to one, so 0 or a negative setting cannot make the
        // check run on every tick.
        TimeSpan interval = TimeSpan.FromHours(Math.Max(1, _settings.UpdateIntervalHours));
        // A null LastUpdateCheck counts as overdue and runs the check. The check callback is
        // expected to record the time, since nothing here updates it.
        if (_settings.LastUpdateCheck is DateTime last && DateTime.UtcNow - last < interval)
            return;

        await RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // false is passed to the check callback on every background call, both at start-up and
            // on the timer.
            await _check(false);
        }
        catch
        {
            // offline, or the feed is unreachable: stay quiet and try again later
        }
    }
}
