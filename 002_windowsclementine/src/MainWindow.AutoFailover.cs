/*
 * Reacts to events that arrive off the UI thread or from the tray, such as theme changes, power
 * broadcasts, tray menu commands, external activation and shutdown, by queueing them on the
 * dispatcher before touching window state. It also polls core telemetry while diagnostics mode is
 * on. It runs Auto-mode failover: once the active profile is confirmed dead, it probes the other
 * variants of the same location first and then the whole profile list. The result is to keep the
 * current server, rebuild its tunnel, switch to a winner, or leave the tunnel up and report
 * failure. Many of these paths read and write the shared fields _isConnected, _isBusy, _settings
 * and _activeProfile; telemetry bookkeeping is guarded by _lifecycleGate and failover's connection
 * changes by _actionLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Callers on any thread can trigger a refresh because the work is queued on the dispatcher.
    /// Once shutdown has started nothing is queued. The TryEnqueue result is discarded, so a
    /// refused enqueue drops the refresh without logging.
    /// </summary>
    private void QueueThemeRefreshOnUiThread(string reason)
    {
        if (_shutdownStarted)
        {
            return;
        }

        _ = DispatcherQueue.TryEnqueue(() => RefreshThemeFromUiThread(reason));
    }

    /// <summary>
    /// Exceptions are logged with the triggering reason instead of rethrown, so a failed theme
    /// apply or UI update only costs one log line.
    /// </summary>
    private void RefreshThemeFromUiThread(string reason)
    {
        try
        {
            ApplyRequestedTheme();
            UpdateUiState();
        }
        catch (Exception exception)
        {
            AppendLog($"System theme refresh skipped after {reason}: {exception.Message}");
        }
    }

    /// <summary>
    /// Unlike the theme path, a refused enqueue here is logged, with the event code in hex; a
    /// suspend, for example, appears as 0x4.
    /// </summary>
    private void QueuePowerBroadcast(int eventCode)
    {
        if (_shutdownStarted)
        {
            return;
        }

        if (!DispatcherQueue.TryEnqueue(() => HandlePowerBroadcast(eventCode)))
        {
            AppendLog($"Power broadcast 0x{eventCode:X} skipped: UI dispatcher is not available.");
        }
    }

    // WM_POWERBROADCAST.PBT_APMSUSPEND == 0x0004
    private const int PowerBroadcastSuspend = 0x0004;

    // PBT_APMRESUMEAUTOMATIC == 0x0012: Windows woke the machine without anyone touching it.
    private const int PowerBroadcastResumeAutomatic = 0x0012;

    // PBT_APMRESUMESUSPEND == 0x0007: a user woke the machine.
    private const int PowerBroadcastResumeUser = 0x0007;

    // PBT_APMRESUMECRITICAL == 0x0006: Windows could not report a clean suspend (flat battery, crash).
    private const int PowerBroadcastResumeCritical = 0x0006;

    /// <summary>
    /// Only the four known transitions are logged. Any other event code falls through the switch
    /// with no effect.
    /// </summary>
    private void HandlePowerBroadcast(int eventCode)
    {
        switch (eventCode)
        {
            case PowerBroadcastSuspend:
                LogPowerTransition("WM_POWERBROADCAST: system is entering sleep");
                break;

            case PowerBroadcastResumeAutomatic:
                LogPowerTransition("WM_POWERBROADCAST: system resumed automatically");
                break;

            case PowerBroadcastResumeUser:
                LogPowerTransition("WM_POWERBROADCAST: user resumed the system");
                break;

            case PowerBroadcastResumeCritical:
                LogPowerTransition("WM_POWERBROADCAST: system resumed after a critical transition");
                break;
        }
    }

    /// <summary>
    /// Cheap gate that only starts a poll while connected, in diagnostics mode, with no poll
    /// running, and once TelemetryPollInterval has passed since the last successful poll. The
    /// returned task is discarded, so the poll's own catch blocks handle its failures.
    /// </summary>
    private void RefreshCoreTelemetryIfNeeded()
    {
        // _lastTelemetryPollUtc only advances on success, so a failed poll is retried on the next
        // call rather than a full interval later.
        if (!_isConnected ||
            !_settings.DiagnosticsMode ||
            _telemetryPollRunning ||
            DateTimeOffset.UtcNow - _lastTelemetryPollUtc < TelemetryPollInterval)
        {
            return;
        }

        _ = RefreshCoreTelemetryAsync();
    }

    /// <summary>
    /// The gate checks are repeated inside the lock because two calls can both pass the unlocked
    /// check in RefreshCoreTelemetryIfNeeded before either sets _telemetryPollRunning.
    /// </summary>
    private async Task RefreshCoreTelemetryAsync()
    {
        CancellationTokenSource? previousCancellation;
        CancellationTokenSource cancellation;

        // Under the lock this poll claims the running flag and installs a fresh token source,
        // taking the old one out so it can be cancelled afterwards.
        lock (_lifecycleGate)
        {
            if (!_isConnected || !_settings.DiagnosticsMode || _telemetryPollRunning)
            {
                return;
            }

            _telemetryPollRunning = true;
            previousCancellation = _telemetryPollCts;
            _telemetryPollCts = new CancellationTokenSource();
            cancellation = _telemetryPollCts;
        }

        // The previous source is cancelled outside the lock, so any cancellation callbacks
        // registered on it do not run while _lifecycleGate is held.
        CancelAndDispose(ref previousCancellation);

        try
        {
            var snapshot = await _xrayService.CollectCoreInstanceTelemetryAsync(cancellation.Token);
            // The snapshot is dropped if the poll was cancelled meanwhile, for example by
            // ClearCoreTelemetry, or if diagnostics was switched off, so stale numbers never reach
            // the UI.
            if (cancellation.Token.IsCancellationRequested || !_settings.DiagnosticsMode)
            {
                return;
            }

            _coreTrafficStats = snapshot.TrafficStats;
            _coreWorkingSetBytes = snapshot.WorkingSetBytes;
            _lastTelemetryPollUtc = DateTimeOffset.UtcNow;
            UpdateUiState();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppendLog($"Core telemetry refresh failed: {exception.Message}");
        }
        finally
        {
            lock (_lifecycleGate)
            {
                // Only the poll that still owns _telemetryPollCts clears the running flag. If
                // ClearCoreTelemetry or a newer poll has replaced the source, this finishing poll
                // must not reset state it no longer owns.
                if (ReferenceEquals(_telemetryPollCts, cancellation))
                {
                    _telemetryPollRunning = false;
                }
            }
        }
    }

    /// <summary>
    /// Cancels any in-flight poll and resets the timestamp to MinValue, so the next
    /// RefreshCoreTelemetryIfNeeded call polls at once instead of waiting a full interval.
    /// </summary>
    private void ClearCoreTelemetry()
    {
        CancelAndDispose(ref _telemetryPollCts);
        _coreTrafficStats = null;
        _coreWorkingSetBytes = null;
        _telemetryPollRunning = false;
        _lastTelemetryPollUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Negative values are clamped to zero, and each unit step divides by 1024, formatted with the
    /// current culture. Examples: 1023 gives 1023 B, 1536 gives 1.5 KB, and 3 × 1024³ gives 3 GB.
    /// KB and MB show at most one decimal and GB at most two.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        if (bytes < 1024)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0} B", bytes);
        }

        var kilobytes = bytes / 1024d;
        if (kilobytes < 1024d)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0:0.#} KB", kilobytes);
        }

        var megabytes = kilobytes / 1024d;
        if (megabytes < 1024d)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0:0.#} MB", megabytes);
        }

        var gigabytes = megabytes / 1024d;
        return string.Format(CultureInfo.CurrentCulture, "{0:0.##} GB", gigabytes);
    }

    /// <summary>
    /// The busy and connected checks run inside the queued callback, so they see the state when the
    /// request is processed, not when the tray item was clicked.
    /// </summary>
    private void OnTrayDisconnectRequested()
    {
        EnqueueOnUiAndForget(async () =>
        {
            if (_isBusy || !_isConnected)
            {
                return;
            }

            await RunBusyActionAsync(_localization["StatusDisconnecting"], DisconnectAsync);
        }, "Tray disconnect request failed");
    }

    private void OnTrayAutoConnectRequested()
    {
        EnqueueOnUiAndForget(async () => await RunTrayModeActionAsync(ConnectionMode.Auto), "Tray auto-connect request failed");
    }

    private void OnTrayManualConnectRequested()
    {
        EnqueueOnUiAndForget(async () => await RunTrayModeActionAsync(ConnectionMode.Manual), "Tray manual-connect request failed");
    }

    /// <summary>
    /// Works as a toggle: choosing the mode that is already connected disconnects. Otherwise a
    /// changed mode is saved with failover health reset. A live connection is then rebuilt in the
    /// new mode inside one busy action. If there is no live connection, the primary action runs
    /// instead.
    /// </summary>
    private async Task RunTrayModeActionAsync(ConnectionMode targetMode)
    {
        if (_isBusy)
        {
            return;
        }

        var activeMode = _isConnected ? _activeConnectionMode : null;
        if (_isConnected && activeMode == targetMode)
        {
            await RunBusyActionAsync(_localization["StatusDisconnecting"], DisconnectAsync);
            return;
        }

        if (_settings.ConnectionMode != targetMode)
        {
            _settings.ConnectionMode = targetMode;
            ResetAutoFailoverHealthState();
            await PersistSettingsSilentlyAsync();
        }

        SetCurrentView(false);
        ApplyStaticText();
        UpdateUiState();

        if (_isConnected)
        {
            await RunBusyActionAsync(_localization["StatusSwitchingServer"], async () =>
            {
                await DisconnectAsync();
                await ConnectAsync(showUserErrors: true);
            });
            return;
        }

        // Only Connect and Retry are handled here. Any other action kind does nothing, and the
        // connected case has already returned above.
        switch (GetPrimaryAction())
        {
            case PrimaryActionKind.Connect:
                await RunBusyActionAsync(_localization["StatusConnecting"], () => ConnectAsync(showUserErrors: true));
                break;

            case PrimaryActionKind.Retry:
                await RunBusyActionAsync(_localization["StatusConnecting"], () => RetryConnectionAsync(showUserErrors: false));
                break;
        }
    }

    /// <summary>
    /// The logs directory is created before being opened through the shell, so there is always a
    /// folder to show. Any failure appears as a localized error dialog instead of escaping this
    /// async void handler.
    /// </summary>
    private async void OnOpenLogsFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            AppPaths.EnsureDirectories();
            Process.Start(new ProcessStartInfo
            {
                FileName = AppPaths.LogsDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.Format("SettingsOpenLogsFolderFailed", exception.Message));
        }
    }

    /// <summary>
    /// Choosing a server from the tray forces Manual mode. Outside diagnostics, or when the
    /// location has a single variant, the click picks the location and automatic resolution chooses
    /// the node; an unknown profile id is ignored.
    /// </summary>
    private void OnTrayServerRequested(string profileId)
    {
        EnqueueOnUiAndForget(async () =>
        {
            var requestedProfile = NodeLinkIdentity.FindInList(_profiles, profileId);
            if (requestedProfile == null)
            {
                return;
            }

            if (_settings.ConnectionMode != ConnectionMode.Manual)
            {
                _settings.ConnectionMode = ConnectionMode.Manual;
                ResetAutoFailoverHealthState();
                // This save is not awaited. The settings are saved again, awaited, after the
                // selection below.
                _ = PersistSettingsSilentlyAsync();
            }

            var locationVariants = GetOrderedLocationVariants(_profiles, requestedProfile.EffectiveLocationKey);
            if (!_settings.DiagnosticsMode || locationVariants.Length == 1)
            {
                requestedProfile = ResolveAutomaticProfileForLocation(locationVariants);
                SaveAutomaticLocationSelection(requestedProfile);
            }
            else
            {
                // Diagnostics: the user picked one concrete variant, keep exactly it (no auto switch).
                SaveManualSelectionSnapshot(requestedProfile);
            }

            SelectProfile(requestedProfile, false, true);
            await PersistSettingsSilentlyAsync();
            SetCurrentView(false);
            UpdateUiState();
        }, "Tray server switch request failed");
    }

    /// <summary>
    /// Restores the window and refreshes the subscription only if the cached copy is older than 90
    /// seconds, without showing errors; HandleExternalActivationRequest does the same.
    /// </summary>
    private void ShowFromTray()
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            RestoreWindow();
            EnsureSubscriptionFreshAsync(force: false, maxAge: TimeSpan.FromSeconds(90), showErrors: false);
        });
    }

    public void HandleExternalActivationRequest()
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            RestoreWindow();
            EnsureSubscriptionFreshAsync(force: false, maxAge: TimeSpan.FromSeconds(90), showErrors: false);
        });
    }

    public void HandleExternalShutdownRequest()
    {
        EnqueueOnUiAndForget(async () =>
        {
            // The request is logged before shutdown begins, so it is recorded even if closing
            // fails.
            AppendLog("External shutdown requested.");
            await ShutdownAndCloseAsync();
        }, "External shutdown request failed");
    }

    private void ExitFromTray()
    {
        EnqueueOnUiAndForget(async () =>
        {
            await ShutdownAndCloseAsync();
        }, "Tray exit request failed");
    }

    private void ScheduleServerSwitch(VlessProfile targetProfile)
    {
        ScheduleServerSwitchReconnect(targetProfile);
    }

    /// <summary>
    /// Returns early when disconnected, or when the running tunnel pool already matches the manual
    /// candidates for the target, so reselecting the current server does not restart the tunnel.
    /// _disconnectRequested is cleared after teardown so the following ConnectAsync starts with no
    /// disconnect request set.
    /// </summary>
    private async Task SwitchServerAsync(VlessProfile targetProfile)
    {
        if (!_isConnected || IsRunningTunnelPoolSameAs(BuildManualModeCandidates(targetProfile)))
        {
            return;
        }

        AppendLog($"Switching server to {targetProfile.DisplayName}.");
        SelectProfile(targetProfile, false, false);
        await StopConnectionInfrastructureAsync();
        _disconnectRequested = false;
        await ConnectAsync(targetProfile, showUserErrors: true);
    }

    private async Task RunAutoFailoverAsync()
    {
        // Failover only runs in Auto mode, before shutdown, with an unexpired subscription, and
        // never alongside another failover run. The flag is cleared in finally so an exception
        // cannot block later failovers.
        if (_settings.ConnectionMode != ConnectionMode.Auto ||
            _shutdownStarted ||
            _isAutoFailoverRunning ||
            IsSubscriptionExpired())
        {
            return;
        }

        // The failed profile is captured up front. Later checks compare the active profile against
        // it to detect that another path has already changed the connection.
        var failedProfile = _activeProfile;
        if (failedProfile == null)
        {
            return;
        }

        _isAutoFailoverRunning = true;
        try
        {
            await RunAutoFailoverCoreAsync(failedProfile);
        }
        finally
        {
            _isAutoFailoverRunning = false;
        }
    }

    /// <summary>
    /// Order: wait to see whether the core recovers by itself, give up if the connection changed
    /// meanwhile, then under _actionLock sweep the location's variants, then the full list, and act
    /// on the selection.
    /// </summary>
    private async Task RunAutoFailoverCoreAsync(VlessProfile failedProfile)
    {
        _lastAutoFailoverRequestUtc = DateTimeOffset.UtcNow;
        BeginRecoveryEpisode($"{failedProfile.DisplayName} stopped answering");
        SetAutoFailoverSwitchingState(null);
        AppendLog($"Auto mode confirmed that {failedProfile.DisplayName} is no longer passing connectivity checks. Selecting a replacement server.");

        // When WaitForCoreFailoverAsync returns true the core has dealt with the failure itself,
        // so no sweep runs.
        if (await WaitForCoreFailoverAsync(failedProfile))
        {
            ResetAutoFailoverHealthState();
            return;
        }

        // Failover is abandoned if the user disconnected, the mode is no longer Auto, or the
        // active node is no longer the one that failed, for example because another path already
        // reconnected elsewhere.
        if (!_isConnected ||
            _disconnectRequested ||
            _settings.ConnectionMode != ConnectionMode.Auto ||
            !NodeLinkIdentity.SameNode(_activeProfile?.OriginalLink, failedProfile.OriginalLink))
        {
            ResetAutoFailoverHealthState();
            return;
        }

        // Holding _actionLock serialises the sweep and switch with other actions that take the
        // same lock. It is released in finally together with clearing the busy state.
        await _actionLock.WaitAsync();
        try
        {
            SetBusy(true, _localization["AutoFailoverSwitchingGenericMessage"]);

            var userCountryCode = await TryResolveUserCountryCodeForAutoAsync();

            // Prefer another variant of the same location first. Only when that fails do we
            // expand to the full pool — a location swap is the last resort.
            var locationVariants = GetOrderedLocationVariants(_profiles, failedProfile.EffectiveLocationKey);
            var selection = await SelectAutoFailoverProfileByFullSweepAsync(
                locationVariants,
                failedProfile,
                _activeOutboundInterface,
                "failover-local",
                failedProfile,
                userCountryCode);
            // The full-list sweep only runs when the local sweep found nothing and no network
            // restore is pending. A keep-current result carries a non-null target, so it skips the
            // second sweep.
            if (!HasPendingNetworkRecovery() && selection.TargetProfile == null)
            {
                AppendLog("Auto mode found no reachable variant at the current location. Expanding the sweep to the full server list.");
                selection = await SelectAutoFailoverProfileByFullSweepAsync(
                    BuildAutoFailoverSweepCandidates(failedProfile),
                    failedProfile,
                    _activeOutboundInterface,
                    "failover",
                    failedProfile,
                    userCountryCode);
            }

            if (HasPendingNetworkRecovery())
            {
                AppendLog("Auto mode ignored the failover sweep result because a network restore is already pending.");
                ResetAutoFailoverHealthState();
                return;
            }

            if (selection.KeepCurrentServer)
            {
                // The kept server is rechecked through the live tunnel. Passing means the outage
                // ended on its own; failing means the node is fine but the tunnel is not, so a
                // resume reconnect to the same profile is armed below.
                if (await _xrayService.CheckCurrentConnectionAsync(CancellationToken.None, false))
                {
                    AppendLog("Auto mode kept the current server: it answered during the sweep and the tunnel came back on its own.");
                    ResetAutoFailoverHealthState();
                    return;
                }

                // The node answers but the tunnel stays dead: rebuild the connection on the same server.
                AppendLog("Auto mode kept the current server (it answered during the sweep), but the tunnel is still dead: the broken part is the core's transport, not the node. Rebuilding the connection on the same server instead of waiting for TCP timeouts to expire.");
                _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                _resumeReconnectPending = true;
                _resumeReconnectProfileId = failedProfile.OriginalLink;
                ResetAutoFailoverHealthState();
                ScheduleResumeReconnect("The tunnel stayed dead while the current server kept answering.");
                return;
            }

            var replacementProfile = selection.TargetProfile;
            if (replacementProfile == null)
            {
                AppendLog("Auto mode could not find a reachable server. Keeping the current tunnel up: tearing it down would leave the machine with no internet at all, and 'nobody answered' is far more often a blind probe than every server dying at once.");
                CompleteRecoveryEpisodeFailed(
                    _localization["AutoFailoverNoServerTitle"],
                    _localization["AutoFailoverNoServerMessage"]);
                return;
            }

            // The old tunnel is only torn down once a replacement is known. Health state is reset
            // only if the new connection actually came up.
            await StopConnectionInfrastructureAsync();
            _disconnectRequested = false;

            SelectProfile(replacementProfile, false, false);
            SetAutoFailoverSwitchingState(replacementProfile.DisplayName);
            SetBusy(true, _localization.Format("AutoFailoverSwitchingMessage", replacementProfile.DisplayName));
            await ConnectAsync(replacementProfile, true, showUserErrors: false);
            if (_isConnected)
            {
                ResetAutoFailoverHealthState();
            }
        }
        catch (Exception exception)
        {
            // Any exception, including one thrown after the old tunnel was stopped, is turned into
            // a pending reconnect to the failed profile. That marks the connection down and
            // schedules a resume reconnect.
            AppendLog($"Auto mode failover failed: {exception.Message}");
            KeepReconnectPending(failedProfile, "Auto mode failover failed after stopping VPN. Reconnect remains pending.");
        }
        finally
        {
            SetBusy(false);
            _actionLock.Release();
        }
    }

    /// <summary>
    /// Builds a list keyed by OriginalLink so each link is probed once. The current profile is
    /// swapped for its equivalent in _profiles when one exists. If none is found, it only appears
    /// if _profiles contains it.
    /// </summary>
    private IReadOnlyList<VlessProfile> BuildAutoFailoverSweepCandidates(VlessProfile currentProfile)
    {
        var candidates = new Dictionary<string, VlessProfile>(StringComparer.Ordinal);
        var equivalentCurrentProfile = currentProfile != null && _profiles.Count > 0
            ? FindEquivalentProfile(_profiles, currentProfile.OriginalLink)
            : currentProfile;
        if (equivalentCurrentProfile != null)
        {
            candidates[equivalentCurrentProfile.OriginalLink] = equivalentCurrentProfile;
        }

        foreach (var profile in _profiles)
        {
            if (!candidates.ContainsKey(profile.OriginalLink))
            {
                candidates[profile.OriginalLink] = profile;
            }
        }

        return candidates.Values.ToArray();
    }

    /// <summary>
    /// Probes all candidates in one call. The current node is kept if it answered and is not a
    /// low-priority fallback. Otherwise reachable results are cut down to one winner per location,
    /// with keys compared case-insensitively. Smart-connect ranking picks among those winners, and
    /// latency order decides when it picks nothing.
    /// </summary>
    private async Task<AutoFailoverSweepSelection> SelectAutoFailoverProfileByFullSweepAsync(
        IReadOnlyList<VlessProfile> candidates,
        VlessProfile currentProfile,
        OutboundInterfaceInfo? outboundInterface,
        string probeKind,
        VlessProfile? preferredProfile = null,
        string? userCountryCode = null)
    {
        // An empty candidate list yields neither a target nor a keep, which the caller treats like
        // a sweep with no reachable server.
        if (candidates.Count == 0)
        {
            return new AutoFailoverSweepSelection(null, KeepCurrentServer: false);
        }

        // Compare LOCATION winners, not raw nodes: each reachable location is represented by
        // its best reachable variant, so one dead node never erases a location with a working sibling.
        AppendLog($"Auto mode full sweep is probing {candidates.Count} profile(s).");
        var results = await _xrayService.ProbeProfilesAsync(candidates, outboundInterface, CancellationToken.None);
        foreach (var result in results)
        {
            LogProbeResult(result, probeKind);
        }

        // If the node that started the failover is still answering, keep it right away instead of
        // comparing it against other locations. This only applies while the node is not a
        // low-priority fallback: there the sweep picks among all reachable locations.
        if (currentProfile != null && !_smartConnectService.IsLowPriorityFallback(currentProfile, userCountryCode))
        {
            // The stored latency of the kept node's probe is reused as the pending connection
            // latency, the same as for a switched-to winner.
            var currentProbe = results.FirstOrDefault(result => string.Equals(result.Profile.OriginalLink, currentProfile.OriginalLink, StringComparison.Ordinal));
            if (currentProbe?.Success == true)
            {
                _pendingConnectionProbeLatency = currentProbe.Elapsed;
                return new AutoFailoverSweepSelection(currentProfile, KeepCurrentServer: true);
            }
        }

        var reachableResults = results.Where(result => result.Success).ToArray();
        if (reachableResults.Length == 0)
        {
            AppendLog("Auto mode full sweep finished without a reachable profile.");
            return new AutoFailoverSweepSelection(null, KeepCurrentServer: false);
        }

        var locationWinners = reachableResults
            .GroupBy(result => result.Profile.EffectiveLocationKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => SelectLocationVariantWinner(group, preferredProfile))
            .ToArray();

        // Among the locations that are actually alive, let the smart-connect ranking choose;
        // plain latency decides only when it picks nothing.
        var winningProfile = _smartConnectService.SelectBestReachable(locationWinners, preferredProfile, userCountryCode);
        // The fallback order is lowest latency, then non-reserve, then display name, then
        // endpoint, so ties resolve the same way on every run. For example, two 80 ms winners
        // resolve to the one that is not a reserve.
        var discreteWinner = winningProfile == null
            ? locationWinners
                .OrderBy(result => result.Elapsed)
                .ThenBy(result => result.Profile.IsReserve ? 1 : 0)
                .ThenBy(result => result.Profile.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(result => result.Profile.Endpoint, StringComparer.OrdinalIgnoreCase)
                .First()
            : locationWinners.First(result => string.Equals(result.Profile.OriginalLink, winningProfile.OriginalLink, StringComparison.Ordinal));
        // The chosen probe's latency is stored so the connection that follows can report it
        // without probing again.
        _pendingConnectionProbeLatency = discreteWinner.Elapsed;
        AppendLog($"Auto mode full sweep selected {discreteWinner.Profile.DisplayName} ({discreteWinner.Elapsed.TotalMilliseconds:0} ms) " +
                  $"from {locationWinners.Length} reachable location winner(s).");
        return new AutoFailoverSweepSelection(discreteWinner.Profile, KeepCurrentServer: false);
    }

    /// <summary>
    /// The best reachable variant inside one location. Manual rotation (the preferred
    /// variant) is a tie-break, never a reason to beat a measurably faster sibling by more than
    /// <see cref="VariantSwitchHysteresis"/>.
    /// </summary>
    private static XrayProbeResult SelectLocationVariantWinner(
        IEnumerable<XrayProbeResult> locationGroup,
        VlessProfile? preferredProfile)
    {
        // Same ordering as the fallback in the sweep. Example: with the fastest sibling at 120 ms
        // and the preferred variant at 150 ms, the preferred one wins only if
        // VariantSwitchHysteresis is at least 30 ms.
        var ordered = locationGroup
            .OrderBy(result => result.Elapsed)
            .ThenBy(result => result.Profile.IsReserve ? 1 : 0)
            .ThenBy(result => result.Profile.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.Profile.Endpoint, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var fastest = ordered[0];
        if (preferredProfile == null)
        {
            return fastest;
        }

        // If the preferred variant did not answer, it is not in this group and the fastest is
        // returned.
        var reachablePreferred = ordered.FirstOrDefault(result =>
            string.Equals(result.Profile.OriginalLink, preferredProfile.OriginalLink, StringComparison.Ordinal));
        if (reachablePreferred == null || string.Equals(reachablePreferred.Profile.OriginalLink, fastest.Profile.OriginalLink, StringComparison.Ordinal))
        {
            return fastest;
        }

        // A preferred variant that is clearly slower than the fastest sibling loses the tie-break.
        return reachablePreferred.Elapsed - fastest.Elapsed <= VariantSwitchHysteresis
            ? reachablePreferred
            : fastest;
    }

    /// <summary>
    /// Marks the connection as down while remembering which profile to restore. Connection fields,
    /// metrics and warmup are cleared, and a resume reconnect is armed and scheduled. If _profiles
    /// has entries but none matches the target, the pending id and active profile become null.
    /// </summary>
    private void KeepReconnectPending(VlessProfile targetProfile, string logMessage)
    {
        if (IsSubscriptionExpired())
        {
            AppendLog("Auto mode did not arm a pending restore because the subscription is expired.");
            return;
        }

        var equivalentProfile = _profiles.Count == 0
            ? targetProfile
            : FindEquivalentProfile(_profiles, targetProfile.OriginalLink);

        _resumeReconnectPending = true;
        _resumeReconnectProfileId = equivalentProfile?.OriginalLink;
        _activeProfile = equivalentProfile;
        _isConnected = false;
        _activeConnectionMode = null;
        _activeOutboundInterfaceFingerprint = null;
        _activeOutboundInterface = null;
        ResetAutoFailoverHealthState();
        ClearConnectionMetrics();
        CancelConnectionWarmup();
        _lastConnectionMutationUtc = DateTimeOffset.UtcNow;
        AppendLog(logMessage);
        ScheduleResumeReconnect("Auto mode is waiting to restore the VPN.");
        UpdateUiState();
    }

    /// <summary>
    /// Ignored while busy, so a second click during an action cannot start another one.
    /// </summary>
    private async void OnPrimaryActionButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        switch (GetPrimaryAction())
        {
            case PrimaryActionKind.Connect:
                await RunBusyActionAsync(_localization["StatusConnecting"], () => ConnectAsync(showUserErrors: true));
                break;

            case PrimaryActionKind.Disconnect:
                await RunBusyActionAsync(_localization["StatusDisconnecting"], DisconnectAsync);
                break;

            case PrimaryActionKind.Retry:
                await RunBusyActionAsync(_localization["StatusConnecting"], () => RetryConnectionAsync(showUserErrors: false));
                break;
        }
    }

    private async void OnHeaderActionButtonClicked(object sender, RoutedEventArgs e)
    {
        // The header button toggles between the app settings section and the default section.
        await SetShellSectionAsync(_isSettingsView ? GetDefaultShellSection() : ShellSection.AppSettings);
    }

    private async void OnShellNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selection changes raised while code updates the navigation UI are ignored. Unknown tags
        // fall back to the Auto section, as "auto" itself does.
        if (_isApplyingShellNavigationUi)
        {
            return;
        }

        if (args.SelectedItemContainer is not NavigationViewItem { Tag: string tag })
        {
            return;
        }

        var section = tag switch
        {
            "manual" => ShellSection.Manual,
            "account" => ShellSection.Account,
            "app-settings" => ShellSection.AppSettings,
            "support" => ShellSection.Support,
            _ => ShellSection.Auto
        };

        await SetShellSectionAsync(section);
    }

    /// <summary>
    /// A list item stands for a location. Its concrete variant is resolved automatically, saved as
    /// the location choice, selected and persisted. Unlike the tray path, this does not change the
    /// connection mode.
    /// </summary>
    private async void OnProfilesItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ServerListItem serverItem)
        {
            return;
        }

        var resolvedProfile = ResolveAutomaticProfileForLocation(serverItem.Variants);
        SaveAutomaticLocationSelection(resolvedProfile);
        SelectProfile(resolvedProfile, false, true);
        await PersistSettingsSilentlyAsync();
    }

    private async void OnThemeModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic updates and reselecting the current theme do nothing. The theme is applied
        // before saving so the change shows at once.
        if (_isApplyingSettingsUi || ThemeModeComboBox.SelectedItem is not ThemeModeOption option || option.Mode == _settings.ThemeMode)
        {
            return;
        }

        _settings.ThemeMode = option.Mode;
        ApplyRequestedTheme();
        await PersistSettingsAsync();
        UpdateUiState();
    }

    private async void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The main settings combo box and the auth-screen one below share
        // ApplyLanguageSelectionAsync and the same guards against programmatic updates and
        // unchanged values.
        if (_isApplyingSettingsUi || LanguageComboBox.SelectedItem is not LanguageOption option || option.Language == _settings.Language)
        {
            return;
        }

        await ApplyLanguageSelectionAsync(option.Language);
    }

    private async void OnAuthLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingSettingsUi || AuthLanguageComboBox.SelectedItem is not LanguageOption option || option.Language == _settings.Language)
        {
            return;
        }

        await ApplyLanguageSelectionAsync(option.Language);
    }

}
