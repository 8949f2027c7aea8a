using System;
using System.Diagnostics;
using System.IO;

namespace windows_clementine.Services;

/// <summary>
/// Timestamped start-up lines in the logs folder, so a start that dies before the window
/// exists still leaves a trace. Writing the trace never breaks the start.
/// </summary>
public static class StartupTrace
{
    private static readonly object WriteLock = new();

    private static string TracePath => Path.Combine(AppPaths.LogsDirectory, "startup-trace.log");

    public static void Mark(string message)
    {
        try
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                File.AppendAllText(TracePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The trace is a diagnostic aid only.
        }
    }

    public static void Step(string name, Action action)
    {
        Mark($"{name} ...");
        var stopwatch = Stopwatch.StartNew();
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Mark($"{name} failed after {stopwatch.ElapsedMilliseconds} ms: {exception}");
            throw;
        }

        Mark($"{name} ok ({stopwatch.ElapsedMilliseconds} ms)");
    }
}
