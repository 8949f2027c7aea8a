/*
 * Keeps a cache of resolved IPv4 addresses in the settings, keyed by each profile's original link,
 * and runs the ping or availability check over all variants of the listed servers.
 * RefreshProfileAddressCacheAsync resolves hosts only in diagnostics mode, prunes entries for
 * profiles no longer listed, updates the rows and saves the settings. The ping handler marks rows
 * as pending and probes every variant in one call to the Xray service. It logs each result into
 * the latency map, then writes either an availability mark or per-variant latencies back to the
 * rows.
 */
using Microsoft.UI.Xaml;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

/// <summary>The server list's IP column (an address cache kept in the settings) and its ping / availability check.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Returns null when no address has been cached for this profile's link.
    /// </summary>
    private string? TryGetCachedProfileAddress(VlessProfile profile)
    {
        return _settings.ProfileResolvedAddresses.TryGetValue(profile.OriginalLink, out var address) ? address : null;
    }

    /// <summary>Resolves the nodes' hosts for the IP column (diagnostics mode shows it) and updates the rows.</summary>
    private async Task RefreshProfileAddressCacheAsync(IReadOnlyList<VlessProfile> profiles)
    {
        // With diagnostics off or nothing to resolve, the cache is neither changed nor saved.
        if (!_settings.DiagnosticsMode || profiles.Count == 0)
        {
            return;
        }

        // All hosts resolve concurrently. A profile that resolves to nothing gets an empty string,
        // which the loop below skips.
        var resolved = await Task.WhenAll(profiles.Select(async profile =>
            new ProfileResolvedAddress(profile.OriginalLink, (await ResolveProfileIpv4Async(profile))?.ToString() ?? string.Empty)));

        // The current links are taken from _profiles after resolution, not from the argument.
        // Entries for profiles dropped in the meantime are therefore pruned and not re-added, and
        // ToArray lets the dictionary be changed while the stale keys are walked.
        var currentLinks = _profiles.Select(profile => profile.OriginalLink).ToHashSet(StringComparer.Ordinal);
        foreach (var staleLink in _settings.ProfileResolvedAddresses.Keys.Where(link => !currentLinks.Contains(link)).ToArray())
        {
            _settings.ProfileResolvedAddresses.Remove(staleLink);
        }

        // Empty results are skipped, so a failed lookup keeps any address cached earlier for the
        // same link.
        foreach (var entry in resolved.Where(entry => entry.Address.Length > 0 && currentLinks.Contains(entry.ProfileId)))
        {
            _settings.ProfileResolvedAddresses[entry.ProfileId] = entry.Address;
        }

        foreach (var row in _serverRows)
        {
            row.SetResolvedAddress(TryGetCachedProfileAddress(row.Profile));
        }

        await PersistSettingsSilentlyAsync();
    }

    /// <summary>
    /// Passes a snapshot of the current profiles, so later changes to _profiles do not alter the
    /// list being resolved.
    /// </summary>
    private Task RefreshDiagnosticsAddressesAsync() => RefreshProfileAddressCacheAsync(_profiles.ToArray());

    private void LogProbeResult(XrayProbeResult result, string probeKind)
    {
        // A failed probe stores null, which replaces any latency kept from an earlier success.
        _profileProbeLatencyByOriginalLink[result.Profile.OriginalLink] = result.Success ? result.Elapsed : null;
        // Latency is logged in whole milliseconds, so an elapsed time of 123.6 ms is written as
        // "124 ms".
        AppendLog(result.Success
            ? $"Probe ({probeKind}) {result.Profile.DisplayName} [{result.Profile.Endpoint}]: {result.Elapsed.TotalMilliseconds:0} ms."
            : $"Probe ({probeKind}) {result.Profile.DisplayName} [{result.Profile.Endpoint}] failed: {result.Error}");
    }

    /// <summary>
    /// AdvancedPingProfilesButton: probes every variant of the listed locations through the Xray core and shows
    /// the result on each row (latency per row and variant in diagnostics mode, otherwise an availability dot).
    /// </summary>
    private async void OnPingProfilesButtonClicked(object sender, RoutedEventArgs e)
    {
        // Refuses to start while another operation or another check is running, or when there are
        // no rows.
        if (_isBusy || _isDiagnosticsPingRunning || _serverRows.Count == 0)
        {
            return;
        }

        // The mode and the row list are captured once, so toggling diagnostics or changing the
        // list during the probe does not mix the two result layouts.
        var diagnostics = _settings.DiagnosticsMode;
        var rows = _serverRows.ToArray();
        _isDiagnosticsPingRunning = true;
        UpdateUiState();
        try
        {
            foreach (var row in rows)
            {
                if (diagnostics)
                {
                    row.SetDiagnosticsPending();
                    row.SetVariantDiagnosticsPending();
                }
                else
                {
                    row.SetAvailabilityPending(_localization["AvailabilityChecking"]);
                }
            }

            // Every variant of every row is probed in a single call, then the results are split
            // back per row below.
            var candidates = rows.SelectMany(row => row.Variants).ToArray();
            AppendLog($"{(diagnostics ? "Pinging" : "Checking the availability of")} {candidates.Length} server variant(s).");
            // The outbound interface is passed only while connected, and CancellationToken.None
            // means the probe runs to completion.
            var results = await _xrayService.ProbeProfilesAsync(candidates, _isConnected ? _activeOutboundInterface : null, CancellationToken.None);
            foreach (var result in results)
            {
                LogProbeResult(result, diagnostics ? "ping" : "availability");
            }

            foreach (var row in rows)
            {
                var rowResults = results.Where(result => row.Variants.Contains(result.Profile)).ToArray();
                if (!diagnostics)
                {
                    // A row counts as available if any of its variants succeeded: with three
                    // variants and one success, the row shows available.
                    var available = rowResults.Any(result => result.Success);
                    row.SetAvailabilityResult(available, _localization[available ? "AvailabilityAvailable" : "AvailabilityUnavailable"]);
                    continue;
                }

                foreach (var result in rowResults)
                {
                    row.SetVariantDiagnosticsResult(result.Profile.OriginalLink, result.Success ? result.Elapsed : null, result.Error);
                }

                // The row's own latency comes from the result for the exact profile instance the
                // row shows. Without such a result, the latency and the error are both null.
                var preferred = rowResults.FirstOrDefault(result => ReferenceEquals(result.Profile, row.Profile));
                row.SetDiagnosticsResult(TryGetCachedProfileAddress(row.Profile), preferred?.Success == true ? preferred.Elapsed : null, preferred?.Error);
            }
        }
        catch (Exception exception)
        {
            AppendLog($"Server check failed: {exception.Message}");
        }
        finally
        {
            _isDiagnosticsPingRunning = false;
            UpdateUiState();
        }
    }
}
