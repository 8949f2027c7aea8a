/*
 * Round-trips a manual node selection snapshot through SettingsStore to show that its fields are
 * written to disk and read back.
 */
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class SettingsStoreTests
{
    /// <summary>
    /// Each test instance first redirects app data to the shared temporary root, so the store never
    /// reads or writes the real user's settings.
    /// </summary>
    public SettingsStoreTests() => TestPaths.Use();

    [Fact]
    public async Task ManualSelectionSurvivesSaveAndLoad()
    {
        var store = new SettingsStore();
        var settings = await store.LoadAsync();
        settings.ManualSelectionSnapshot = new ManualProfileSelectionSnapshot
        {
            OriginalLink = "vless://id@nl.example:443?security=reality#Amsterdam",
            LocationKey = "location:|amsterdam|",
            VariantFingerprint = "abc123",
            Host = "nl.example",
            Port = 443,
            Protocol = "vless",
            NetworkType = "raw",
            DisplayName = "Amsterdam"
        };

        await store.SaveAsync(settings);
        var loaded = (await store.LoadAsync()).ManualSelectionSnapshot;

        Assert.NotNull(loaded);
        // ServerName was never set, and it comes back as an empty string rather than null.
        Assert.Equal(
            (settings.ManualSelectionSnapshot.OriginalLink, "location:|amsterdam|", "abc123", "nl.example", 443, "raw", string.Empty),
            (loaded.OriginalLink, loaded.LocationKey, loaded.VariantFingerprint, loaded.Host, loaded.Port, loaded.NetworkType, loaded.ServerName));
    }
}
