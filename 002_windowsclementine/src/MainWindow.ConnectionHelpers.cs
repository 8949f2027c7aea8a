/*
 * Keeps the connection's mutable state as fields of the window, along with the helpers that the
 * connect, failover and restore paths call. Reachability is judged in two separate ways.
 * IsDeviceOnlineAsync sends HTTP checks from the physical uplink's address, so they do not go
 * through the TUN route. SelectAutoProfileAsync probes candidate nodes batch by batch through the
 * core service and leaves the winner's latency in _pendingConnectionProbeLatency.
 * StartConnectionMetrics then stamps the start time and the latency it is given. An active
 * recovery episode is closed here as either restored or failed; both paths clear the episode flag
 * and profile before showing the outcome.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.UI.Xaml;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

/// <summary>
/// The connection's state (active node, pending restores, health and failover, metrics, kill switch,
/// recovery episodes) and the helpers the connect, failover and restore paths share.
/// </summary>
public sealed partial class MainWindow
{
    private const int ResumeReconnectMaxAttempts = 3;
    private const int DelayActionTimeoutMs = 2000;
    private static readonly TimeSpan ResumeAdapterRecoveryTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan NetworkRouteRecoveryPollInterval = TimeSpan.FromSeconds(5);

    private readonly XrayService _xrayService;
    private readonly LoopbackPortAllocator _portAllocator = new();

    private VlessProfile? _activeProfile;
    private VlessProfile? _selectedProfile;
    private VlessProfile? _lastAutoConnectedProfile;
    private ConnectionMode? _activeConnectionMode;
    private OutboundInterfaceInfo? _activeOutboundInterface;
    private string? _activeOutboundInterfaceFingerprint;
    private string? _announcedCoreLocationKey;
    private bool _disconnectRequested;
    private long _profilesGeneration;
    private bool _lastLoadFailed;
    private bool _lastLoadFailureWasOffline;
    private bool _manualSelectionRestoreMissing;
    private bool _isRestoringManualSelectionForUi;

    private bool _resumeReconnectPending;
    private string? _resumeReconnectProfileId;
    private bool _isResumeReconnectRunning;
    private bool _isNetworkReconnectPending;
    private bool _networkChangeProbeFailedOnce;
    private bool _startupConnectPendingForNetwork;
    private bool _startupConnectFailed;
    private bool _startupOfflineNotificationShown;
    private bool _startupVpnConflictNotificationShown;
    private CancellationTokenSource? _resumeReconnectCts;
    private CancellationTokenSource? _networkChangeReconnectCts;
    private CancellationTokenSource? _serverSwitchCts;
    private CancellationTokenSource? _startupConnectCts;
    private CancellationTokenSource? _autoFailoverConfirmCts;
    private CancellationTokenSource? _connectionWarmupCts;
    private CancellationTokenSource? _publicIpRefreshCts;
    private CancellationTokenSource? _killSwitchNotifyDelayCts;
    private CancellationTokenSource? _telemetryPollCts;

    private bool _isAutoFailoverRunning;
    private bool _isAutoFailoverConfirmScheduled;
    private bool _isConnectionHealthCheckRunning;
    private bool _isConnectionWarmupRunning;
    private bool _foreignVpnOwnsEgressNotified;
    private int _connectionHealthFailureCount;
    private AutoFailoverUiStage _autoFailoverUiStage;
    private string? _autoFailoverTargetDisplayName;
    private ConnectionHealth _deviceNetworkHealth;
    private ConnectionHealth _pendingDeviceNetworkHealth;
    private string? _deviceNetworkInterfaceFingerprint;
    private bool _isDeviceNetworkEvaluationRunning;

    private DateTimeOffset? _connectionStartedUtc;
    private DateTimeOffset? _connectRequestStartedUtc;
    private string? _connectRequestProfileName;
    private ConnectionMode? _connectRequestMode;
    private bool _connectionConnectivityConfirmed;
    private TimeSpan? _activeProfileProbeLatency;
    private TimeSpan? _pendingConnectionProbeLatency;
    private TimeSpan? _lastRouteReadyElapsed;
    private long _publicIpGeneration;
    private string? _activePublicIpAddress;
    private bool _activePublicIpResolved;
    private bool _activePublicIpRefreshRunning;
    private XrayTrafficStats? _coreTrafficStats;
    private long? _coreWorkingSetBytes;
    private bool _telemetryPollRunning;
    private bool _canShowAdvancedConnectionInfo;
    private bool _isDiagnosticsPingRunning;

    private bool _isKillSwitchReconcileRunning;
    private bool _killSwitchReconcilePending;
    private bool _killSwitchEngageNotifiedForThisGap;
    private bool _coreSelectionPollRunning;
    private DispatcherTimer? _autoServerSwitchBannerTimer;
    private bool _isConnectionTelemetryFlushRunning;
    private string? _connectionAttemptServerTag;

    private bool _recoveryEpisodeActive;
    private DateTimeOffset _recoveryEpisodeStartedUtc;
    private VlessProfile? _recoveryEpisodeProfile;

    // The running core: TUN (always, in this client) and its balancer (a pool of more than one node); no upstream chain.
    private bool _isTunnelActive;
    /// <summary>
    /// Balancing counts as active whenever the balancer candidate list is non-empty. The property
    /// is computed each time rather than stored, so it always follows that list without a separate
    /// update.
    /// </summary>
    private bool _coreBalancingActive => _coreBalancerCandidates.Count > 0;
    private bool _upstreamChainActive => false;
    private bool _lastEstablishedTunnelActive;
    private bool _lastEstablishedCoreBalancingActive;
    private string? _lastEstablishedCoreConfigPath;

    private static async Task<IPAddress?> ResolveProfileIpv4Async(VlessProfile profile)
    {
        // A literal address skips DNS entirely. An IPv6 literal yields null rather than triggering
        // a lookup, because only IPv4 addresses are ever returned.
        if (IPAddress.TryParse(profile.Host, out var literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
        }

        try
        {
            // Only the first IPv4 address among the resolved ones is taken. A host that resolves
            // only to IPv6 addresses yields null.
            return (await Dns.GetHostAddressesAsync(profile.Host))
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException)
        {
            // Only SocketException is turned into null; any other failure propagates to the
            // caller.
            return null;
        }
    }

    private static string BuildOutboundInterfaceFingerprint(OutboundInterfaceInfo outboundInterface)
        => $"{outboundInterface.InterfaceIndex}|{outboundInterface.InterfaceName}|{outboundInterface.GatewayAddress}|{outboundInterface.LocalAddress}";

    /// <summary>Adapters that are up, carry IPv4 with a gateway, and are neither loopback, a tunnel nor our TUN.</summary>
    private static IReadOnlyCollection<int> GetPhysicalInterfaceIndices()
    {
        // The TUN check is a case-insensitive prefix match on the adapter name. Adapters whose
        // only gateway is IPv6 are excluded. The returned values are IPv4 interface indices.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                              && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                              && !adapter.Name.StartsWith(XrayService.PrimaryTunInterfaceName, StringComparison.OrdinalIgnoreCase)
                              && adapter.Supports(NetworkInterfaceComponent.IPv4)
                              && adapter.GetIPProperties().GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
            .Select(adapter => adapter.GetIPProperties().GetIPv4Properties().Index)
            .ToArray();
    }

    /// <summary>
    /// Whether the internet answers outside the tunnel: the checks are sent from the physical uplink's
    /// address, so the TUN default route does not carry them.
    /// </summary>
    private async Task<bool> IsDeviceOnlineAsync(int? probeTimeoutSeconds = null)
    {
        // If no physical interface is known or its address fails to parse, localAddress stays
        // null. The socket is then left unbound, and the check follows the normal routing table.
        var localAddress = IPAddress.TryParse(_tunRoutingService.GetPreferredPhysicalInterface()?.LocalAddress, out var parsed) ? parsed : null;
        // Proxy use is off so the bound connection is used directly. Redirects are off, so a 3xx
        // answer counts as a non-success status instead of being followed.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = async (context, cancellationToken) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    if (localAddress is not null)
                    {
                        // Port 0 lets the OS pick an ephemeral port. Binding the source address is
                        // what steers the connection out through the physical adapter.
                        socket.Bind(new IPEndPoint(localAddress, 0));
                    }

                    await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                    // ownsSocket: true hands the socket over to the stream, so disposing the
                    // response closes it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // A failed bind or connect releases the socket here, because no stream owns it
                    // yet.
                    socket.Dispose();
                    throw;
                }
            }
        };
        // A caller-given timeout in seconds overrides DirectConnectivityTimeout for each request;
        // for example, 3 gives a three-second limit.
        using var httpClient = new HttpClient(handler)
        {
            Timeout = probeTimeoutSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : DirectConnectivityTimeout
        };

        // ToList runs each async lambda right away, so all checks are in flight at once rather
        // than starting lazily during enumeration.
        var checks = DirectConnectivityCheckUris.Select(async uri =>
        {
            try
            {
                // Only the headers are awaited, since the status code alone decides the result and
                // no body needs to be downloaded.
                using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or SocketException)
            {
                // HttpClient reports a timeout as OperationCanceledException, so a slow endpoint
                // counts as a failed check rather than throwing.
                return false;
            }
        }).ToList();

        // Results are taken in completion order, and the method returns on the first success, so
        // one answering endpoint is enough. The checks still running at that point are not awaited
        // further.
        while (checks.Count > 0)
        {
            var completed = await Task.WhenAny(checks);
            checks.Remove(completed);
            if (await completed)
            {
                return true;
            }
        }

        // Also reached when DirectConnectivityCheckUris is empty.
        return false;
    }

    private static bool IsNetworkRelatedException(Exception exception)
    {
        // Walks the InnerException chain, so a network error wrapped inside another exception
        // still counts.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // AuthApiException counts only when it marks itself as a connectivity failure.
            if (current is HttpRequestException or SocketException or TimeoutException
                || current is AuthApiException { IsConnectivityFailure: true })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The user's country for auto mode. While the tunnel is up a lookup would see the VPN exit,
    /// so the last known answer is used then.
    /// </summary>
    private async Task<string?> TryResolveUserCountryCodeForAutoAsync()
    {
        // The cached code, stale or not, is read first so it can serve as the fallback on every
        // path below; it may be null.
        _geoCountryResolver.TryGetCachedCountryCode(out var cachedCountryCode, allowStale: true);
        if (_isConnected)
        {
            return cachedCountryCode;
        }

        using var timeout = new CancellationTokenSource(AutoGeoLookupTimeout);
        try
        {
            // A null lookup result also falls back to the cached code.
            return await _geoCountryResolver.GetCountryCodeAsync(timeout.Token) ?? cachedCountryCode;
        }
        catch (OperationCanceledException)
        {
            // When AutoGeoLookupTimeout expires, the wait ends and the cached code is returned
            // instead.
            return cachedCountryCode;
        }
    }

    /// <summary>
    /// Probes the candidates batch by batch in smart-connect order (the remembered node first when it
    /// is prioritized) and returns the best reachable node of the first batch that has one.
    /// </summary>
    private async Task<VlessProfile?> SelectAutoProfileAsync(
        IReadOnlyList<VlessProfile> candidates,
        bool prioritizeLastSuccessful,
        VlessProfile? rememberedProfile,
        string? userCountryCode)
    {
        // Without prioritization, the remembered node gets no special place in either the batches
        // or the final choice.
        var preferredProfile = prioritizeLastSuccessful ? rememberedProfile : null;
        foreach (var batch in _smartConnectService.BuildProbeBatches(candidates, preferredProfile, userCountryCode))
        {
            // Batches are probed one at a time. A later batch is probed only when the selection
            // found no reachable winner in any earlier batch.
            var results = await _xrayService.ProbeProfilesAsync(batch, null, CancellationToken.None);
            foreach (var result in results)
            {
                LogProbeResult(result, "auto");
            }

            var winner = _smartConnectService.SelectBestReachable(results, preferredProfile, userCountryCode);
            if (winner is not null)
            {
                // The winner is matched by reference among this batch's results to pick up its
                // latency. This relies on the winner being one of the probed profiles.
                _pendingConnectionProbeLatency = results.First(result => ReferenceEquals(result.Profile, winner)).Elapsed;
                return winner;
            }
        }

        // Null when all batches are exhausted without a reachable node, and also when there are no
        // batches at all.
        return null;
    }

    /// <summary>The target's latest probe latency, kept for the route-ready log and the advanced info.</summary>
    private Task CapturePreConnectionProbeAsync(VlessProfile profile)
    {
        // When the cache has no entry, the latency left by an earlier selection is kept rather
        // than cleared.
        _pendingConnectionProbeLatency = TryGetCachedProbeLatency(profile) ?? _pendingConnectionProbeLatency;
        return Task.CompletedTask;
    }

    private void StartConnectionMetrics(TimeSpan? probeLatency)
    {
        // Stamps the start time for the connection duration, then drops the cached public IP for
        // the new connection.
        _connectionStartedUtc = DateTimeOffset.UtcNow;
        _activeProfileProbeLatency = probeLatency;
        InvalidateActivePublicIp();
        UpdateAdvancedConnectionInfo();
    }

    /// <summary>
    /// Runs the pending VPN restore. <paramref name="forceAfterTimeout"/>: the adapter-recovery wait is over,
    /// so the restore runs even while the old tunnel still counts as connected.
    /// </summary>
    private Task TryRunPendingResumeReconnectAsync(bool forceAfterTimeout)
    {
        // For example, when connected with forceAfterTimeout false, the method returns at once;
        // the same state with true proceeds to the restore.
        if (!_resumeReconnectPending || _shutdownStarted || (_isConnected && !forceAfterTimeout))
        {
            return Task.CompletedTask;
        }

        // Without a resume token the restore runs with no way to cancel it.
        return RestoreConnectionAfterResumeAsync(_resumeReconnectCts?.Token ?? CancellationToken.None);
    }

    private void ExpireStaleRecoveryEpisode()
    {
        // Only an episode at least RecoveryEpisodeMaxDuration old is closed. Closing it this way
        // only writes a log line and shows no outcome.
        if (_recoveryEpisodeActive && DateTimeOffset.UtcNow - _recoveryEpisodeStartedUtc >= RecoveryEpisodeMaxDuration)
        {
            _recoveryEpisodeActive = false;
            _recoveryEpisodeProfile = null;
            AppendLog("A recovery episode older than its maximum duration was closed before a new one started.");
        }
    }

    private void CompleteRecoveryEpisodeRestored(VlessProfile profile)
    {
        if (!_recoveryEpisodeActive)
        {
            return;
        }

        var failedProfile = _recoveryEpisodeProfile;
        _recoveryEpisodeActive = false;
        _recoveryEpisodeProfile = null;
        AppendLog($"Recovery episode ended: the VPN runs on {profile.DisplayName}.");
        // The failed node and the restoring node are compared by link identity. A different node
        // gives the switched message naming both locations; the same node, or no recorded one,
        // gives the reconnected message.
        var message = failedProfile is not null && !NodeLinkIdentity.SameNode(failedProfile.OriginalLink, profile.OriginalLink)
            ? _localization.Format("AutoFailoverSwitchedMessage", ResolveLocationTitle(failedProfile), ResolveLocationTitle(profile))
            : _localization.Format("AutoFailoverReconnectedMessage", ResolveLocationTitle(failedProfile ?? profile));
        HoldEpisodeOutcome(_localization["AutoFailoverTitle"], message, isWarning: false);
    }

    private void CompleteRecoveryEpisodeFailed(string title, string message)
    {
        // Unlike the restored case, this runs even when no episode is active, so the failure
        // outcome is shown every time.
        _recoveryEpisodeActive = false;
        _recoveryEpisodeProfile = null;
        AppendLog($"Recovery episode ended without a connection: {title}.");
        HoldEpisodeOutcome(title, message, isWarning: true);
    }

    // The in-place core update after a refresh (RefreshProfilesAsync) asks for these; in this client the
    // server list carries nothing beyond its links, the core's balancer picks its node itself, and the
    // tunnel is never chained to an upstream proxy, so they have nothing further to do.
    private Task ApplySubscriptionIdentityFromFetchAsync() => Task.CompletedTask;

    private Task RefreshServerPathSetAsync() => Task.CompletedTask;

    private void ApplyRunningTunnelNodes()
    {
    }

    private void AbandonCoreSwitchVerification()
    {
    }

    private Task ApplyUpstreamProxyChainAsync() => Task.CompletedTask;

    private static string? GetDefaultEncryptionParameters() => null;

    private static string? GetCurrentWindowsProxyLocalPortRange() => null;

    private sealed class LoopbackPortAllocator
    {
        /// <summary>
        /// Holds no state of its own; each call delegates to XrayService.GetFreeLoopbackPort.
        /// </summary>
        public int AllocateLoopbackPort() => XrayService.GetFreeLoopbackPort();
    }
}
