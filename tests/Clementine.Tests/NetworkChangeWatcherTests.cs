/*
 * Tests NetworkChangeWatcher with a 50 ms debounce, waiting 400 ms each time for reports to
 * settle. A change reported inside a Suppress scope never raises NetworkChanged, even after the
 * scope ends, while a later change does. Five quick reports in a row raise the event once.
 */
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class NetworkChangeWatcherTests
{
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);

    [Fact]
    public async Task SuppressMutesEventsUntilDisposed()
    {
        using var watcher = new NetworkChangeWatcher(Debounce);
        var reasons = new List<string>();
        watcher.NetworkChanged += (_, reason) => reasons.Add(reason);

        using (watcher.Suppress())
        {
            watcher.ReportChange("own route change");
            await Task.Delay(Settle);
        }

        Assert.Empty(reasons);
        watcher.ReportChange("uplink changed");
        await Task.Delay(Settle);
        Assert.Equal(["uplink changed"], reasons);
    }

    [Fact]
    public async Task BurstIsReportedOnce()
    {
        using var watcher = new NetworkChangeWatcher(Debounce);
        var count = 0;
        // Interlocked keeps the count correct even if the event is raised on another thread.
        watcher.NetworkChanged += (_, _) => Interlocked.Increment(ref count);

        for (var i = 0; i < 5; i++)
        {
            watcher.ReportChange("address changed");
        }

        await Task.Delay(Settle);
        Assert.Equal(1, count);
    }
}
