/*
 * Maps every on-disk location the app uses and decides, once per process, which per-user root
 * under LocalAppData they hang from. Install-relative paths such as BundledXrayDirectory and
 * AssetsDirectory come from AppContext.BaseDirectory. Every other path is built from
 * RootDirectory. The first read of RootDirectory runs ResolveRootDirectory, which copies files
 * over from the legacy directory and, for a preview instance, seeds the separate preview root from
 * the production data folder. The path properties only build strings and create nothing.
 * EnsureDirectories creates the main folders and then passes the root to ProtectedDirectory.Harden
 * a single time, keeping the text it returns in DirectoryHardeningLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace windows_clementine.Services;

public static class AppPaths
{
    private const string DirectoryName = "Clementine";
    private const string LegacyDirectoryName = "windows-clementine";
    public const string BundledXrayExecutableFileName = "xray.exe";
    public const string XrayExecutableFileName = "clementinexray.exe";
    public const string XrayProcessName = "clementinexray";
    /// <summary>
    /// Lazy defers resolution until RootDirectory is first read, which happens after type
    /// initialization. Static initializers run in textual order, so resolving eagerly here would
    /// run before PreviewSeedFileNames and UserDataFileNames further down are assigned, and they
    /// would still be null.
    /// </summary>
    private static readonly Lazy<string> RootDirectoryValue = new(ResolveRootDirectory);
    /// <summary>
    /// Guards HardenRootDirectoryOnce so that repeated EnsureDirectories calls harden the root only
    /// once per process.
    /// </summary>
    private static bool _rootDirectoryHardened;

    public static string RootDirectory => RootDirectoryValue.Value;

    public static string BundledXrayDirectory => Path.Combine(AppContext.BaseDirectory, "BundledXray");
    public static string AssetsDirectory => Path.Combine(AppContext.BaseDirectory, "Assets");
    public static string DataDirectory => Path.Combine(RootDirectory, "data");
    public static string XrayDirectory => Path.Combine(RootDirectory, "core");
    public static string LogsDirectory => Path.Combine(RootDirectory, "logs");
    public static string StateDirectory => Path.Combine(RootDirectory, "state");
    public static string UpdatesDirectory => Path.Combine(RootDirectory, "updates");
    public static string SupportDirectory => Path.Combine(RootDirectory, "support");
    /// <summary>
    /// ProbesDirectory and SupportDirectory are not created by EnsureDirectories. Only their path
    /// strings are produced here.
    /// </summary>
    public static string ProbesDirectory => Path.Combine(StateDirectory, "probes");

    public static string XrayExecutablePath => Path.Combine(XrayDirectory, XrayExecutableFileName);
    public static string XrayConfigPath => Path.Combine(XrayDirectory, "config.generated.json");
    public static string XrayRuntimeVersionMarkerPath => Path.Combine(XrayDirectory, "runtime-version.txt");
    public static string XrayLogPath => Path.Combine(LogsDirectory, "xray.log");
    public static string XrayAccessLogPath => Path.Combine(LogsDirectory, "xray-access.log");
    public static string AppLogPath => Path.Combine(LogsDirectory, "clementine.log");
    public static string XrayProcessStatePath => Path.Combine(StateDirectory, "xray-process.json");
    public static string ProxyBackupPath => Path.Combine(StateDirectory, "proxy-backup.json");
    public static string ManagedProxyStatePath => Path.Combine(StateDirectory, "managed-proxy.json");
    public static string TunRouteStatePath => Path.Combine(StateDirectory, "tun-route.json");
    public static string ServerRouteStatePath => Path.Combine(StateDirectory, "server-route.json");
    public static string KillSwitchStatePath => Path.Combine(StateDirectory, "kill-switch.json");
    public static string UplinkInterfaceStatePath => Path.Combine(StateDirectory, "uplink-interface.txt");
    /// <summary>
    /// Holds whatever ProtectedDirectory.Harden returned. It stays null until EnsureDirectories has
    /// run once.
    /// </summary>
    public static string DirectoryHardeningLog { get; private set; }

    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string AuthSessionPath => Path.Combine(DataDirectory, "auth-session.json");
    public static string SubscriptionCachePath => Path.Combine(DataDirectory, "subscription-cache.txt");
    public static string DeviceIdentityPath => Path.Combine(DataDirectory, "device-id.txt");
    public static string ConnectionTelemetryPath => Path.Combine(DataDirectory, "connection-telemetry.json");
    public static string AutoStartLauncherScriptPath => Path.Combine(DataDirectory, "autostart-launcher.vbs");
    public static string AppIconPath => Path.Combine(AssetsDirectory, "Clementine.ico");
    public static string AppMarkPath => Path.Combine(AssetsDirectory, "ClementineMark.png");

    public static void EnsureDirectories()
    {
        // Directory.CreateDirectory does nothing for a folder that already exists, so calling this
        // on every start is harmless. Hardening runs last, after the whole tree exists.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(XrayDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(StateDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
        HardenRootDirectoryOnce();
    }

    private static void HardenRootDirectoryOnce()
    {
        if (_rootDirectoryHardened)
        {
            return;
        }

        // The flag is set before Harden is called, so if Harden throws, later calls do not try
        // again.
        _rootDirectoryHardened = true;
        DirectoryHardeningLog = ProtectedDirectory.Harden(RootDirectory);
    }

    public static string GetInstallerDownloadPath(string version)
    {
        // Each character that is invalid in a file name becomes '-'. For example, "1.2/3" gives
        // "Clementine-Setup-1.2-3.exe". A null version throws when Select is called on it.
        var safeVersion = string.Concat(version.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
        var fileName = $"Clementine-Setup-{safeVersion}.exe";
        return Path.Combine(UpdatesDirectory, fileName);
    }

    private static string ResolveRootDirectory()
    {
        // Side effects here (migration and seeding) run only once, because this method is the Lazy
        // factory for RootDirectory.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Preview uses its own data root that never collides with the
        // production install.
        if (IsPreviewInstance())
        {
            var previewRoot = Path.Combine(localAppData, DirectoryName + "-preview");
            // Migration runs before seeding, and seeding never overwrites a file. A file carried
            // over from the legacy preview root therefore wins over the copy from the production
            // data folder.
            MigrateLegacyRoot(Path.Combine(localAppData, LegacyDirectoryName + "-preview"), previewRoot);
            SeedRoot(previewRoot, localAppData, PreviewSeedFileNames);
            return previewRoot;
        }

        // The production root migrates its own legacy directory but is never seeded.
        var targetRoot = Path.Combine(localAppData, DirectoryName);
        MigrateLegacyRoot(Path.Combine(localAppData, LegacyDirectoryName), targetRoot);
        return targetRoot;
    }

    /// <summary>
    /// Copies user data files from the retired LocalAppData directory name
    /// into the new data directory when they are not there yet. When every
    /// copy succeeds the old directory is removed; a partial copy keeps it
    /// intact so the next launch can finish the job.
    /// </summary>
    private static void MigrateLegacyRoot(string legacyRoot, string targetRoot)
    {
        try
        {
            // A missing legacy directory means nothing to migrate. The case-insensitive equality
            // check keeps the method from copying a root onto itself and then deleting it.
            if (!Directory.Exists(legacyRoot)
                || string.Equals(legacyRoot, targetRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Files are read from the top level of the legacy root but written into the data
            // subfolder of the new root.
            var targetData = Path.Combine(targetRoot, "data");
            Directory.CreateDirectory(targetData);

            var fullyCovered = true;
            foreach (var fileName in UserDataFileNames)
            {
                var legacySource = Path.Combine(legacyRoot, fileName);
                if (!File.Exists(legacySource))
                {
                    continue;
                }

                var destination = Path.Combine(targetData, fileName);
                if (File.Exists(destination))
                {
                    continue;
                }

                try
                {
                    File.Copy(legacySource, destination, overwrite: false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    fullyCovered = false;
                }
            }

            // The whole legacy tree is deleted recursively, including files that are not listed in
            // UserDataFileNames.
            if (fullyCovered)
            {
                TryDeleteDirectory(legacyRoot);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Migration is best-effort; an unmigrated root still works.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            // With recursive set to true, all contents are removed together with the directory
            // itself.
            Directory.Delete(path, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover write-protected tree is cosmetic, not fatal.
        }
    }

    // Seeds a fresh isolated data root from the production install's data,
    // so it inherits the login session and settings instead of starting
    // logged out. Never overwrites existing files.
    private static readonly string[] PreviewSeedFileNames = ["settings.json", "auth-session.json", "subscription-cache.txt", "device-id.txt"];
    private static readonly string[] DebugSeedFileNames = ["settings.json", "subscription-cache.txt"];

    public static bool IsPreviewInstance()
    {
        // This rereads the process arguments on every call. It needs an exact argument match,
        // ignoring case; a value attached to the flag will not match.
        return Environment.GetCommandLineArgs()
            .Any(argument => string.Equals(argument, "--preview-instance", StringComparison.OrdinalIgnoreCase));
    }

    private static void SeedRoot(string targetRoot, string localAppData, IReadOnlyList<string> seedFileNames)
    {
        var targetData = Path.Combine(targetRoot, "data");
        // The target data folder is created even when there is no production data to copy from.
        Directory.CreateDirectory(targetData);
        // The source is always the production root's data folder, whatever root is being seeded.
        var sourceData = Path.Combine(localAppData, DirectoryName, "data");
        if (!Directory.Exists(sourceData))
        {
            return;
        }

        foreach (var fileName in seedFileNames)
        {
            var source = Path.Combine(sourceData, fileName);
            var destination = Path.Combine(targetData, fileName);
            // A file is copied only when the source exists and the destination does not, so
            // earlier seeds or migrated files are kept.
            if (File.Exists(source) && !File.Exists(destination))
            {
                try
                {
                    File.Copy(source, destination, overwrite: false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Seeding is best-effort; a failed copy leaves the isolated root logged out.
                }
            }
        }
    }

    // User data files carried over from the legacy directory.
    private static readonly string[] UserDataFileNames =
    [
        "settings.json",
        "auth-session.json",
        "auth-session.json.bak",
        "subscription-cache.txt",
        "device-id.txt"
    ];
}
