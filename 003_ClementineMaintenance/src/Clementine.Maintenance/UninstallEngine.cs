/*
 * Removes Clementine in a fixed order and reports a fixed percentage at each step. It validates
 * the install folder, stops the Clementine processes, deletes the shortcuts and the HKLM uninstall
 * entries, and optionally deletes the local app data. The install folder itself is left to a
 * detached cmd script that waits about three seconds before removing the folder and then itself.
 * That way this process, which StopProcesses never kills, can exit first.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Clementine.Maintenance;

internal static class UninstallEngine
{
    internal const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Clementine";
    internal const string LegacyInnoUninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A6D8F86F-8576-4D8A-B6B3-3FD91C40B0FD}_is1";

    public static void Uninstall(MaintenanceOptions options, IProgress<UninstallProgress>? progress)
    {
        // Runs before any side effect, so null, empty or blank input changes nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.InstallDirectory);

        // GetFullPath makes a relative path absolute, so the root check sees the real drive root.
        var installRoot = Path.GetFullPath(options.InstallDirectory);
        EnsureSafeInstallRoot(installRoot);

        Report(progress, "Закрываем запущенные процессы Clementine...", 10);
        // Stopped before any deletion so no running Clementine process is left behind.
        StopProcesses("Clementine");
        StopProcesses("Clementine.Maintenance");
        StopProcesses("clementinexray");

        Report(progress, "Удаляем ярлыки...", 30);
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Clementine.lnk"));
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Clementine", "Clementine.lnk"));
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Clementine", "Удалить Clementine.lnk"));
        // Runs after both shortcuts are gone and removes anything else left in the Start menu
        // folder.
        DeleteDirectoryIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Clementine"));

        Report(progress, "Убираем запись из списка установленных приложений...", 55);
        // Both keys are removed, and throwOnMissingSubKey false turns a missing key into a no-op.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryPath, throwOnMissingSubKey: false);
        Registry.LocalMachine.DeleteSubKeyTree(LegacyInnoUninstallRegistryPath, throwOnMissingSubKey: false);

        if (options.RemoveAppData)
        {
            Report(progress, "Удаляем локальные данные Clementine...", 72);
            // This is the current user's folder only.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var name in new[] { "Clementine", "windows-clementine" })
            {
                DeleteDirectoryIfExists(Path.Combine(localAppData, name));
            }
        }

        Report(progress, "Удаляем файлы приложения...", 88);
        ScheduleDirectoryDeletion(installRoot);

        Report(progress, "Clementine удален.", 100);
    }

    private static void ScheduleDirectoryDeletion(string installRoot)
    {
        // The GUID in "N" format gives 32 hex digits, so separate runs never share a script file.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"Clementine-Uninstall-{Guid.NewGuid():N}.cmd");
        // cmd reads each line in the console code page; 65001 lets it read the UTF-8 (no BOM) WriteAllLines writes.
        var lines = new[]
        {
            "@echo off",
            "chcp 65001 > nul",
            "ping 127.0.0.1 -n 4 > nul",
            "rmdir /s /q \"" + installRoot.Replace("%", "%%") + "\"",
            "del \"%~f0\"",
        };
        // A % in the path is doubled so cmd does not expand it as a variable, and %~f0 is the
        // script's own full path.
        File.WriteAllLines(scriptPath, lines);

        // The script is not awaited, so 100% is reported before the folder is actually gone.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + scriptPath + "\"",
            // Not the inherited one, which from the uninstall shortcut is the install folder cmd could then not remove.
            WorkingDirectory = Path.GetTempPath(),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    internal static void StopProcesses(string processName)
    {
        // Names are matched without the ".exe" extension.
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                // Skips the running process, so a run of Clementine.Maintenance never kills
                // itself.
                if (process.Id == Environment.ProcessId)
                {
                    continue;
                }

                // Waits at most 5000 ms, and any failure is swallowed so the remaining processes
                // are still tried.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch
            {
                // Process may already be closed.
            }
            finally
            {
                // Runs on every path, including the continue for the running process.
                process.Dispose();
            }
        }
    }

    private static void DeleteIfExists(string path)
    {
        // Does nothing when the file is missing, but other I/O errors propagate and abort the
        // uninstall.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private static void EnsureSafeInstallRoot(string installRoot)
    {
        var root = Path.GetPathRoot(installRoot);
        // For "C:\" the root equals the path and it throws, while "C:\Program Files\Clementine"
        // passes.
        if (string.IsNullOrWhiteSpace(root) || string.Equals(root, installRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Небезопасная папка удаления: " + installRoot);
        }
    }

    private static void Report(IProgress<UninstallProgress>? progress, string message, int percent)
    {
        // Values outside the range are clamped to 0..100, and a null progress is skipped.
        progress?.Report(new UninstallProgress(message, Math.Clamp(percent, 0, 100)));
    }
}
