/*
 * Last-resort crash handling for the UI process. It stops the core process tree, removes the
 * default, TUN and pinned-server routes, writes a crash log and can show a modal error box. Only
 * the first Report call does anything, because _alreadyReported stays set for the rest of the
 * process. Teardown runs first so that its outcome string goes into the report. Each step catches
 * its own failures, so the report is still written when teardown fails and the dialog is still
 * shown when writing fails with an I/O or access error. The report holds origin, version, OS,
 * teardown result, the exception text and the last 200 lines of the app log.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace windows_clementine.Services;

/// <summary>
/// UI-process safety net: stops the core, removes the default and TUN routes
/// and writes a report before the crash dialog.
/// </summary>
internal static class CrashReportService
{
    /// <summary>
    /// Win32 MessageBox style flags, combined with OR in TryShowDialog.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_SETFOREGROUND = 0x00010000;
    private const uint MB_TOPMOST = 0x00040000;

    private static bool _alreadyReported;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>Releases the network and writes a report; returns the report path (or null).</summary>
    public static string? Report(Exception? exception, string origin, bool showDialog = true)
    {
        if (_alreadyReported)
        {
            return null;
        }

        _alreadyReported = true;
        // This step runs even if writing the report later fails.
        var teardown = TryReleaseNetwork();
        string? reportPath = null;
        try
        {
            reportPath = WriteReport(exception, origin, teardown);
        }
        catch (Exception reportException) when (reportException is IOException or UnauthorizedAccessException)
        {
        }

        if (showDialog)
        {
            TryShowDialog(reportPath);
        }

        return reportPath;
    }

    private static string TryReleaseNetwork()
    {
        var log = new StringBuilder();

        foreach (var process in SafeGetProcesses(AppPaths.XrayProcessName))
        {
            try
            {
                // Kills the whole tree under each core process and waits up to five seconds per
                // process.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
                log.Append($"core PID {process.Id} stopped; ");
            }
            catch (Exception exception)
            {
                log.Append($"core PID {process.Id} not stopped ({exception.GetType().Name}); ");
            }
            finally
            {
                process.Dispose();
            }
        }

        try
        {
            var tunRouting = new TunRoutingService();
            // Both route sets: the default routes and the pinned server route.
            try
            {
                // Sync-over-async, because Report is synchronous. The finally makes sure the
                // pinned route is removed even when DisableAsync throws; if both calls throw, the
                // second exception is the one logged.
                tunRouting.DisableAsync(CancellationToken.None, wait: true).GetAwaiter().GetResult();
            }
            finally
            {
                tunRouting.DisablePinnedServerRouteAsync(CancellationToken.None, wait: true).GetAwaiter().GetResult();
            }

            log.Append("routes removed; ");
        }
        catch (Exception exception)
        {
            log.Append($"routes not removed ({exception.GetType().Name}: {exception.Message}); ");
        }

        return log.Length == 0 ? "nothing to release" : log.ToString().TrimEnd(' ', ';');
    }

    private static Process[] SafeGetProcesses(string processName)
    {
        try
        {
            return Process.GetProcessesByName(processName);
        }
        catch (Exception exception) when (exception is InvalidOperationException or SystemException)
        {
            // Failing to list processes is treated as having no core to stop.
            return Array.Empty<Process>();
        }
    }

    private static string WriteReport(Exception? exception, string origin, string teardown)
    {
        AppPaths.EnsureDirectories();
        // The stamp has one-second resolution and forms the file name, for example
        // crash-<stamp>.log in the logs directory.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(AppPaths.LogsDirectory, $"crash-{stamp}.log");
        var info = new StringBuilder()
            .AppendLine($"Clementine crash report ({stamp})")
            .AppendLine($"Origin:    {origin}")
            .AppendLine($"Version:   {Assembly.GetExecutingAssembly().GetName().Version}")
            .AppendLine($"OS:        {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($"Teardown:  {teardown}")
            .AppendLine();

        var errorText = exception != null ? exception.ToString() : "<no exception object>";
        var report = info
            .AppendLine(errorText)
            .AppendLine()
            .AppendLine("--- last log lines ---")
            .AppendLine(ReadLogTail());

        File.WriteAllText(path, report.ToString(), Encoding.UTF8);
        // Leaves a pointer to the report in the main app log as well.
        TryAppendToAppLog($"Crash ({origin}). Teardown: {teardown}. Report: {path}");
        return path;
    }

    private static string ReadLogTail(int lineCount = 200)
    {
        try
        {
            if (!File.Exists(AppPaths.AppLogPath))
            {
                return "<no log>";
            }

            // Only the last lines of the log.
            using var stream = new FileStream(AppPaths.AppLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var lines = new Queue<string>(lineCount);
            while (reader.ReadLine() is { } line)
            {
                if (lines.Count == lineCount)
                {
                    lines.Dequeue();
                }

                lines.Enqueue(line);
            }

            return string.Join(Environment.NewLine, lines);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "<log unavailable>";
        }
    }

    private static void TryAppendToAppLog(string message)
    {
        try
        {
            File.AppendAllText(AppPaths.AppLogPath, $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryShowDialog(string? reportPath)
    {
        try
        {
            // Show the dialog in the app's current language.
            var localization = LocalizationService.Current;
            // The localized message is formatted with the report path, or with the logs directory
            // when no report was written.
            var text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                localization["CrashDialogMessage"],
                reportPath ?? AppPaths.LogsDirectory);

            // No owner window; the box is topmost, brought to the foreground, and blocks until the
            // user dismisses it.
            MessageBoxW(nint.Zero, text, localization["CrashDialogTitle"], MB_OK | MB_ICONERROR | MB_TOPMOST | MB_SETFOREGROUND);
        }
        catch
        {
        }
    }
}
