/*
 * Works out the running app's version once and compares version strings using
 * semantic-version-style ordering. The current version comes from the entry assembly's
 * informational version with build metadata after '+' removed, or else from the three-part
 * assembly version. CompareVersions parses both sides with SemanticVersion.Parse and orders them
 * first by three numeric parts, then by pre-release identifiers. IsLikelyInstalledBuild decides
 * from the executable's folder layout whether this copy was installed or is running from a build
 * output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace windows_clementine.Services;

public static class ApplicationVersionService
{
    /// <summary>
    /// The reflection lookup runs once, on the first read of CurrentVersion.
    /// </summary>
    private static readonly Lazy<string> CurrentVersionValue = new(ResolveCurrentVersion);

    public static string CurrentVersion => CurrentVersionValue.Value;
    /// <summary>
    /// Gives the version string with no '+' build suffix, for use as the product version in the
    /// User-Agent header.
    /// </summary>
    public static string UserAgentVersion => TrimBuildMetadata(CurrentVersion);

    public static bool IsUpdateAvailable(string candidateVersion)
    {
        // Returns true only when the candidate is strictly newer. Unparseable parts count as 0, so
        // a candidate like "abc" reads as 0.0.0 and is never an update.
        return CompareVersions(candidateVersion, CurrentVersion) > 0;
    }

    /// <summary>
    /// True when the running copy looks like an installed build rather than
    /// one run straight out of a bin\ or obj\ directory: the main executable
    /// must sit next to the maintenance app or the uninstaller.
    /// </summary>
    public static bool IsLikelyInstalledBuild()
    {
        var directory = Path.GetFullPath(AppContext.BaseDirectory);
        // The separators on both sides make this match whole "bin" or "obj" path segments only. A
        // folder named "binaries" does not match.
        if (directory.Contains(
                $"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
                StringComparison.OrdinalIgnoreCase)
            || directory.Contains(
                $"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!File.Exists(Path.Combine(directory, "Clementine.exe")))
        {
            return false;
        }

        return File.Exists(Path.Combine(directory, "Clementine.Maintenance.exe"))
            || File.Exists(Path.Combine(directory, "unins000.exe"));
    }

    public static int CompareVersions(string? left, string? right)
    {
        var leftVersion = SemanticVersion.Parse(left);
        var rightVersion = SemanticVersion.Parse(right);

        // Parse always yields exactly three numeric parts, so Zip pairs all three. FirstOrDefault
        // returns 0 when every pair is equal.
        var numericComparison = leftVersion.NumericParts
            .Zip(rightVersion.NumericParts, (a, b) => a.CompareTo(b))
            .FirstOrDefault(result => result != 0);
        if (numericComparison != 0)
        {
            return numericComparison;
        }

        if (leftVersion.PreReleaseIdentifiers.Length == 0 && rightVersion.PreReleaseIdentifiers.Length == 0)
        {
            return 0;
        }

        // A release is greater than a pre-release with the same numbers. For example, "1.2.0"
        // against "1.2.0-rc.1" returns 1.
        if (leftVersion.PreReleaseIdentifiers.Length == 0)
        {
            return 1;
        }

        if (rightVersion.PreReleaseIdentifiers.Length == 0)
        {
            return -1;
        }

        // Identifiers are compared in pairs up to the shorter list. If that shared prefix is
        // equal, the longer list is greater, so "1.0.0-alpha" against "1.0.0-alpha.1" returns -1.
        var maxCount = Math.Min(leftVersion.PreReleaseIdentifiers.Length, rightVersion.PreReleaseIdentifiers.Length);
        for (var index = 0; index < maxCount; index++)
        {
            var comparison = ComparePreReleaseIdentifier(
                leftVersion.PreReleaseIdentifiers[index],
                rightVersion.PreReleaseIdentifiers[index]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return leftVersion.PreReleaseIdentifiers.Length.CompareTo(rightVersion.PreReleaseIdentifiers.Length);
    }

    private static string ResolveCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersionService).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return TrimBuildMetadata(informationalVersion);
        }

        // ToString(3) gives major.minor.build. "1.0.0" is used only if the assembly has no version
        // at all.
        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    private static string TrimBuildMetadata(string version)
    {
        var separatorIndex = version.IndexOf('+', StringComparison.Ordinal);
        // "1.4.2+abc" becomes "1.4.2". A '+' at index 0, or no '+' at all, leaves the string
        // unchanged.
        return separatorIndex <= 0 ? version : version[..separatorIndex];
    }

    private static int ComparePreReleaseIdentifier(string left, string right)
    {
        // A numeric identifier sorts below a text one, so "1.0.0-2" is less than "1.0.0-beta". Two
        // text identifiers are compared ordinally, ignoring case.
        var leftIsNumeric = int.TryParse(left, out var leftNumber);
        var rightIsNumeric = int.TryParse(right, out var rightNumber);

        if (leftIsNumeric && rightIsNumeric)
        {
            return leftNumber.CompareTo(rightNumber);
        }

        if (leftIsNumeric)
        {
            return -1;
        }

        if (rightIsNumeric)
        {
            return 1;
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private readonly record struct SemanticVersion(int[] NumericParts, string[] PreReleaseIdentifiers)
    {
        public static SemanticVersion Parse(string? value)
        {
            // A null or blank value parses as 0.0.0 with no pre-release identifiers.
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return new SemanticVersion([0, 0, 0], Array.Empty<string>());
            }

            var trimmed = TrimBuildMetadata(normalized);
            // Only the first '-' splits the string. Later hyphens stay inside the pre-release
            // section, so "1.0.0-rc-1" gives the single identifier "rc-1".
            var preReleaseSeparator = trimmed.IndexOf('-', StringComparison.Ordinal);
            var numericSection = preReleaseSeparator >= 0 ? trimmed[..preReleaseSeparator] : trimmed;
            var preReleaseSection = preReleaseSeparator >= 0 ? trimmed[(preReleaseSeparator + 1)..] : string.Empty;

            var numericParts = numericSection
                .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => int.TryParse(item, out var number) ? number : 0)
                .Concat([0, 0, 0])
                .Take(3)
                .ToArray();

            var preReleaseIdentifiers = string.IsNullOrWhiteSpace(preReleaseSection)
                ? Array.Empty<string>()
                : preReleaseSection.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            return new SemanticVersion(numericParts, preReleaseIdentifiers);
        }
    }
}
