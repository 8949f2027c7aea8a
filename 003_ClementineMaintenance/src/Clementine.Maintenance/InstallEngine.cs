/*
 * Installs or updates the application in a fixed sequence: stop running processes, copy every file
 * under the setup folder into the install folder, create Start menu and optional desktop
 * shortcuts, then write an uninstall entry under HKLM. Each stage reports a fixed percentage
 * through an optional progress sink. An exception stops the sequence midway, and earlier steps are
 * not undone. The uninstall shortcut and the registry UninstallString share one argument string,
 * so both run the maintenance executable the same way.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Clementine.Maintenance;

internal static class InstallEngine
{
    public static void Install(MaintenanceOptions options, IProgress<InstallProgress>? progress)
    {
        // Both checks run before any process is stopped or any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.InstallDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.SetupPath);

        // Resolving full paths makes relative arguments follow the current directory and lets
        // GetRelativePath map each file correctly.
        var installRoot = Path.GetFullPath(options.InstallDirectory);
        var setupRoot = Path.GetFullPath(options.SetupPath);
        var appPath = Path.Combine(installRoot, "Clementine.exe");
        var maintenancePath = Path.Combine(installRoot, "Clementine.Maintenance.exe");

        Report(progress, "Закрываем запущенные процессы Clementine...", 10);
        // Running executables cannot be overwritten on Windows, so the processes are stopped
        // before copying.
        UninstallEngine.StopProcesses("Clementine");
        UninstallEngine.StopProcesses("clementinexray");

        Report(progress, options.Action == MaintenanceAction.Update ? "Обновляем файлы приложения..." : "Копируем файлы приложения...", 30);
        foreach (var file in Directory.EnumerateFiles(setupRoot, "*", SearchOption.AllDirectories))
        {
            // Example: setupRoot C:\s and file C:\s\x\a.dll give installRoot\x\a.dll, keeping the
            // subfolder layout.
            var target = Path.Combine(installRoot, Path.GetRelativePath(setupRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are overwritten, but files in the install folder that are absent from
            // setup are left in place.
            File.Copy(file, target, overwrite: true);
        }

        Report(progress, "Создаем ярлыки...", 60);
        // WScript.Shell is late-bound through COM; throwOnError makes a missing ProgID throw
        // instead of returning null.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var programsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Clementine");
        Directory.CreateDirectory(programsFolder);
        // A trailing backslash (a drive root, or a directory given with one) would escape the closing quote; doubled, it stays.
        var uninstallArguments = "uninstall --dir \"" + installRoot + (installRoot.EndsWith('\\') ? "\\\"" : "\"");
        CreateShortcut(shell, Path.Combine(programsFolder, "Clementine.lnk"), appPath, string.Empty);
        CreateShortcut(shell, Path.Combine(programsFolder, "Удалить Clementine.lnk"), maintenancePath, uninstallArguments);
        if (options.DesktopShortcut)
        {
            CreateShortcut(shell, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Clementine.lnk"), appPath, string.Empty);
        }

        Report(progress, "Добавляем запись в список установленных приложений...", 80);
        // Removes the legacy key if present and skips it quietly when absent.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallEngine.LegacyInnoUninstallRegistryPath, throwOnMissingSubKey: false);
        using (var key = Registry.LocalMachine.CreateSubKey(UninstallEngine.UninstallRegistryPath))
        {
            key.SetValue("DisplayName", "Clementine");
            // Reads the version from the executable just copied; a missing ProductVersion is
            // stored as an empty string.
            key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(appPath).ProductVersion ?? string.Empty);
            key.SetValue("Publisher", "Clementine");
            key.SetValue("DisplayIcon", appPath);
            key.SetValue("InstallLocation", installRoot);
            // The executable path is quoted because install folders such as Program Files contain
            // spaces.
            key.SetValue("UninstallString", "\"" + maintenancePath + "\" " + uninstallArguments);
        }

        if (options.LaunchAfterInstall)
        {
            Report(progress, "Запускаем Clementine...", 95);
            // The started process is disposed at once and not waited on, so installation finishes
            // while the app runs.
            Process.Start(new ProcessStartInfo(appPath) { UseShellExecute = true, WorkingDirectory = installRoot })?.Dispose();
        }

        Report(progress, options.Action == MaintenanceAction.Update ? "Clementine обновлен." : "Clementine установлен.", 100);
    }

    private static void CreateShortcut(dynamic shell, string path, string targetPath, string arguments)
    {
        // Save writes the .lnk file and replaces one already at that path.
        var link = shell.CreateShortcut(path);
        link.TargetPath = targetPath;
        link.Arguments = arguments;
        link.WorkingDirectory = Path.GetDirectoryName(targetPath);
        link.IconLocation = targetPath;
        link.Save();
    }

    private static void Report(IProgress<InstallProgress>? progress, string message, int percent)
    {
        // Clamping keeps the percent within 0–100 whatever a caller passes.
        progress?.Report(new InstallProgress(message, Math.Clamp(percent, 0, 100)));
    }
}
