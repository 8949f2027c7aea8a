using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace windows_clementine.Services;

/// <summary>
/// Reports machine name, OS details and a stable hashed hardware id; the id is cached per instance
/// once computed.
/// </summary>
public sealed class DeviceIdentityService
{
    private const string DeviceIdentitySalt = "clementinevpn.windows.hwid.v1";
    private string? _cachedHardwareId;

    public string GetDeviceName() => Environment.MachineName;

    public string GetOperatingSystemName() => "Windows";

    public string GetOperatingSystemVersion() => GetWindowsVersionInfo().DisplayName;

    public string GetOperatingSystemVersionToken() => GetWindowsVersionInfo().VersionToken;

    public string GetDeviceModel() => $"{GetDeviceName()}_{GetArchitectureToken()}";

    private (string DisplayName, string VersionToken) GetWindowsVersionInfo()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process does not read the
            // redirected WOW64 keys.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var versionKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            var productName = versionKey?.GetValue("ProductName") as string;
            var displayVersion = versionKey?.GetValue("DisplayVersion") as string;
            var releaseId = versionKey?.GetValue("ReleaseId") as string;
            var currentBuild = versionKey?.GetValue("CurrentBuildNumber") as string;
            // DisplayVersion is preferred, with ReleaseId as the fallback; either can be absent.
            var versionLabel = !string.IsNullOrWhiteSpace(displayVersion)
                ? displayVersion
                : !string.IsNullOrWhiteSpace(releaseId) ? releaseId : string.Empty;

            var normalizedProductName = NormalizeWindowsProductName(productName, currentBuild);
            string windowsName;
            if (string.IsNullOrWhiteSpace(versionLabel))
            {
                windowsName = normalizedProductName;
            }
            else if (string.IsNullOrWhiteSpace(normalizedProductName))
            {
                windowsName = versionLabel;
            }
            else
            {
                windowsName = $"{normalizedProductName} {versionLabel}";
            }

            if (string.IsNullOrWhiteSpace(windowsName))
            {
                windowsName = Environment.OSVersion.Version.ToString();
            }

            var buildNumber = int.TryParse(currentBuild, out var parsedBuild)
                ? parsedBuild
                : Environment.OSVersion.Version.Build;
            // Example: registry build "22631" with OS version 10.0 gives token "11_10.0.22631".
            var windowsMajor = buildNumber >= 22000 ? 11 : 10;
            var displayName = string.IsNullOrWhiteSpace(currentBuild)
                ? windowsName
                : $"{windowsName} (build {currentBuild})";

            var versionToken = $"{windowsMajor}_{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{buildNumber}";
            return (displayName, versionToken);
        }
        catch
        {
            // Any registry failure falls back to Environment.OSVersion alone, keeping the same
            // token format.
            var version = Environment.OSVersion.Version;
            var buildNumber = version.Build;
            var windowsMajor = buildNumber >= 22000 ? 11 : 10;
            return (version.ToString(), $"{windowsMajor}_{version.Major}.{version.Minor}.{buildNumber}");
        }
    }

    private static string GetArchitectureToken()
        => RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            Architecture.Arm => "arm",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        };

    public string GetHardwareId()
    {
        if (!string.IsNullOrWhiteSpace(_cachedHardwareId))
        {
            return _cachedHardwareId;
        }

        var machineGuid = TryReadMachineGuid();
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            machineGuid = GetOrCreateFallbackIdentity();
        }

        // The salted hash means the raw machine id never leaves this method. The result is 64
        // lowercase hex chars, and changing the salt changes every device id.
        _cachedHardwareId = ComputeSha256Hex($"{DeviceIdentitySalt}:{machineGuid}");
        return _cachedHardwareId;
    }

    private static string ComputeSha256Hex(string value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Used only when MachineGuid cannot be read. The value is persisted so the id survives
    /// restarts; an empty or whitespace-only file gets a new GUID.
    /// </summary>
    private static string GetOrCreateFallbackIdentity()
    {
        AppPaths.EnsureDirectories();
        if (File.Exists(AppPaths.DeviceIdentityPath))
        {
            var existing = File.ReadAllText(AppPaths.DeviceIdentityPath).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }
        }

        // "N" format gives 32 hex digits without hyphens.
        var generated = Guid.NewGuid().ToString("N");
        File.WriteAllText(AppPaths.DeviceIdentityPath, generated);
        return generated;
    }

    private static string? TryReadMachineGuid()
    {
        // Tries the 64-bit view first, then the 32-bit one.
        return TryReadMachineGuid(RegistryView.Registry64)
            ?? TryReadMachineGuid(RegistryView.Registry32);
    }

    private static string? TryReadMachineGuid(RegistryView registryView)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using var cryptographyKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptographyKey?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Any failure, such as denied access, counts as no value so the file fallback is used.
            return null;
        }
    }

    private static string NormalizeWindowsProductName(string? productName, string? currentBuild)
    {
        // Removes "Microsoft " wherever it appears, e.g. "Microsoft Windows 10 Pro" becomes
        // "Windows 10 Pro".
        var normalizedProductName = productName?.Trim()
            .Replace("Microsoft ", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(normalizedProductName))
        {
            return string.Empty;
        }

        // Windows 11 still reports "Windows 10" in ProductName, so builds 22000 and above are
        // relabelled, matching the major picked from the build number.
        if (normalizedProductName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(currentBuild, out var parsedBuild)
            && parsedBuild >= 22000)
        {
            return normalizedProductName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        }

        return normalizedProductName;
    }
}
