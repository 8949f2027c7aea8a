/*
 * Tracks the health and timing of a VPN connection for the main window. It records when a connect
 * request starts and logs when the route is ready and when internet access is confirmed. In
 * diagnostics mode it also looks up the public egress IP. A periodic health tick checks the route
 * and a probe, and in auto mode can move on to a delayed confirmation and then a failover. After
 * connecting, a warm-up runs on a background task; while it or its guard window is active, the
 * subscription refresh and failover confirmation hold back. Kill-switch methods bring the engaged
 * state in line with the connection state and merge overlapping requests through a running flag
 * and a pending flag. Closing the window unhooks static events, stops timers and cancels
 * outstanding work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Clementine.Tray;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using QRCoder;
using windows_clementine.Models;
using windows_clementine.Services;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;
using static Clementine.Tray.NativeInterop;
namespace windows_clementine;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resets every per-connection metric so the next attempt starts from nothing.
    /// InvalidateActivePublicIp also bumps the public IP generation, so a lookup still running for
    /// the old tunnel is discarded instead of shown.
    /// </summary>
    private void ClearConnectionMetrics()
    {
        _connectionStartedUtc = null;
        _connectRequestStartedUtc = null;
        _connectRequestProfileName = null;
        _connectRequestMode = null;
        _connectionConnectivityConfirmed = false;
        _activeProfileProbeLatency = null;
        _pendingConnectionProbeLatency = null;
        _lastRouteReadyElapsed = null;
        InvalidateActivePublicIp();
        ClearCoreTelemetry();
        UpdateAdvancedConnectionInfo();
    }
    private void BeginConnectionAttemptMetrics(VlessProfile? explicitProfile, int tunStartupRecoveryAttempt)
    {
        // Only the first attempt (0) starts the clock. TUN startup recovery retries keep the
        // original start time and mode, so the logged elapsed time covers the whole request rather
        // than the last retry.
        if (tunStartupRecoveryAttempt != 0)
        {
            return;
        }

        _connectRequestStartedUtc = DateTimeOffset.UtcNow;
        // The explicit profile can be null here. TrackConnectionAttemptTarget fills in the name
        // once a concrete profile is known.
        _connectRequestProfileName = explicitProfile?.DisplayName;
        _connectRequestMode = _settings.ConnectionMode;
        // Clearing the flag re-arms LogConnectivityConfirmed, which logs at most once per attempt.
        _connectionConnectivityConfirmed = false;
        _lastRouteReadyElapsed = null;
    }
    /// <summary>
    /// Overwrites only the name and leaves the start time and mode captured by
    /// BeginConnectionAttemptMetrics.
    /// </summary>
    private void TrackConnectionAttemptTarget(VlessProfile profile)
    {
        _connectRequestProfileName = profile.DisplayName;
    }
    private void LogRouteReadyMetrics(VlessProfile profile, TimeSpan elapsed)
    {
        _lastRouteReadyElapsed = elapsed;

        // Prefers the mode captured when the request began, so changing the setting mid-connect
        // does not relabel the attempt in the log.
        var modeName = (_connectRequestMode ?? _settings.ConnectionMode) == ConnectionMode.Auto ? "auto" : "manual";
        // Prefers the latency measured on the live connection and falls back to the probe latency
        // recorded before connecting. If neither exists, the log prints "n/a".
        var profileProbe = _activeProfileProbeLatency ?? _pendingConnectionProbeLatency;
        AppendLog($"VPN route became ready after {elapsed.TotalMilliseconds:0} ms ({modeName}, {profile.DisplayName}, profile probe {(profileProbe.HasValue ? $"{profileProbe.Value.TotalMilliseconds:0} ms" : "n/a")}).");
    }
    private void LogConnectivityConfirmed(string source, int? warmupAttempt = null)
    {
        // Fires at most once per attempt, and never when no attempt was begun, for example after
        // ClearConnectionMetrics has nulled the start time.
        if (_connectionConnectivityConfirmed || _connectRequestStartedUtc == null)
        {
            return;
        }

        _connectionConnectivityConfirmed = true;
        // Measured from the connect request, not from route-ready. A request begun 2.35 s earlier
        // logs "2350 ms".
        var elapsed = DateTimeOffset.UtcNow - _connectRequestStartedUtc.Value;
        var profileName = string.IsNullOrWhiteSpace(_connectRequestProfileName) ? "unknown profile" : _connectRequestProfileName;
        var modeName = (_connectRequestMode ?? _settings.ConnectionMode) == ConnectionMode.Auto ? "auto" : "manual";
        // Becomes, for example, " on warm-up attempt 3", or nothing when the caller passes no
        // attempt number.
        var warmupText = warmupAttempt.HasValue ? $" on warm-up attempt {warmupAttempt.Value}" : string.Empty;
        AppendLog($"VPN internet was confirmed after {elapsed.TotalMilliseconds:0} ms ({modeName}, {profileName}) via {source}{warmupText}.");
    }
    private void LogConnectivityStillPending()
    {
        // Uses the same guards as LogConnectivityConfirmed but sets no flag, so it may log more
        // than once and a later confirmation still logs.
        if (_connectionConnectivityConfirmed || _connectRequestStartedUtc == null)
        {
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - _connectRequestStartedUtc.Value;
        var profileName = string.IsNullOrWhiteSpace(_connectRequestProfileName) ? "unknown profile" : _connectRequestProfileName;
        var modeName = (_connectRequestMode ?? _settings.ConnectionMode) == ConnectionMode.Auto ? "auto" : "manual";
        AppendLog($"VPN internet has not been confirmed yet after {elapsed.TotalMilliseconds:0} ms ({modeName}, {profileName}). Clementine will keep checking in the background.");
    }
    private void RetryActivePublicIpIfNeeded()
    {
        // A lookup starts only if connected, diagnostics are on, no address is resolved yet, none
        // is already running, and at least PublicIpRefreshRetryInterval has passed since the last
        // attempt.
        if (!_isConnected
            || !_settings.DiagnosticsMode
            || _activePublicIpResolved
            || _activePublicIpRefreshRunning
            || DateTimeOffset.UtcNow - _lastPublicIpRefreshAttemptUtc < PublicIpRefreshRetryInterval)
        {
            return;
        }

        // Fire-and-forget: RefreshActivePublicIpAsync handles its own exceptions and updates state
        // when it finishes.
        _ = RefreshActivePublicIpAsync();
    }
    private void InvalidateActivePublicIp()
    {
        // A new connection (or a node switch) can change the egress address: the answer we
        // hold now describes the old tunnel and must not be shown for the new one.
        _publicIpGeneration++;
        _activePublicIpAddress = null;
        _activePublicIpResolved = false;
        // MinValue makes the retry-interval check pass at once, so RetryActivePublicIpIfNeeded can
        // look up the new tunnel's address on its next call.
        _lastPublicIpRefreshAttemptUtc = DateTimeOffset.MinValue;
        // Cancels any lookup in flight. Its handlers then see the bumped generation and leave the
        // fields alone.
        _publicIpRefreshCts?.Cancel();
    }
    private async Task RefreshActivePublicIpAsync()
    {
        // The running flag keeps two lookups from overlapping. Without diagnostics mode nothing is
        // queried at all.
        if (_activePublicIpRefreshRunning || !_settings.DiagnosticsMode)
        {
            return;
        }

        _publicIpRefreshCts?.Cancel();
        _publicIpRefreshCts?.Dispose();
        // The 8-second token caps the whole parallel lookup in GetPublicIpAddressAsync, on top of
        // that method's own per-request timeouts.
        _publicIpRefreshCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var cancellationToken = _publicIpRefreshCts.Token;
        // The captured generation is compared after each await. If InvalidateActivePublicIp ran in
        // between, the values differ and the answer belongs to the old tunnel.
        var generation = _publicIpGeneration;

        _activePublicIpRefreshRunning = true;
        // Stamped before the await, so the retry interval is counted from when the attempt began.
        _lastPublicIpRefreshAttemptUtc = DateTimeOffset.UtcNow;
        try
        {
            var activeIp = await GetPublicIpAddressAsync(cancellationToken);
            if (generation != _publicIpGeneration)
            {
                AppendLog("Public IP answer arrived after the node changed and was discarded.");
                return;
            }

            // If the connection dropped during the lookup, nothing is stored.
            if (_isConnected)
            {
                // On an empty answer the localized "unavailable" text is shown, but the resolved
                // flag stays false, so RetryActivePublicIpIfNeeded will try again later.
                _activePublicIpAddress = string.IsNullOrWhiteSpace(activeIp)
                    ? _localization["AdvancedConnectionIpUnavailable"]
                    : activeIp;
                _activePublicIpResolved = !string.IsNullOrWhiteSpace(activeIp);
                UpdateAdvancedConnectionInfo();
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the 8-second token fires or the lookup is cancelled. The UI is touched
            // only if this lookup still belongs to the current tunnel.
            if (_isConnected && generation == _publicIpGeneration)
            {
                _activePublicIpAddress = _localization["AdvancedConnectionIpUnavailable"];
                _activePublicIpResolved = false;
                UpdateAdvancedConnectionInfo();
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Public IP diagnostics refresh failed: {ex.Message}");
            if (_isConnected && generation == _publicIpGeneration)
            {
                _activePublicIpAddress = _localization["AdvancedConnectionIpUnavailable"];
                _activePublicIpResolved = false;
                UpdateAdvancedConnectionInfo();
            }
        }
        finally
        {
            // Runs on every path, including the stale-generation return, so a later refresh is
            // never blocked.
            _activePublicIpRefreshRunning = false;
        }
    }
    /// <summary>
    /// Queries every URI in PublicIpCheckUris at once and returns the first non-empty answer to
    /// arrive, without waiting for slower services. Returns null when every service fails or
    /// returns nothing parseable.
    /// </summary>
    private static async Task<string?> GetPublicIpAddressAsync(CancellationToken cancellationToken)
    {
        // UseProxy is false, so the lookup goes out directly instead of through a system proxy.
        // Each request gets a 3 s connect limit and a 6 s overall limit.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
        };
        using var httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(6),
        };

        // ToList starts every request now instead of one at a time.
        var lookupTasks = PublicIpCheckUris
            .Select(uri => FetchPublicIpFromUriAsync(httpClient, uri, cancellationToken))
            .ToList();

        while (lookupTasks.Count > 0)
        {
            // WhenAny yields whichever request finished first. Awaiting it returns its value, or
            // rethrows if it ended in cancellation, which reaches the caller's
            // OperationCanceledException handler.
            var completedTask = await Task.WhenAny(lookupTasks);
            lookupTasks.Remove(completedTask);

            var publicIp = await completedTask;
            if (!string.IsNullOrWhiteSpace(publicIp))
            {
                return publicIp;
            }
        }

        return null;
    }
    private static async Task<string?> FetchPublicIpFromUriAsync(HttpClient httpClient, Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            // Any failure that is not caused by the shared token being cancelled becomes null, so
            // one bad service cannot end the race. Failures after cancellation propagate so the
            // caller sees the cancellation.
            var response = await httpClient.GetStringAsync(uri, cancellationToken);
            return ExtractPublicIpAddress(response);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
    private static string? ExtractPublicIpAddress(string response)
    {
        foreach (var rawLine in response.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("ip=", StringComparison.OrdinalIgnoreCase))
            {
                line = line[3..].Trim();
            }

            // IPAddress.TryParse accepts both IPv4 and IPv6 text. The first line that parses wins.
            if (IPAddress.TryParse(line, out _))
            {
                return line;
            }
        }

        return null;
    }
    private async void OnSubscriptionRefreshTimerTick(object sender, object e)
    {
        // Skipped while shutting down, busy, waiting for the network at startup, or during the
        // warm-up or its guard window, so background refresh stays out of connection setup.
        if (_shutdownStarted || _isBusy || _startupConnectPendingForNetwork || IsConnectionWarmupActive())
        {
            return;
        }

        try
        {
            // Not forced: it passes the background interval as the maximum age and suppresses
            // error UI.
            await EnsureSubscriptionFreshAsync(force: false, maxAge: BackgroundSubscriptionRefreshInterval, showErrors: false);
        }
        catch (Exception ex)
        {
            AppendLog($"Background subscription refresh error: {ex.Message}");
        }
    }
    private async void OnConnectionHealthTimerTick(object sender, object e)
    {
        // Runs on every tick, even when disconnected, before the gating checks below.
        EvaluateDeviceNetworkIfNeeded();

        // Health work needs a live connection with an active profile and no other connection
        // operation, shutdown, earlier tick or warm-up in progress.
        if (!_isConnected
            || _activeProfile is null
            || _isBusy
            || _isAutoFailoverRunning
            || _shutdownStarted
            || _isConnectionHealthCheckRunning
            || _isConnectionWarmupRunning)
        {
            return;
        }

        // The handler awaits several times, so this flag stops a later tick from starting a second
        // check. The finally block clears it.
        _isConnectionHealthCheckRunning = true;

        try
        {
            // A pending network recovery has its own reconnect; counting the same break here
            // would start a second one on top of it.
            if (HasPendingNetworkRecovery())
            {
                ResetAutoFailoverHealthState(clearUiState: true);
                return;
            }

            // True means an interface change was detected and handled on that path. The failover
            // state is reset so this tick does not count it as a failure too.
            if (await TryHandlePhysicalInterfaceChangeAsync("Periodic interface check."))
            {
                ResetAutoFailoverHealthState(clearUiState: true);
                return;
            }

            // Before judging the tunnel, check that its default route is still in effect. If
            // another VPN took the route, a reconnect cannot win it back while that VPN holds it,
            // so keep the session and notify once. Otherwise schedule a reconnect to take the
            // route back.
            if (!await _tunRoutingService.IsTunDefaultRouteEffectiveAsync(CancellationToken.None))
            {
                // Conflicts are looked up only after the route check fails, and matched against
                // the primary TUN interface.
                var conflicts = _tunRoutingService.DetectActiveConflicts(XrayService.PrimaryTunInterfaceName);
                if (conflicts.Count > 0)
                {
                    // One log entry and one balloon per takeover; the flag is cleared once the
                    // route is back with the tunnel.
                    if (!_foreignVpnOwnsEgressNotified)
                    {
                        _foreignVpnOwnsEgressNotified = true;
                        AppendLog("Another VPN took the default route (" + string.Join(", ", conflicts) + "). Keeping the current session: a reconnect cannot win the route back while that VPN holds it, and tearing the tunnel down would only start a fight. The route returns on its own once that VPN goes away.");
                        ShowOtherWarningBalloon(_localization["ErrorConflictTitle"], _localization["ForeignVpnTookRouteMessage"]);
                    }

                    return;
                }

                AppendLog("The default route no longer points at the Clementine tunnel: user traffic is leaving outside it. Scheduling a reconnect to take the route back.");
                // Stamps the reconnect time and stores the active profile's OriginalLink so the
                // scheduled reconnect targets the same profile.
                _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                _resumeReconnectPending = true;
                _resumeReconnectProfileId = _activeProfile.OriginalLink;
                ScheduleResumeReconnect("The tunnel lost the default route.");
                return;
            }

            // The route is back with the tunnel, so a later takeover is reported again.
            _foreignVpnOwnsEgressNotified = false;

            // Manual mode never fails over: once internet was confirmed, this probe has nothing left to decide.
            var confirmationOnly = _settings.ConnectionMode != ConnectionMode.Auto;
            // Captured before the probe, so the guard window is judged as of this tick.
            var warmupGuardActive = DateTimeOffset.UtcNow < _connectionWarmupGuardUntilUtc;
            if (confirmationOnly && _connectionConnectivityConfirmed)
            {
                return;
            }

            // The probe's duration becomes the live profile latency shown in the route-ready log
            // and the advanced info.
            var healthCheckStopwatch = Stopwatch.StartNew();
            var routeIsHealthy = await _xrayService.CheckCurrentConnectionAsync();
            healthCheckStopwatch.Stop();
            if (routeIsHealthy)
            {
                ClearDeviceNetworkHealth();
                LogConnectivityConfirmed("the regular health check");
                // A nonzero count means an earlier tick failed, so this success is logged as a
                // recovery.
                if (_connectionHealthFailureCount > 0)
                {
                    AppendLog("VPN health check recovered.");
                }
                CompleteRecoveryEpisodeRestored(_activeProfile);
                _activeProfileProbeLatency = healthCheckStopwatch.Elapsed;
                UpdateAdvancedConnectionInfo();
                ResetAutoFailoverHealthState(clearUiState: true);
                return;
            }

            // In manual mode a failed probe changes nothing; the next tick simply probes again.
            if (confirmationOnly)
            {
                return;
            }

            if (warmupGuardActive)
            {
                AppendLog("VPN health check is still inside the post-connect guard window. Clementine will keep the current route and try again.");
                return;
            }

            // A confirmation probe is already pending, and scheduling another would restart its
            // delay.
            if (_isAutoFailoverConfirmScheduled)
            {
                return;
            }

            // A failed egress probe is not proof of a dead tunnel: the probe can lose a race or
            // trip over a slow site while the tunnel is busy moving bytes. The core's own byte
            // counters tell those apart, and if they are climbing the route is alive.
            if (await IsTunnelPassingTrafficAsync())
            {
                AppendLog("VPN health check timed out, but the core's counters kept growing: the tunnel is busy, not dead. Keeping the current server.");
                LogConnectivityConfirmed("the core traffic counters");
                ResetAutoFailoverHealthState(clearUiState: true);
                return;
            }

            // If the device's own network is at fault, switching nodes would not help, so no
            // failover is scheduled.
            if (ConnectionHealthClassifier.IsAboutDeviceNetwork(_deviceNetworkHealth))
            {
                AppendLog($"Auto failover is not scheduled: {DescribeConnectionHealth(_deviceNetworkHealth)}.");
                ResetAutoFailoverHealthState(clearUiState: true);
                return;
            }

            // The first failure sets the count to 1; the confirmation probe raises it to at least
            // 2.
            _connectionHealthFailureCount = 1;
            // Classify the failure for the log before scheduling the confirmation probe.
            var evidence = await ClassifyConnectionHealthAsync(tunnelHealthy: false);
            AppendLog($"VPN health check failed once ({DescribeConnectionHealth(evidence)}). Scheduling a confirmation probe before touching the connection.");
            ScheduleAutoFailoverConfirm();
        }
        catch (Exception ex)
        {
            AppendLog($"VPN health check error: {ex.Message}");
        }
        finally
        {
            _isConnectionHealthCheckRunning = false;
        }
    }
    /// <summary>
    /// Reads the core's proxy byte counters twice, TunnelTrafficProbeWindow apart. For example,
    /// 1,000,000 then 1,010,000 bytes is a rise of 10,000, which is at least 4096, so it returns
    /// true. If either read returns null, it returns false, so an unreadable counter never hides a
    /// failed probe.
    /// </summary>
    private async Task<bool> IsTunnelPassingTrafficAsync()
    {
        var before = await _xrayService.QueryTrafficStatsAsync();
        if (before is null)
        {
            return false;
        }

        await Task.Delay(TunnelTrafficProbeWindow);

        var after = await _xrayService.QueryTrafficStatsAsync();
        if (after is null)
        {
            return false;
        }

        return after.ProxyTotalBytes - before.ProxyTotalBytes >= 4096;
    }
    private async Task<ConnectionHealth> ClassifyConnectionHealthAsync(bool tunnelHealthy)
    {
        // Transport requires both the OS reporting a network and at least one physical interface
        // index.
        var hasTransport = NetworkInterface.GetIsNetworkAvailable() && GetPhysicalInterfaceIndices().Count > 0;

        // Without any transport the direct-internet probe is skipped: it would only spend its
        // timeout to report what the interface table already says.
        var directInternetReachable = hasTransport ? await IsDeviceOnlineAsync() : false;

        // Captive-portal detection is passed as null, meaning not checked, and the classifier
        // decides from the other three observations.
        return ConnectionHealthClassifier.Classify(new ConnectionHealthObservations(
            HasNetworkTransport: hasTransport,
            DirectInternetReachable: directInternetReachable,
            CaptivePortalDetected: null,
            TunnelHealthy: tunnelHealthy));
    }
    /// <summary>
    /// Text for log lines only. Any value not listed reads as "could not be determined".
    /// </summary>
    private static string DescribeConnectionHealth(ConnectionHealth health) => health switch
    {
        ConnectionHealth.NoNetwork => "no network transport at all",
        ConnectionHealth.NoInternet => "the internet is unreachable outside the tunnel too",
        ConnectionHealth.CaptivePortal => "the network is behind a captive portal",
        ConnectionHealth.RestrictedNetwork => "the network answers only part of the internet",
        ConnectionHealth.NodeUnreachable => "the internet works, this node does not",
        ConnectionHealth.Healthy => "healthy",
        _ => "could not be determined",
    };
    private void SchedulePostConnectWarmup()
    {
        // Cancels any earlier warm-up first, so at most one loop runs. The guard window then
        // starts from now.
        CancelConnectionWarmup();
        _connectionWarmupGuardUntilUtc = DateTimeOffset.UtcNow + ConnectionWarmupGuardWindow;

        _connectionWarmupCts = new CancellationTokenSource();
        var cancellationToken = _connectionWarmupCts.Token;
        _isConnectionWarmupRunning = true;

        // The loop primes the connection until transport is reachable or
        // ConnectionWarmupMaxDuration passes. Each attempt's token is linked to the warm-up token
        // and also expires after ConnectionWarmupAttemptTimeout.
        _ = Task.Run(async () =>
        {
            try
            {
                var warmupStartedAtUtc = DateTimeOffset.UtcNow;
                var deadlineUtc = warmupStartedAtUtc + ConnectionWarmupMaxDuration;
                var attempt = 0;
                while (DateTimeOffset.UtcNow < deadlineUtc)
                {
                    attempt++;
                    cancellationToken.ThrowIfCancellationRequested();
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    attemptCts.CancelAfter(ConnectionWarmupAttemptTimeout);
                    var snapshot = await _xrayService.PrimeCurrentConnectionAsync(attemptCts.Token);
                    // Reaching the transport is enough to finish. HTTP success only decides which
                    // confirmation is logged.
                    if (snapshot.HasTransport)
                    {
                        if (snapshot.HasHttp)
                        {
                            LogConnectivityConfirmed("the post-connect warm-up", attempt);
                            AppendLog($"Connection warm-up completed on attempt {attempt}.");
                        }
                        else
                        {
                            LogConnectivityConfirmed("the post-connect transport warm-up", attempt);
                            AppendLog($"Connection transport became reachable during warm-up via {snapshot.TransportProbe ?? "an active probe"}. Clementine finished warm-up without extra HTTP retries.");
                        }

                        // Ending the guard window at once lets health checks and failover
                        // confirmation act without waiting out the full window.
                        _connectionWarmupGuardUntilUtc = DateTimeOffset.UtcNow;
                        return;
                    }

                    // Sleeps only when the delay ends before the deadline. Near the deadline the
                    // delay is skipped and attempts run back to back until it passes.
                    if (DateTimeOffset.UtcNow + ConnectionWarmupRetryDelay < deadlineUtc)
                    {
                        await Task.Delay(ConnectionWarmupRetryDelay, cancellationToken);
                    }
                }

                // The deadline passed without reachable transport. Confirmation is left to the
                // regular health checks.
                LogConnectivityStillPending();
                AppendLog("Connection warm-up finished without an early health confirmation. Regular health checks will continue.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppendLog($"Connection warm-up skipped: {ex.Message}");
            }
            finally
            {
                // If cancelled, the flag is left alone: CancelConnectionWarmup already cleared it,
                // and a newer warm-up may have set it again, which clearing here would undo.
                if (!cancellationToken.IsCancellationRequested)
                {
                    _isConnectionWarmupRunning = false;
                }
            }
        }, cancellationToken);
    }
    /// <summary>
    /// Clears the running flag itself because the cancelled task's finally skips it. It also ends
    /// the guard window at once.
    /// </summary>
    private void CancelConnectionWarmup()
    {
        _connectionWarmupCts?.Cancel();
        _connectionWarmupCts?.Dispose();
        _connectionWarmupCts = null;
        _isConnectionWarmupRunning = false;
        _connectionWarmupGuardUntilUtc = DateTimeOffset.UtcNow;
    }
    /// <summary>
    /// Active while the background loop runs or until the guard deadline passes, whichever is
    /// later.
    /// </summary>
    private bool IsConnectionWarmupActive()
    {
        return _isConnectionWarmupRunning || DateTimeOffset.UtcNow < _connectionWarmupGuardUntilUtc;
    }
    /// <summary>
    /// Replaces any pending confirmation with a fresh token. The scheduled flag keeps the health
    /// tick from queuing another one.
    /// </summary>
    private void ScheduleAutoFailoverConfirm()
    {
        CancelAndDispose(ref _autoFailoverConfirmCts);
        _autoFailoverConfirmCts = new CancellationTokenSource();
        _isAutoFailoverConfirmScheduled = true;
        var cancellationToken = _autoFailoverConfirmCts.Token;

        EnqueueOnUiAndForget(() => RunAutoFailoverConfirmAsync(cancellationToken), "Auto failover confirmation failed");
    }
    private async Task RunAutoFailoverConfirmAsync(CancellationToken cancellationToken)
    {
        // A cancellation during the delay throws out of the await; the check below covers a
        // cancellation that lands just as the delay ends.
        await Task.Delay(AutoFailoverConfirmDelay, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The pending state is cleared before the re-checks, so every return path below leaves no
        // confirmation scheduled.
        _isAutoFailoverConfirmScheduled = false;
        CancelAndDispose(ref _autoFailoverConfirmCts);

        // Conditions may have changed during the delay, for example a switch to manual mode or a
        // disconnect, so each is checked again.
        if (_settings.ConnectionMode != ConnectionMode.Auto
            || !_isConnected
            || _activeProfile is null
            || _shutdownStarted
            || _isBusy
            || _isAutoFailoverRunning
            || IsSubscriptionExpired())
        {
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        if (IsConnectionWarmupActive())
        {
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        if (HasPendingNetworkRecovery())
        {
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        if (await _xrayService.CheckCurrentConnectionAsync(CancellationToken.None, true))
        {
            AppendLog("VPN health check recovered during the auto mode confirmation probe.");
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        // Math.Max keeps the count at least 2 even if a reset zeroed it in the meantime: 1 becomes
        // 2, and 0 also becomes 2.
        _connectionHealthFailureCount = Math.Max(1, _connectionHealthFailureCount) + 1;
        AppendLog($"Auto mode confirmed that the current route is unhealthy ({_connectionHealthFailureCount} failed probes).");

        // If the device has no direct internet, a different node would fail too.
        if (!await IsDeviceOnlineAsync())
        {
            AppendLog("Auto failover is paused because no direct internet connection is available.");
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        // Compared with the time of the previous failover request, so back-to-back switches are
        // spaced by AutoFailoverRequestCooldown.
        var elapsedSinceLastRequest = DateTimeOffset.UtcNow - _lastAutoFailoverRequestUtc;
        if (elapsedSinceLastRequest < AutoFailoverRequestCooldown)
        {
            AppendLog("Auto failover is paused because the previous switch happened too recently.");
            ResetAutoFailoverHealthState(clearUiState: true);
            return;
        }

        await RunAutoFailoverAsync();
    }
    /// <summary>
    /// Cancels any pending confirmation, zeroes the failure count, and optionally clears the
    /// failover indicators in the UI.
    /// </summary>
    private void ResetAutoFailoverHealthState(bool clearUiState = true)
    {
        if (_isAutoFailoverConfirmScheduled || _autoFailoverConfirmCts is not null)
        {
            CancelAndDispose(ref _autoFailoverConfirmCts);
        }

        _isAutoFailoverConfirmScheduled = false;
        _connectionHealthFailureCount = 0;

        if (clearUiState)
        {
            ClearAutoFailoverUiState();
        }
    }
    /// <summary>
    /// Off never blocks. Auto blocks only while disconnected with a profile still active or a
    /// network recovery pending. Always blocks whenever disconnected. Unlisted modes behave as Off.
    /// </summary>
    private bool ComputeKillSwitchDesiredState() => _settings.KillSwitchMode switch
    {
        KillSwitchMode.Off => false,
        KillSwitchMode.Auto => !_isConnected && (_activeProfile is not null || HasPendingNetworkRecovery()),
        KillSwitchMode.Always => !_isConnected,
        _ => false,
    };
    /// <summary>
    /// Calls that arrive while a reconcile is running only set the pending flag. The running loop
    /// then recomputes and repeats until no new request came in, so the final state follows the
    /// latest settings.
    /// </summary>
    private async Task EnsureKillSwitchStateAsync()
    {
        if (_shutdownStarted)
        {
            return;
        }

        if (_isKillSwitchReconcileRunning)
        {
            _killSwitchReconcilePending = true;
            return;
        }

        _isKillSwitchReconcileRunning = true;
        try
        {
            bool desiredEngaged;
            do
            {
                _killSwitchReconcilePending = false;
                desiredEngaged = ComputeKillSwitchDesiredState();
                if (desiredEngaged == _killSwitchService.IsEngaged)
                {
                    // Already disengaged: any queued "engaged" balloon is dropped and the per-gap
                    // notice flag is re-armed.
                    if (!desiredEngaged)
                    {
                        CancelPendingKillSwitchNotification();
                    }
                }
                else
                {
                    try
                    {
                        if (desiredEngaged)
                        {
                            await _killSwitchService.EngageAsync();
                            AppendLog($"Kill switch engaged ({_settings.KillSwitchMode}): blocking all traffic except Clementine and Xray until the VPN reconnects.");
                            ScheduleKillSwitchEngagedNotification();
                        }
                        else
                        {
                            await _killSwitchService.DisengageAsync();
                            CancelPendingKillSwitchNotification();
                            AppendLog("Kill switch disengaged: normal internet access restored.");
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"Kill switch {(desiredEngaged ? "engage" : "disengage")} failed: {ex.Message}");
                    }
                }
            }
            while (_killSwitchReconcilePending);
        }
        finally
        {
            _isKillSwitchReconcileRunning = false;
        }
    }
    /// <summary>
    /// Engages before the tunnel is torn down, so traffic has no unblocked gap before the next
    /// reconcile. Auto engages only when the disconnect is not genuine; Always engages regardless.
    /// </summary>
    private async Task EngageKillSwitchProactivelyAsync(bool isGenuineDisconnect)
    {
        if (_shutdownStarted)
        {
            return;
        }

        var shouldEngage = _settings.KillSwitchMode switch
        {
            KillSwitchMode.Off => false,
            KillSwitchMode.Auto => !isGenuineDisconnect,
            KillSwitchMode.Always => true,
            _ => false,
        };

        if (!shouldEngage || _killSwitchService.IsEngaged)
        {
            return;
        }

        // Polls every 20 ms until a running reconcile ends, then checks again, because that
        // reconcile may already have engaged.
        while (_isKillSwitchReconcileRunning)
        {
            await Task.Delay(20);
        }

        if (_killSwitchService.IsEngaged)
        {
            return;
        }

        // Holding the running flag makes reconcile calls made during the engage queue up as
        // pending. They are replayed in finally.
        _isKillSwitchReconcileRunning = true;
        try
        {
            await _killSwitchService.EngageAsync();
            AppendLog($"Kill switch engaged proactively ({_settings.KillSwitchMode}) before tearing down the connection.");
            ScheduleKillSwitchEngagedNotification();
        }
        catch (Exception ex)
        {
            AppendLog($"Kill switch proactive engage failed: {ex.Message}");
        }
        finally
        {
            _isKillSwitchReconcileRunning = false;
            if (_killSwitchReconcilePending)
            {
                _ = EnsureKillSwitchStateAsync();
            }
        }
    }
    /// <summary>
    /// Re-applies EngageAsync only when already engaged and leaves the flags and the notification
    /// untouched.
    /// </summary>
    private async Task ReaffirmKillSwitchIfEngagedAsync()
    {
        if (!_killSwitchService.IsEngaged)
        {
            return;
        }

        try
        {
            await _killSwitchService.EngageAsync();
        }
        catch (Exception ex)
        {
            AppendLog($"Kill switch re-affirm failed: {ex.Message}");
        }
    }
    /// <summary>
    /// Shows the balloon at most once per disconnected gap, and only if still engaged and
    /// disconnected two seconds later, so gaps shorter than that produce no balloon.
    /// </summary>
    private void ScheduleKillSwitchEngagedNotification()
    {
        if (_killSwitchEngageNotifiedForThisGap)
        {
            return;
        }

        CancelPendingKillSwitchNotification();

        var delayCts = new CancellationTokenSource();
        _killSwitchNotifyDelayCts = delayCts;
        var token = delayCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // State is checked again after the delay, since a reconnect or disengage may have
            // happened meanwhile.
            if (token.IsCancellationRequested || !_killSwitchService.IsEngaged || _isConnected)
            {
                return;
            }

            _killSwitchEngageNotifiedForThisGap = true;
            AppendLog("Kill switch notification posted: internet access is blocked until the VPN reconnects.");

            // The balloon is shown on the UI thread, and the state is checked once more there
            // because it can change before the queued callback runs.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (token.IsCancellationRequested || !_killSwitchService.IsEngaged || _isConnected)
                {
                    return;
                }

                ShowOtherWarningBalloon(_localization["KillSwitchEngagedTitle"], _localization["KillSwitchEngagedMessage"]);
            });
        }, token);
    }
    /// <summary>
    /// Besides cancelling a queued balloon, this re-arms the per-gap flag so the next engagement
    /// can notify again.
    /// </summary>
    private void CancelPendingKillSwitchNotification()
    {
        _killSwitchNotifyDelayCts?.Cancel();
        _killSwitchNotifyDelayCts?.Dispose();
        _killSwitchNotifyDelayCts = null;
        _killSwitchEngageNotifiedForThisGap = false;
    }
    /// <summary>
    /// The empty catch means one failing step skips the rest of cleanup but never stops AppClosed
    /// from being raised in finally.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        try
        {
            RootLayout.ActualThemeChanged -= OnRootLayoutActualThemeChanged;
            // Static publishers hold their subscribers strongly, so these must be removed
            // for the window to be released.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _networkChangeWatcher.NetworkChanged -= OnWatchedNetworkChanged;
            _networkChangeWatcher.Dispose();
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

            // Stopping the timers and removing their handlers keeps ticks from running against
            // services disposed further down.
            _subscriptionRefreshTimer.Stop();
            _subscriptionRefreshTimer.Tick -= OnSubscriptionRefreshTimerTick;
            _connectionHealthTimer.Stop();
            _connectionHealthTimer.Tick -= OnConnectionHealthTimerTick;
            _connectionDurationTimer.Stop();
            _supportSendCooldownTimer.Stop();
            _supportSendCooldownTimer.Tick -= OnSupportSendCooldownTimerTick;

            CancelAndDispose(ref _networkChangeReconnectCts);
            CancelAndDispose(ref _serverSwitchCts);
            CancelAndDispose(ref _resumeReconnectCts);
            CancelAndDispose(ref _publicIpRefreshCts);
            CancelAndDispose(ref _autoFailoverConfirmCts);
            CancelAndDispose(ref _themeRefreshCts);
            CancelAndDispose(ref _startupConnectCts);
            // Also clears the warm-up flag and guard window, which the cancelled task's finally
            // leaves alone.
            CancelConnectionWarmup();

            _liveEventsClient.StopAsync();
            if (_themeSettings is not null)
            {
                _themeSettings.Changed -= OnThemeSettingsChanged;
            }

            RestoreOriginalWindowProc();
            DisposeTrayIcon();
            DisposeOwnedServices();
        }
        catch
        {
        }
        finally
        {
            AppClosed?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Shows the window, restores it if minimized, activates it, then asks Win32 to bring it to the
    /// front.
    /// </summary>
    private void RestoreWindow()
    {
        _appWindow.Show();

        if (_appWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }

        Activate();
        BringWindowToForeground();
    }
    private void BringWindowToForeground()
    {
        // A zero handle means none has been captured yet, so the Win32 calls are skipped.
        if (_windowHandle == nint.Zero)
        {
            return;
        }

        // Return values are discarded; Windows may refuse the foreground request under its
        // foreground-lock rules.
        _ = ShowWindow(_windowHandle, SW_SHOW);
        _ = SetForegroundWindow(_windowHandle);
    }
}
