/*
 * Builds a temporary setup folder holding four files, runs InstallEngine.Install into a sibling
 * folder, and checks the copied layout, nested folders included, and the reported percentages. Off
 * Windows, Install is expected to throw PlatformNotSupportedException after copying, so only 10,
 * 30 and 60 are reported. On Windows it reports up to 100.
 */
using Clementine.Maintenance;

namespace windows_clementine.Tests;

public class InstallEngineTests
{
    [Fact]
    public void InstallLaysOutTheProgramFilesAndReportsProgress()
    {
        var root = Directory.CreateTempSubdirectory("clementine-install-").FullName;
        var setup = Path.Combine(root, "setup");
        var install = Path.Combine(root, "Clementine");
        foreach (var file in new[] { "Clementine.exe", "Clementine.Maintenance.exe", "Assets/Clementine.ico", "BundledXray/xray.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(setup, file))!);
            // Each file's content is its own relative path, so reading a copy back shows which
            // source it came from.
            File.WriteAllText(Path.Combine(setup, file), file);
        }

        var reports = new List<InstallProgress>();
        var options = new MaintenanceOptions(MaintenanceAction.Install, install, setup, false, false, false);
        try
        {
            InstallEngine.Install(options, new SyncProgress<InstallProgress>(reports.Add));
        }
        catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows())
        {
            // Shortcuts (WScript.Shell) and the HKLM entry exist only on Windows; the file layout comes before them.
        }

        Assert.Equal("BundledXray/xray.exe", File.ReadAllText(Path.Combine(install, "BundledXray", "xray.exe")));
        Assert.True(File.Exists(Path.Combine(install, "Assets", "Clementine.ico")));
        Assert.True(File.Exists(Path.Combine(install, "Clementine.Maintenance.exe")));
        Assert.Equal(OperatingSystem.IsWindows() ? [10, 30, 60, 80, 100] : [10, 30, 60], reports.Select(r => r.Percent));
        Directory.Delete(root, recursive: true);
    }
}
