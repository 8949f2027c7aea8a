/*
 * Turns the system's address and availability notifications into one NetworkChanged event. Each
 * report stores its reason and restarts a one-shot timer, so a burst raises only its last reason,
 * once the debounce period passes without a new report. Suppress raises a counter under the same
 * lock that the reports and the timer callback take. While that counter is above zero, reports are
 * ignored and any pending reason is discarded. The event fires on a thread-pool timer thread, not
 * on the caller's thread.
 */
using System.Net.NetworkInformation;

namespace windows_clementine.Services;

/// <summary>
/// Reports Windows network changes once per burst (debounced), and stays silent while the
/// program changes routes or adapters itself (<see cref="Suppress"/>).
/// </summary>
public sealed class NetworkChangeWatcher : IDisposable
{
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(2);

    private readonly object _sync = new();
    private readonly TimeSpan _debounce;
    private readonly Timer _timer;
    private int _suppressionCount;
    private string? _pendingReason;
    private bool _started;

    public NetworkChangeWatcher()
        : this(DefaultDebounce)
    {
    }

    internal NetworkChangeWatcher(TimeSpan debounce)
    {
        _debounce = debounce;
        // The timer has no due time, so it stays idle until ReportChange arms it.
        _timer = new Timer(_ => RaisePending());
    }

    public event EventHandler<string>? NetworkChanged;

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    /// <summary>Mutes events until the returned handle is disposed; changes seen meanwhile are dropped.</summary>
    public IDisposable Suppress()
    {
        lock (_sync)
        {
            _suppressionCount++;
            // Clearing the pending reason also drops a change reported just before suppression,
            // even if the timer fires after the handle is disposed.
            _pendingReason = null;
        }

        return new Suppression(this);
    }

    public void Dispose()
    {
        if (_started)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _started = false;
        }

        _timer.Dispose();
    }

    internal void ReportChange(string reason)
    {
        lock (_sync)
        {
            if (_suppressionCount > 0)
            {
                return;
            }

            _pendingReason = reason;
            // Each report pushes the single due time out again. With a 2 s debounce, reports at 0
            // s and 1.5 s raise one event at 3.5 s, carrying the second reason.
            _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => ReportChange("IP address or adapter changed");

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        ReportChange(e.IsAvailable ? "network available" : "network unavailable");

    private void RaisePending()
    {
        string? reason;
        lock (_sync)
        {
            reason = _suppressionCount > 0 ? null : _pendingReason;
            _pendingReason = null;
        }

        if (reason is not null)
        {
            NetworkChanged?.Invoke(this, reason);
        }
    }

    private void EndSuppression()
    {
        lock (_sync)
        {
            _suppressionCount--;
        }
    }

    private sealed class Suppression(NetworkChangeWatcher owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange lets only the first Dispose of a handle decrement the counter, so disposing
            // a handle twice keeps the count balanced.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.EndSuppression();
            }
        }
    }
}
