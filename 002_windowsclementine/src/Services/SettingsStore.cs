/*
 * Loads and saves client settings as indented JSON at AppPaths.SettingsPath, creating the app
 * directories first on both paths. Loading falls back to a fresh ClientSettings when the store
 * yields null. It then repairs that object in place, so callers get no null strings, no enum
 * values outside their declared members, and cleaned lists and maps. Saving writes the object
 * exactly as given, without normalizing it.
 */
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class SettingsStore
{
    /// <summary>
    /// One options instance serves both load and save; indentation changes only the layout of the
    /// written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureDirectories();
        var settings = await ResilientJsonFileStore.LoadAsync<ClientSettings>(
            AppPaths.SettingsPath,
            JsonOptions,
            cancellationToken) ?? new ClientSettings();
        // Normalize mutates and returns the same instance rather than building a copy.
        return Normalize(settings);
    }

    public async Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureDirectories();
        await ResilientJsonFileStore.SaveAsync(AppPaths.SettingsPath, settings, JsonOptions, cancellationToken);
    }

    private static ClientSettings Normalize(ClientSettings settings)
    {
        settings.LastSelectedProfileOriginalLink ??= string.Empty;
        settings.LastSuccessfulProfileOriginalLink ??= string.Empty;
        settings.SelectedLocationKey ??= string.Empty;
        settings.ManualSelectionSnapshot = NormalizeManualSelectionSnapshot(settings.ManualSelectionSnapshot);
        // Enum.IsDefined catches numeric values from the file that match no member, such as
        // ThemeMode 99, which becomes System; each enum below has its own fallback member.
        if (!Enum.IsDefined(settings.ThemeMode))
        {
            settings.ThemeMode = AppThemeMode.System;
        }

        if (!Enum.IsDefined(settings.Language))
        {
            settings.Language = AppLanguage.System;
        }

        if (!Enum.IsDefined(settings.CloseBehavior))
        {
            settings.CloseBehavior = WindowCloseBehavior.Smart;
        }

        if (!Enum.IsDefined(settings.ConnectionMode))
        {
            settings.ConnectionMode = ConnectionMode.Auto;
        }

        if (!Enum.IsDefined(settings.SplitTunnelMode))
        {
            settings.SplitTunnelMode = SplitTunnelMode.AllTraffic;
        }

        if (!Enum.IsDefined(settings.KillSwitchMode))
        {
            settings.KillSwitchMode = KillSwitchMode.Off;
        }

        // Blank paths are dropped, case-only duplicates collapse to the first seen, and the result
        // is sorted ignoring case, so ["B.exe", "b.exe", " ", "a.exe"] becomes ["a.exe", "B.exe"].
        settings.SplitTunnelAppPaths = settings.SplitTunnelAppPaths is null
            ? []
            : settings.SplitTunnelAppPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        // Entries with a blank key or value are dropped, and the map is rebuilt with a
        // case-sensitive ordinal key comparer that keeps the first value for any repeated key.
        settings.ProfileResolvedAddresses = settings.ProfileResolvedAddresses is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : settings.ProfileResolvedAddresses
                .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .GroupBy(static pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.First().Value, StringComparer.Ordinal);
        // Unlike the map above, keys here compare ignoring case and both key and value are
        // trimmed; when keys such as "NL" and "nl" group together, the first entry's value is
        // kept.
        settings.PreferredVariantFingerprintsByLocationKey = settings.PreferredVariantFingerprintsByLocationKey is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : settings.PreferredVariantFingerprintsByLocationKey
                .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .GroupBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static group => group.Key.Trim(), static group => group.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);

        return settings;
    }

    private static ManualProfileSelectionSnapshot? NormalizeManualSelectionSnapshot(ManualProfileSelectionSnapshot? snapshot)
    {
        // A missing snapshot stays null; a present one has each null string field set to empty, so
        // readers of these fields never see null.
        if (snapshot is null)
        {
            return null;
        }

        snapshot.OriginalLink ??= string.Empty;
        snapshot.LocationKey ??= string.Empty;
        snapshot.VariantFingerprint ??= string.Empty;
        snapshot.ServerGroupKey ??= string.Empty;
        snapshot.Endpoint ??= string.Empty;
        snapshot.Host ??= string.Empty;
        snapshot.Protocol ??= string.Empty;
        snapshot.NetworkType ??= string.Empty;
        snapshot.ServerName ??= string.Empty;
        snapshot.DisplayName ??= string.Empty;

        return snapshot;
    }
}
