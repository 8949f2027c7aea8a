using System.Collections.Concurrent;

namespace windows_clementine.Services;

public sealed record DownloadStallPolicy(
    TimeSpan StartupWindow,
    long StartupMinimumBytes,
    TimeSpan RateWindow,
    long RateWindowMinimumBytes,
    TimeSpan CheckInterval)
{
    public static DownloadStallPolicy Default { get; } = new(
        StartupWindow: TimeSpan.FromSeconds(15),
        StartupMinimumBytes: 64L * 1024,
        RateWindow: TimeSpan.FromSeconds(20),
        RateWindowMinimumBytes: 160L * 1024,
        CheckInterval: TimeSpan.FromSeconds(1));
}

public sealed class DownloadStallDetector
{
    private readonly DownloadStallPolicy _policy;
    private readonly Queue<(TimeSpan Elapsed, long Bytes)> _samples = new();
    private (TimeSpan Elapsed, long Bytes) _windowStart = (TimeSpan.Zero, 0);

    public DownloadStallDetector(DownloadStallPolicy policy)
    {
        _policy = policy;
    }

    /// <summary>
    /// Expects nondecreasing elapsed and cumulative bytes.
    /// </summary>
    public bool IsStalled(TimeSpan elapsed, long bytes)
    {
        // Example: under 64 KiB after 15 s counts as stalled.
        if (elapsed >= _policy.StartupWindow && bytes < _policy.StartupMinimumBytes)
        {
            return true;
        }

        _samples.Enqueue((elapsed, bytes));
        var cutoff = elapsed - _policy.RateWindow;
        // The newest sample at least RateWindow old becomes the baseline. At 25 s, samples up to 5
        // s are dropped, and less than 160 KiB since then counts as stalled.
        while (_samples.Count > 0 && _samples.Peek().Elapsed <= cutoff)
        {
            _windowStart = _samples.Dequeue();
        }

        if (elapsed < _policy.RateWindow)
        {
            return false;
        }

        return bytes - _windowStart.Bytes < _policy.RateWindowMinimumBytes;
    }
}
