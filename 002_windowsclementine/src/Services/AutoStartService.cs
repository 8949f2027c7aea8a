using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace windows_clementine.Services;

/// <summary>
/// The per-user start-up entry that launches <c>Clementine.exe --startup</c> through the
/// launcher script, and Task Manager's on/off switch for it (StartupApproved).
/// </summary>
public sealed class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string EntryName = "Clementine";

    public bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return runKey?.GetValue(EntryName) is string && IsApprovedForStartupLaunch();
    }

    public void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (!enabled)
        {
            runKey.DeleteValue(EntryName, throwOnMissingValue: false);
            return;
        }

        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The application path is unknown.");
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(
            AppPaths.AutoStartLauncherScriptPath,
            $"CreateObject(\"WScript.Shell\").Run \"\"\"{executablePath}\"\" --startup\", 1, False{Environment.NewLine}",
            Encoding.Unicode);
        runKey.SetValue(EntryName, $"wscript.exe //B //NoLogo \"{AppPaths.AutoStartLauncherScriptPath}\"");

        // Turning autostart on in the app also clears an old "disabled" mark from Task Manager.
        using var approvedKey = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, writable: true);
        approvedKey?.DeleteValue(EntryName, throwOnMissingValue: false);
    }

    /// <summary>
    /// False when the entry is switched off in Task Manager: its StartupApproved value has the
    /// low bit of the first byte set (02 = on, 03 = off).
    /// </summary>
    public static bool IsApprovedForStartupLaunch()
    {
        try
        {
            using var approvedKey = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath);
            return approvedKey?.GetValue(EntryName) is not byte[] { Length: > 0 } state || (state[0] & 1) == 0;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
