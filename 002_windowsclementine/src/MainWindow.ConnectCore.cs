/*
 * Runs the VPN connect and disconnect sequences and the connection-attempt telemetry and
 * device-network checks around them, with all shared state kept in fields of the partial
 * MainWindow class. ConnectCoreAsync picks a target profile, ensures the Xray runtime is
 * installed, pins host routes for server addresses through the physical interface, starts Xray in
 * TUN mode, moves the default route onto the TUN interface, and only then commits the connected
 * state. The disconnect and cleanup paths remove the default and pinned routes, the managed
 * runtime processes, the DNS cache and a leftover loopback proxy, engaging and reaffirming the
 * kill switch around that teardown. Each connect attempt records at most one outcome, with
 * failures reduced to short error classes, and queued reports are flushed only for a signed-in
 * account. Device-network evaluation publishes Unknown at once but a bad verdict only after two
 * consecutive identical readings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Clementine.Tray;
using WinRT.Interop;
using Windows.System;
using Windows.UI.Core;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.Win32;
using Windows.Media.SpeechSynthesis;
using windows_clementine.Models;
using windows_clementine.Services;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using ProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using ToolTip = Microsoft.UI.Xaml.Controls.ToolTip;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// showUserErrors chooses between showing a dialog and returning, or throwing so the caller
    /// handles the error. tunStartupRecoveryAttempt counts retries made after the TUN adapter
    /// failed to come up, and is fed to DecideTunStartupRecovery in the catch block.
    /// </summary>
    private async Task ConnectCoreAsync(VlessProfile? explicitProfile, bool skipSubscriptionRefresh = false, bool showUserErrors = true, int tunStartupRecoveryAttempt = 0)
    {
        var connectionMode = _settings.ConnectionMode;
        var totalTimer = Stopwatch.StartNew();
        var phaseTimer = Stopwatch.StartNew();
        BeginConnectionAttemptMetrics(explicitProfile, tunStartupRecoveryAttempt);

        // Competing VPN processes are only logged here. Whether they stop the attempt is decided
        // by TryClearVpnConflictAsync, and a false result ends the attempt recorded as
        // "cancelled".
        var competingVpnProcesses = _tunRoutingService.DetectRunningVpnProcessNames(AppPaths.XrayExecutablePath);
        if (competingVpnProcesses.Count > 0)
        {
            AppendLog("Other VPN-related process(es) running (not blocking): " + string.Join(", ", competingVpnProcesses) + ".");
        }

        if (!await TryClearVpnConflictAsync(competingVpnProcesses, showUserErrors))
        {
            RecordConnectionAttemptFailure("cancelled");
            return;
        }

        // The TUN recovery retry passes skipSubscriptionRefresh: true, so a retry never refreshes
        // the list a second time.
        if (!skipSubscriptionRefresh && IsSubscriptionStale(ConnectSubscriptionMaxAge))
        {
            await RefreshProfilesAsync(showErrors: false);
            Lap("subscription refresh");
        }

        IReadOnlyList<ServerRouteInfo> pinnedServerRoutes;
        // A refresh can replace the profile objects, so the explicit target is matched again by
        // its original link. No match makes it null, and the code falls through to normal target
        // selection. With an empty list the explicit profile is kept as given.
        if (explicitProfile is not null && _profiles.Count > 0)
        {
            var refreshedMatch = FindEquivalentProfile(_profiles, explicitProfile.OriginalLink);
            if (refreshedMatch is null)
            {
                AppendLog(explicitProfile.DisplayName + " is no longer in the subscription. Choosing the connection target from the current server list instead.");
            }

            explicitProfile = refreshedMatch;
        }

        if (connectionMode == ConnectionMode.Auto)
        {
            // An explicitly passed gaming node is discarded in Auto mode, so selection below draws
            // from the whole pool.
            if (explicitProfile?.Gaming is not null)
            {
                // Gaming side nodes are destination-limited; auto mode keeps the full-service performance pool.
                explicitProfile = null;
            }
        }

        var cleanedBeforeTargetSelection = false;
        // In Auto mode without a target, cleanup runs before selection rather than after it. The
        // flag stops the second cleanup further down from running again.
        if (explicitProfile is null && connectionMode == ConnectionMode.Auto)
        {
            await CleanupPreviousRuntimeAndRoutesAsync(restoreDisconnectRequested: true);
            cleanedBeforeTargetSelection = true;
            Lap("Previous runtime and routes cleanup before auto selection");
        }

        var selectedProfile = explicitProfile;
        if (selectedProfile is null)
        {
            selectedProfile = await ResolveConnectionTargetProfileAsync(connectionMode);
        }

        if (explicitProfile is null && connectionMode == ConnectionMode.Auto)
        {
            Lap("Auto target selection");
        }

        // This path always throws, whatever showUserErrors says. The message depends on the mode:
        // no reachable server in Auto, server required in Manual.
        if (selectedProfile is null)
        {
            var noReachableServerMessage = connectionMode == ConnectionMode.Auto
                ? _localization["ErrorNoReachableServerMessage"]
                : _localization["ErrorServerRequired"];
            RecordConnectionAttemptFailure("no_route");
            throw new InvalidOperationException(noReachableServerMessage);
        }

        SelectProfile(selectedProfile, false, false);
        TrackConnectionAttemptTarget(selectedProfile);
        RecordConnectionAttemptTarget(selectedProfile);

        if (connectionMode == ConnectionMode.Manual)
        {
            SaveManualSelectionStateForCurrentMode(selectedProfile);
        }

        // DNS resolution starts here and overlaps with the install check below. The task is
        // awaited on every path.
        var resolveTask = ResolveProfileIpv4Async(selectedProfile);

        var installResult = await _xrayService.EnsureInstalledAsync();
        AppendLog(installResult.Message);
        if (!installResult.Success)
        {
            // The resolve task is awaited even on the failure path, with its exceptions swallowed,
            // so it is not left running and unobserved.
            try { await resolveTask; } catch { }

            if (showUserErrors)
            {
                await ShowMessageAsync(
                    _localization["ErrorInstallTitle"],
                    installResult.Message);
            }
            else
            {
                throw new InvalidOperationException(installResult.Message);
            }

            return;
        }
        Lap("Xray runtime check");

        var resolvedServerAddress = await resolveTask;
        if (resolvedServerAddress is not null)
        {
            AppendLog($"Resolved {selectedProfile.DisplayName} to {resolvedServerAddress} before route setup.");
            Lap("Server IPv4 resolution (overlapped)");
        }

        // The pre-connection probe runs while the previous tunnel and routes may still be in
        // place, because cleanup comes after it unless it already ran before auto selection.
        await CapturePreConnectionProbeAsync(selectedProfile);

        if (!cleanedBeforeTargetSelection)
        {
            await CleanupPreviousRuntimeAndRoutesAsync(restoreDisconnectRequested: true);
            Lap("Previous runtime and routes cleanup");
        }
        // Interfaces are captured before Xray starts and passed to EnableAsync below as the
        // pre-existing set.
        var existingInterfaces = _tunRoutingService.CaptureInterfaceSnapshot();

        // The resolved address may be null, in which case only the host name is passed along.
        var outboundInterface = await _tunRoutingService.GetOutboundInterfaceInfoAsync(selectedProfile.Host, resolvedServerAddress);
        AppendLog($"Using physical interface: {outboundInterface.InterfaceName} (if {outboundInterface.InterfaceIndex})");
        AppendLog($"Pinned server route will use gateway {outboundInterface.GatewayAddress} and local address {outboundInterface.LocalAddress}");
        Lap("Outbound interface detection");

        var autoModeCandidates = await BuildAutoModeCandidatesAsync(selectedProfile, connectionMode);

        // TunnelHosts of every candidate are flattened in order. When an address was resolved, the
        // first host is skipped and that address is passed separately. Example: candidates
        // A(a1,a2) and B(b1) with resolved address R give hosts a2 and b1, plus R.
        pinnedServerRoutes = await _tunRoutingService.EnablePinnedServerRoutesAsync(
            autoModeCandidates.SelectMany(profile => profile.TunnelHosts).Skip(resolvedServerAddress is null ? 0 : 1),
            outboundInterface,
            resolvedServerAddress is null ? null : [resolvedServerAddress]);
        AppendLog($"Pinned {pinnedServerRoutes.Count} server route(s) via {outboundInterface.GatewayAddress} on if {outboundInterface.InterfaceIndex}: " +
                  string.Join(", ", pinnedServerRoutes.Select(route => route.DestinationAddress + "/32")));
        Lap("Pinned server route setup");

        // Maps each host to its pinned address, ignoring case. When a host has several routes, the
        // first route wins.
        var resolvedEndpointMap = pinnedServerRoutes
            .Where(route => !string.IsNullOrWhiteSpace(route.Host))
            .GroupBy(route => route.Host, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().DestinationAddress,
                StringComparer.OrdinalIgnoreCase);

        // The pre-resolved address overrides the map entry for the first candidate's host.
        // autoModeCandidates must therefore be non-empty at this point.
        if (resolvedServerAddress is not null && !string.IsNullOrWhiteSpace(autoModeCandidates[0].Host))
        {
            resolvedEndpointMap[autoModeCandidates[0].Host] = resolvedServerAddress.ToString();
        }

        _xrayService.TryUpdateUplinkInterface(outboundInterface.InterfaceName);

        var startResult = await _xrayService.StartTunAsync(autoModeCandidates, outboundInterface, _settings, resolvedEndpointMap);
        AppendLog(startResult.Message);
        Lap("Xray start");

        // On a failed start only the pinned routes are removed, and the default route has not
        // moved yet. The error is then shown or thrown, following the same rule as the install
        // failure.
        if (!startResult.Success)
        {
            await _tunRoutingService.DisablePinnedServerRouteAsync(forceCleanup: true);

            if (showUserErrors)
            {
                await ShowMessageAsync(
                    _localization["ErrorConnectTitle"],
                    startResult.Message);
            }
            else
            {
                throw new InvalidOperationException(startResult.Message);
            }

            return;
        }

        // The kill switch is reaffirmed after Xray starts and before the default route moves.
        await ReaffirmKillSwitchIfEngagedAsync();
        TrackCoreBalancerCandidates(autoModeCandidates);

        try
        {
            // Suppression lasts until the using block ends, including when an exception leaves it
            // early.
            using (_networkChangeWatcher.Suppress())
            {
                var interfaceName = _xrayService.ActiveTunInterfaceName;
                // The predicate reports true once Xray has stopped running, and the message goes
                // with that case. IsTunInterfaceAppearanceFailure matches part of this text, so
                // the two must change together.
                var routeInfo = await _tunRoutingService.EnableAsync(
                    interfaceName,
                    existingInterfaces,
                    () => !_xrayService.IsRunning,
                    "Xray TUN interface '" + interfaceName + "' could not finish startup because Xray exited before the interface became ready.",
                    needsAppLevelTun: !XrayService.UseAutomaticSystemTunRouting);
                Lap("TUN interface and default route");

                // Connection state is committed only after the default route is in place. Any
                // earlier exception leaves _isConnected false.
                _disconnectRequested = false;
                _activeProfile = selectedProfile;
                _activeConnectionMode = connectionMode;
                _announcedCoreLocationKey = null;
                _isConnected = true;
                _lastLoadFailed = false;
                _resumeReconnectPending = false;
                _resumeReconnectProfileId = selectedProfile.OriginalLink;
                // LastSuccessfulProfileOriginalLink is set only here, after a working route.
                // TrySelectAutoProfileFromCurrentListAsync later reads it to order and prefer
                // candidates.
                _settings.LastSuccessfulProfileOriginalLink = selectedProfile.OriginalLink;
                _activeOutboundInterface = outboundInterface;
                _activeOutboundInterfaceFingerprint = BuildOutboundInterfaceFingerprint(outboundInterface);
                // The probe latency captured before connecting is used once, then cleared so a
                // later connection cannot reuse it.
                StartConnectionMetrics(_pendingConnectionProbeLatency);
                _pendingConnectionProbeLatency = null;
                ResetAutoFailoverHealthState();
                _lastConnectionMutationUtc = DateTimeOffset.UtcNow;
                _startupConnectPendingForNetwork = false;
                _startupConnectFailed = false;
                _startupOfflineNotificationShown = false;
                _startupVpnConflictNotificationShown = false;

                // The kill switch is released only once traffic can go through the tunnel. A
                // failure to release it is logged and does not undo the connection.
                if (_killSwitchService.IsEngaged)
                {
                    try
                    {
                        await _killSwitchService.DisengageAsync();
                        AppendLog("Kill switch disengaged: normal internet access restored.");
                    }
                    catch (Exception exception)
                    {
                        AppendLog("Kill switch disengage failed: " + exception.Message);
                    }
                }

                await PersistSettingsSilentlyAsync();

                LogRouteReadyMetrics(selectedProfile, totalTimer.Elapsed);
                RecordConnectionAttemptSuccess(selectedProfile, totalTimer.Elapsed);
                AppendLog($"Default route moved to {routeInfo.InterfaceName} ({routeInfo.Address}, if {routeInfo.InterfaceIndex}).");
                Lap("Default route setup");
                AppendLog($"Connect sequence completed in {totalTimer.ElapsedMilliseconds} ms.");

                SchedulePostConnectWarmup();
                SchedulePostConnectRefresh();
                RememberAutoConnectedProfile(selectedProfile);
                CompleteRecoveryEpisodeRestored(selectedProfile);
                return;
            }
        }
        catch (Exception exception)
        {
            // Teardown runs in reverse order of setup: Xray, then the default route, then the
            // pinned routes. All three run before deciding whether to retry.
            await _xrayService.StopAsync();
            await _tunRoutingService.DisableAsync(forceCleanup: true);
            await _tunRoutingService.DisablePinnedServerRouteAsync(forceCleanup: true);

            // Only a TUN adapter that never appeared is retried. With no attempts left, the error
            // is wrapped in TunAdapterUnavailableException. Any other exception is rethrown
            // unchanged.
            if (IsTunInterfaceAppearanceFailure(exception))
            {
                var recovery = XrayService.DecideTunStartupRecovery(tunStartupRecoveryAttempt, _xrayService.UsesFallbackTunInterface);
                if (recovery == TunStartupRecovery.GiveUp)
                {
                    throw new TunAdapterUnavailableException(exception.Message, exception);
                }

                // The failure is recorded before the retry starts. Since outcomes are once-only,
                // the retry's own outcome counts only if the flag is reset again.
                RecordConnectionAttemptFailure(ClassifyConnectionFailure(exception));

                if (recovery == TunStartupRecovery.RetryFallbackAdapter)
                {
                    _xrayService.SwitchToFallbackTunInterface();
                    AppendLog("The TUN adapter 'Clementine VPN' failed again. Retrying with the fallback adapter 'Clementine VPN 2', which gets a different GUID.");
                }
                else
                {
                    AppendLog("Xray started, but the TUN adapter did not become ready in time. Clementine will clean up and retry once.");
                }

                await CleanupPreviousRuntimeAndRoutesAsync(restoreDisconnectRequested: true);
                // The retry goes back through ConnectAsync with the attempt count plus one and
                // without a subscription refresh. Its result ends this call.
                await ConnectAsync(selectedProfile, skipSubscriptionRefresh: true, showUserErrors: showUserErrors, tunStartupRecoveryAttempt: tunStartupRecoveryAttempt + 1);
                return;
            }

            throw;
        }
        finally
        {
            // Runs on both the success return and every exception from the try block, but not on
            // the early returns above it.
            UpdateUiState();
        }

        // Each value is the time since the previous Lap, because the timer restarts here. Example:
        // if the subscription refresh ends at 400 ms and the runtime check at 650 ms, the runtime
        // check logs 250 ms.
        void Lap(string phase)
        {
            Debug.WriteLine($"[connect] {phase}: {phaseTimer.ElapsedMilliseconds} ms");
            phaseTimer.Restart();
        }
    }

    /// <summary>
    /// Manual mode returns the current selection, matched again against the list. When its location
    /// uses automatic selection, the preferred variant of that location is returned instead. Auto
    /// mode probes the current list and, when signed in, refreshes it once and tries again.
    /// </summary>
    private async Task<VlessProfile?> ResolveConnectionTargetProfileAsync(ConnectionMode connectionMode)
    {
        if (connectionMode == ConnectionMode.Manual)
        {
            var selectedProfile = GetSelectedProfile();
            if (selectedProfile is not null && _profiles.Count > 0)
            {
                selectedProfile = FindEquivalentProfile(_profiles, selectedProfile.OriginalLink);
            }

            if (selectedProfile is null)
            {
                return null;
            }

            // If the location is not set to automatic selection, the manual choice is returned as
            // it is.
            if (!ShouldUseAutomaticSelectionForLocation(selectedProfile.EffectiveLocationKey))
            {
                return selectedProfile;
            }

            var orderedVariationsForLocation = GetOrderedLocationVariants(_profiles, selectedProfile.EffectiveLocationKey);
            var resolvedProfile = ResolveAutomaticProfileForLocation(orderedVariationsForLocation);
            // The resolved variant is saved and selected only when it differs from the current
            // selection, compared by ordinal link equality.
            if (!string.Equals(selectedProfile.OriginalLink, resolvedProfile.OriginalLink, StringComparison.Ordinal))
            {
                SaveAutomaticLocationSelection(resolvedProfile);
                SelectProfile(resolvedProfile, false, false);
            }

            return resolvedProfile;
        }

        // The network probe runs only when the list is empty, because && skips it otherwise. An
        // empty list on an online device falls through to auto selection.
        var deviceAppearsOffline = _profiles.Count == 0 && !await IsDeviceOnlineAsync();
        if (deviceAppearsOffline)
        {
            RecordConnectionAttemptFailure("no_route");
            throw new InvalidOperationException(_localization["ErrorDeviceOfflineMessage"]);
        }

        var userCountryCode = await TryResolveUserCountryCodeForAutoAsync();

        var selected = await TrySelectAutoProfileFromCurrentListAsync(userCountryCode);
        if (selected is not null)
        {
            // Only LastSelectedProfileOriginalLink is written here. The last-successful link waits
            // until the route is actually up.
            _settings.LastSelectedProfileOriginalLink = selected.OriginalLink;
            await PersistSettingsSilentlyAsync();
            AppendLog("Auto mode selected " + selected.DisplayName + " after Xray probe.");
            return selected;
        }

        // Without a session no refresh is tried, and the null result makes the caller throw its
        // no-reachable-server error.
        if (!HasAuthenticatedSession())
        {
            return null;
        }

        AppendLog("Auto mode did not find a reachable server in the current list. Refreshing the subscription once and retrying.");
        await RefreshProfilesAsync(showErrors: false);

        selected = await TrySelectAutoProfileFromCurrentListAsync(userCountryCode);
        if (selected is not null)
        {
            _settings.LastSelectedProfileOriginalLink = selected.OriginalLink;
            await PersistSettingsSilentlyAsync();
            AppendLog("Auto mode selected " + selected.DisplayName + " after refreshing the subscription.");
        }

        return selected;
    }

    private async Task DisconnectBecauseSubscriptionExpiredAsync()
    {
        // Nothing is done when there is no connection, no busy operation and no pending or running
        // resume reconnect.
        var handshakeInFlight = _resumeReconnectPending || _isResumeReconnectRunning;
        if (!_isConnected && !_isBusy && !handshakeInFlight)
        {
            return;
        }

        AppendLog("Subscription expired — stopping the VPN and cancelling reconnect attempts.");
        _resumeReconnectPending = false;
        _resumeReconnectProfileId = null;
        _resumeReconnectCts?.Cancel();

        // While a resume reconnect is running, DisconnectAsync is skipped and only its
        // cancellation token is cancelled here.
        if (!_isResumeReconnectRunning)
        {
            await DisconnectAsync();
        }

        SetBusy(false, null);
        UpdateUiState();
    }

    /// <summary>
    /// Clears the reconnect and connection tracking state first, then stops the infrastructure and
    /// clears the active profile. The telemetry flush that follows is still subject to its
    /// cooldown.
    /// </summary>
    private async Task DisconnectAsync()
    {
        _resumeReconnectPending = false;
        _resumeReconnectProfileId = null;
        _activeConnectionMode = null;
        _activeOutboundInterfaceFingerprint = null;
        _activeOutboundInterface = null;
        ResetAutoFailoverHealthState();
        ClearConnectionMetrics();
        CancelConnectionWarmup();
        _lastConnectionMutationUtc = DateTimeOffset.UtcNow;

        await StopConnectionInfrastructureAsync(clearActiveProfile: true, logMessage: "Native TUN stopped and the default route was removed.");
        ScheduleConnectionTelemetryFlush();
    }

    // Best-effort cleanup of a stale loopback proxy left behind by a hard process kill.
    private async Task ClearAbandonedSystemProxyAsync()
    {
        try
        {
            var cleared = await _systemProxyService.ClearAbandonedLoopbackProxyAsync();
            if (!string.IsNullOrWhiteSpace(cleared))
            {
                AppendLog("Abandoned system proxy cleared: its owner no longer answers on loopback (" + cleared + ").");
            }
        }
        catch (Exception exception)
        {
            AppendLog("Abandoned system proxy check skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// _disconnectRequested stays true for the whole cleanup, and the finally block restores it
    /// even on failure. StopConnectionInfrastructureAsync passes false, so the flag stays true
    /// after an intentional stop. The order of the steps is: default route, pinned routes, runtime
    /// processes, DNS flush, proxy.
    /// </summary>
    private async Task CleanupPreviousRuntimeAndRoutesAsync(bool restoreDisconnectRequested)
    {
        var previousDisconnectRequested = _disconnectRequested;
        _disconnectRequested = true;

        // Disposed when the method returns, so the suppression covers every cleanup step.
        using var routeChangeSuppression = _networkChangeWatcher.Suppress();

        try
        {
            await _tunRoutingService.DisableAsync(forceCleanup: true);
            await _tunRoutingService.DisablePinnedServerRouteAsync(forceCleanup: true);
            await _xrayService.CleanupManagedRuntimeProcessesAsync();
            await _tunRoutingService.TryFlushSystemDnsCacheAsync();
            await ClearAbandonedSystemProxyAsync();
        }
        finally
        {
            if (restoreDisconnectRequested)
            {
                _disconnectRequested = previousDisconnectRequested;
            }
        }
    }

    /// <summary>
    /// Retry is offered instead of Connect when the profile list is empty.
    /// </summary>
    private PrimaryActionKind GetPrimaryAction()
    {
        if (_isConnected)
        {
            return PrimaryActionKind.Disconnect;
        }

        return _profiles.Count == 0 ? PrimaryActionKind.Retry : PrimaryActionKind.Connect;
    }

    /// <summary>
    /// _isConnected drops first, and the kill switch is engaged before routes are removed, then
    /// reaffirmed after cleanup. The active profile is cleared only when clearActiveProfile is
    /// true.
    /// </summary>
    private async Task StopConnectionInfrastructureAsync(bool clearActiveProfile = false, string? logMessage = null)
    {
        ClearCoreBalancerState();
        _isConnected = false;
        await EngageKillSwitchProactivelyAsync(clearActiveProfile);
        await CleanupPreviousRuntimeAndRoutesAsync(restoreDisconnectRequested: false);
        await ReaffirmKillSwitchIfEngagedAsync();
        _activeOutboundInterfaceFingerprint = null;
        ResetAutoFailoverHealthState();
        CancelConnectionWarmup();
        _lastConnectionMutationUtc = DateTimeOffset.UtcNow;

        if (clearActiveProfile)
        {
            _activeProfile = null;
        }

        if (!string.IsNullOrWhiteSpace(logMessage))
        {
            AppendLog(logMessage);
        }

        UpdateUiState();
    }

    private VlessProfile? GetSelectedProfile()
    {
        return _selectedProfile;
    }

    /// <summary>
    /// The remembered profile drops gaming nodes, but the last-successful link still goes to
    /// OrderProfiles unchanged. Returns null when the list is empty.
    /// </summary>
    private async Task<VlessProfile?> TrySelectAutoProfileFromCurrentListAsync(string? userCountryCode)
    {
        if (_profiles.Count == 0)
        {
            return null;
        }

        var lastSuccessfulOriginalLink = _settings.LastSuccessfulProfileOriginalLink;
        var rememberedProfile = NodeLinkIdentity.FindInList(_profiles, lastSuccessfulOriginalLink);
        if (rememberedProfile?.Gaming is not null)
        {
            // Gaming nodes are destination-limited; auto mode keeps the full-service performance pool.
            rememberedProfile = null;
        }

        var candidates = _smartConnectService.OrderProfiles(_profiles, lastSuccessfulOriginalLink, userCountryCode).ToArray();
        return await SelectAutoProfileAsync(
            candidates,
            prioritizeLastSuccessful: true,
            rememberedProfile,
            userCountryCode);
    }

    private void SchedulePostConnectRefresh()
    {
        // Runs only in Auto mode with a session. Example: a refresh 3 minutes ago skips this one,
        // while 6 minutes ago enqueues it.
        if (_settings.ConnectionMode != ConnectionMode.Auto || !HasAuthenticatedSession())
        {
            return;
        }

        if (_settings.LastSubscriptionRefreshUtc is { } stamp &&
            DateTimeOffset.UtcNow - stamp < TimeSpan.FromMinutes(5))
        {
            AppendLog("Post-connect subscription refresh skipped because the server list was updated recently.");
            return;
        }

        // Errors from the refresh are caught and logged inside the delegate, so they do not reach
        // the enqueue failure label.
        EnqueueOnUiAndForget(async () =>
        {
            try
            {
                await RefreshProfilesAsync(showErrors: false);
            }
            catch (Exception exception)
            {
                AppendLog("Post-connect subscription refresh skipped: " + exception.Message);
            }
        }, "Post-connect subscription refresh failed");
    }

    /// <summary>
    /// Matching is by message text, ignoring case. The second phrase matches the message that
    /// ConnectCoreAsync passes to EnableAsync.
    /// </summary>
    private static bool IsTunInterfaceAppearanceFailure(Exception exception)
    {
        return exception is InvalidOperationException invalidOperation
               && (invalidOperation.Message.Contains("did not appear with an IPv4 interface index", StringComparison.OrdinalIgnoreCase)
                   || invalidOperation.Message.Contains("exited before the interface became ready", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Clears the once-only outcome flag. The server tag starts from the explicit profile, which
    /// may be null, and RecordConnectionAttemptTarget later overwrites it.
    /// </summary>
    private void BeginConnectionAttemptTelemetry(VlessProfile? explicitProfile)
    {
        _connectionAttemptOutcomeRecorded = false;
        _connectionAttemptServerTag = explicitProfile?.DisplayName;
    }

    private void RecordConnectionAttemptTarget(VlessProfile profile)
    {
        _connectionAttemptServerTag = profile.DisplayName;
    }

    private void RecordConnectionAttemptSuccess(VlessProfile profile, TimeSpan elapsed)
    {
        // Only the first outcome per attempt is reported. Later success or failure calls are
        // ignored until the flag is cleared.
        if (_connectionAttemptOutcomeRecorded)
        {
            return;
        }

        _connectionAttemptOutcomeRecorded = true;
        RecordConnectionAttempt(ConnectionTelemetryService.CreateSuccess(
            ResolveConnectionTelemetryProfile(),
            profile.DisplayName,
            (long)elapsed.TotalMilliseconds));
    }

    private void RecordConnectionAttemptFailure(string errorClass)
    {
        if (_connectionAttemptOutcomeRecorded)
        {
            return;
        }

        _connectionAttemptOutcomeRecorded = true;
        // Failures use the stored server tag, because the profile may not have been chosen when
        // the failure happened.
        RecordConnectionAttempt(ConnectionTelemetryService.CreateFailure(
            ResolveConnectionTelemetryProfile(),
            errorClass,
            _connectionAttemptServerTag));
    }

    private void RecordConnectionAttempt(ConnectionAttemptReport attempt)
    {
        // Reports are dropped without an account id. The RecordAsync task is discarded rather than
        // awaited.
        var accountId = _authSession?.User.Id;
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        _ = _connectionTelemetryService.RecordAsync(accountId, attempt);
    }

    private string ResolveConnectionTelemetryProfile()
    {
        // The effective region takes priority over the session user's region. Either one may be
        // null before normalization.
        return NormalizeRegionKey(_effectiveRegion ?? _authSession?.User.Region);
    }

    /// <summary>
    /// The message check comes first. The exception chain is then walked from outer to inner, and
    /// the first matching type wins. Example: an HttpRequestException wrapping SocketException
    /// HostNotFound gives "dns". An OperationCanceledException wrapping a TimeoutException gives
    /// "timeout".
    /// </summary>
    private static string ClassifyConnectionFailure(Exception exception)
    {
        if (IsTunInterfaceAppearanceFailure(exception))
        {
            return "no_route";
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case OperationCanceledException:
                    return HasInner<TimeoutException>(current)
                        ? "timeout"
                        : "cancelled";
                case VpnConflictException:
                    return "no_route";
                case AuthApiException apiException when apiException.StatusCode == HttpStatusCode.Unauthorized:
                    return "auth";
                case AuthApiException apiException when apiException.IsConnectivityFailure:
                    return "no_route";
                case AuthenticationException:
                    return "tls";
                case SocketException socketException:
                    return ClassifySocketFailure(socketException);
                case TimeoutException:
                    return "timeout";
            }
        }

        return "unknown";
    }

    private static bool HasInner<T>(Exception exception) where T : Exception
    {
        // Only inner exceptions are searched, not the exception passed in.
        for (var inner = exception.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is T)
            {
                return true;
            }
        }

        return false;
    }

    private static string ClassifySocketFailure(SocketException socketException)
    {
        // TimedOut maps to timeout, and the three name-lookup errors map to dns. Every other
        // socket error counts as tcp.
        return socketException.SocketErrorCode switch
        {
            SocketError.TimedOut => "timeout",
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "dns",
            _ => "tcp",
        };
    }

    private void ScheduleConnectionTelemetryFlush()
    {
        // Skipped while a flush is running, without a session, or within the cooldown since the
        // last scheduling.
        if (_isConnectionTelemetryFlushRunning
            || !HasAuthenticatedSession()
            || DateTimeOffset.UtcNow - _lastConnectionTelemetryFlushUtc < ConnectionTelemetryFlushCooldown)
        {
            return;
        }

        // The timestamp is set at scheduling time, so the cooldown starts even if the flush later
        // fails or returns early.
        _lastConnectionTelemetryFlushUtc = DateTimeOffset.UtcNow;
        EnqueueOnUiAndForget(FlushConnectionTelemetryAsync, "Connection telemetry flush failed");
    }

    private async Task FlushConnectionTelemetryAsync()
    {
        if (_isConnectionTelemetryFlushRunning)
        {
            return;
        }

        // The flag guards against overlapping runs and is cleared in finally, including after
        // early returns and exceptions.
        _isConnectionTelemetryFlushRunning = true;
        try
        {
            var accountId = _authSession?.User.Id;
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            // A missing token ends the flush quietly, and queued reports wait for a later flush.
            var accessToken = await EnsureValidAccountSessionAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            await _connectionTelemetryService.FlushAsync(_authApiService, accountId, accessToken);
        }
        finally
        {
            _isConnectionTelemetryFlushRunning = false;
        }
    }

    private void EvaluateDeviceNetworkIfNeeded(bool immediate = false)
    {
        if (_shutdownStarted || _isDeviceNetworkEvaluationRunning)
        {
            return;
        }

        // Rate limiting applies only to non-immediate calls while health is Unknown. A bad verdict
        // is checked again on every call.
        if (!immediate
            && _deviceNetworkHealth == ConnectionHealth.Unknown
            && DateTimeOffset.UtcNow - _lastDeviceNetworkProbeUtc < DeviceNetworkIdleProbeInterval)
        {
            return;
        }

        _isDeviceNetworkEvaluationRunning = true;
        // The continuation clears the flag on the thread pool whether the evaluation succeeds or
        // faults.
        _ = EvaluateDeviceNetworkAsync().ContinueWith(_ => _isDeviceNetworkEvaluationRunning = false, TaskScheduler.Default);
    }

    private async Task EvaluateDeviceNetworkAsync()
    {
        var interfaceFingerprint = BuildPhysicalInterfaceFingerprint();
        // A changed set of physical interfaces resets both the pending and the published health to
        // Unknown before probing.
        if (!string.Equals(interfaceFingerprint, _deviceNetworkInterfaceFingerprint, StringComparison.Ordinal))
        {
            _deviceNetworkInterfaceFingerprint = interfaceFingerprint;
            _pendingDeviceNetworkHealth = ConnectionHealth.Unknown;
            PublishDeviceNetworkHealth(ConnectionHealth.Unknown);
        }

        ConnectionHealth verdict;
        // No network or no physical interface gives NoNetwork without a probe. The probe time is
        // recorded only when a probe actually runs.
        if (!NetworkInterface.GetIsNetworkAvailable() || GetPhysicalInterfaceIndices().Count == 0)
        {
            verdict = ConnectionHealth.NoNetwork;
        }
        else
        {
            _lastDeviceNetworkProbeUtc = DateTimeOffset.UtcNow;
            verdict = await IsDeviceOnlineAsync() ? ConnectionHealth.Unknown : ConnectionHealth.NoInternet;
        }

        if (verdict == ConnectionHealth.Unknown)
        {
            _pendingDeviceNetworkHealth = ConnectionHealth.Unknown;
            PublishDeviceNetworkHealth(ConnectionHealth.Unknown);
            return;
        }

        // A bad verdict needs two identical readings in a row. The first NoInternet only becomes
        // pending, and a second NoInternet publishes it. A different reading replaces the pending
        // one.
        if (_pendingDeviceNetworkHealth != verdict)
        {
            _pendingDeviceNetworkHealth = verdict;
            return;
        }

        PublishDeviceNetworkHealth(verdict);
    }

    private void PublishDeviceNetworkHealth(ConnectionHealth health)
    {
        // Only a change is published, logged and reflected in the UI, so repeated equal verdicts
        // cause no UI churn.
        if (_deviceNetworkHealth == health)
        {
            return;
        }

        _deviceNetworkHealth = health;
        AppendLog(health == ConnectionHealth.Unknown
            ? "Device network looks fine again."
            : $"Device network verdict: {health}.");
        UpdateUiState();
    }

    private void ClearDeviceNetworkHealth()
    {
        _pendingDeviceNetworkHealth = ConnectionHealth.Unknown;
        PublishDeviceNetworkHealth(ConnectionHealth.Unknown);
    }

    private static string BuildPhysicalInterfaceFingerprint()
    {
        var indices = GetPhysicalInterfaceIndices();
        // Sorting makes the fingerprint independent of enumeration order: indices 12, 3 and 7 give
        // "3,7,12", and no interfaces give an empty string.
        return indices.Count == 0
            ? string.Empty
            : string.Join(",", indices.OrderBy(index => index));
    }
}
