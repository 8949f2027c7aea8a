/*
 * Sets up and removes the system routing around the TUN adapter. EnablePinnedServerRoutesAsync
 * keeps each node's IPv4 address on the physical uplink. EnableAsync waits for the adapter and, if
 * asked, adds the two half-default routes. Each enable step saves its routes to a state file under
 * a shared semaphore before running netsh. The disable methods delete exactly what those files
 * list, and RestoreManagedRouteIfPresentAsync runs both with forced cleanup. The class also
 * detects conflicting VPN processes and adapters, and picks the physical uplink by route-table
 * lookup.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace windows_clementine.Services;

/// <summary>
/// Windows routing for the TUN connection: pins a /32 route to every server node through the
/// physical gateway, moves the default route (as 0.0.0.0/1 + 128.0.0.0/1) onto the TUN adapter,
/// and records both in the state folder so a crashed run can be cleaned up at the next start.
/// Routes are changed with netsh (store=active: they never outlive a reboot).
/// </summary>
public sealed class TunRoutingService
{
    /// <summary>Loopback ports handed to <see cref="XrayService.PrepareAsync"/> for its local inbounds (proxy mode / TUN mode).</summary>
    public const int NormalSocksPort = 10808;
    /// <summary>
    /// The proxy-mode and TUN-mode pairs use different ports, so the two modes do not share
    /// inbounds.
    /// </summary>
    public const int NormalHttpPort = 10809;
    public const int TunSocksPort = 10818;
    public const int TunHttpPort = 10819;
    private const string OnLinkNextHop = "0.0.0.0";
    private static readonly string[] DefaultRoutePrefixes = ["0.0.0.0/1", "128.0.0.0/1"];
    /// <summary>
    /// Polled every 250 ms for up to 20 s, which is about 80 checks, before EnableAsync gives up.
    /// </summary>
    private static readonly TimeSpan TunAppearanceTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan TunAppearancePollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// How long CloseOtherVpnProcessesAsync waits for each killed process to exit.
    /// </summary>
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromSeconds(5);
    // Documentation address (TEST-NET-1): only looked up in the route table, never contacted.
    private static readonly IPAddress RouteProbeAddress = IPAddress.Parse("192.0.2.1");
    /// <summary>
    /// Matched case-insensitively against both an adapter's name and its description. A match marks
    /// it as a VPN adapter for conflict checks and excludes it from uplink choice.
    /// </summary>
    private static readonly string[] VpnAdapterMarkers = ["VPN", "Tunnel", "TAP-", "WireGuard", "Wintun"];
    /// <summary>
    /// Compared case-insensitively with Process.ProcessName, which has no ".exe" extension.
    /// </summary>
    private static readonly string[] KnownVpnProcessNames =
    [
        "openvpn", "openvpn-gui", "wireguard", "nordvpn", "expressvpn", "protonvpn", "surfshark", "windscribe",
        "hotspotshield", "cyberghost", "pia-client", "mullvad-vpn", "amneziavpn", "outline", "clash", "clash-verge",
        "v2rayn", "xray", "sing-box", "hiddify", "nekoray"
    ];
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for both route state
    /// files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Serializes every read and write of the two state files together with the netsh commands that
    /// go with them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only when EnableAsync succeeds and cleared as soon as DisableAsync starts; the
    /// effectiveness check compares the egress interface against it.
    /// </summary>
    private TunRouteInfo? _tunRoute;

    public Action<string>? Log { get; set; }

    public bool IsElevated => ProtectedDirectory.IsElevated();

    public IReadOnlyList<string> DetectRunningVpnProcessNames(string ownCorePath)
    {
        // The Process objects are disposed once their names are read. Several instances of one
        // program collapse to one name.
        var processes = GetOtherVpnProcesses(ownCorePath);
        var names = processes.Select(process => process.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        processes.ForEach(process => process.Dispose());
        return names;
    }

    /// <summary>
    /// The first detected name in Process.GetProcesses order, or null when none is running.
    /// </summary>
    public string? DetectConflictingVpnAppName(string ownCorePath) => DetectRunningVpnProcessNames(ownCorePath).FirstOrDefault();

    public async Task<IReadOnlyList<string>> CloseOtherVpnProcessesAsync(string ownCorePath)
    {
        var closed = new List<string>();
        foreach (var process in GetOtherVpnProcesses(ownCorePath))
        {
            using (process)
            {
                try
                {
                    // Killing the whole tree also ends child processes the client started.
                    process.Kill(entireProcessTree: true);
                    using var timeout = new CancellationTokenSource(ProcessExitTimeout);
                    // A process still running after 5 s throws OperationCanceledException; it is
                    // logged and left out of the closed list.
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                    closed.Add(process.ProcessName);
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or OperationCanceledException)
                {
                    Log?.Invoke($"Could not close VPN process {process.ProcessName}: {exception.Message}");
                }
            }
        }

        // Distinct because several processes of one program report the same name.
        return closed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Foreign VPN adapters that currently carry the default route.</summary>
    public IReadOnlyList<string> DetectActiveConflicts(string ownAdapterName)
    {
        // The route table's choice for the probe address stands for the interface internet traffic
        // leaves through. A failed lookup gives null, and then no adapter matches.
        var egressIndex = GetBestInterfaceIndex(RouteProbeAddress);
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                              && IsVpnAdapter(adapter)
                              && !adapter.Name.StartsWith(ownAdapterName, StringComparison.OrdinalIgnoreCase)
                              && adapter.Supports(NetworkInterfaceComponent.IPv4)
                              && adapter.GetIPProperties().GetIPv4Properties().Index == egressIndex)
            .Select(adapter => $"{adapter.Name} ({adapter.Description})")
            .ToList();
    }

    /// <summary>
    /// Adapter IDs present before the core starts; FindTunInterface ranks adapters absent from this
    /// set first.
    /// </summary>
    public IReadOnlySet<string> CaptureInterfaceSnapshot() =>
        NetworkInterface.GetAllNetworkInterfaces().Select(adapter => adapter.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public async Task<OutboundInterfaceInfo> GetOutboundInterfaceInfoAsync(string host, IPAddress? resolvedServerAddress)
    {
        // An address supplied by the caller skips DNS. Otherwise the first IPv4 result is used,
        // and a failed lookup leaves it null.
        var address = resolvedServerAddress;
        if (address is null)
        {
            try
            {
                address = (await Dns.GetHostAddressesAsync(host).ConfigureAwait(false))
                    .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException exception)
            {
                Log?.Invoke($"Could not resolve {host} to choose the uplink: {exception.Message}");
            }
        }

        var candidates = GetPhysicalInterfaces();
        var bestIndex = address is null ? (int?)null : GetBestInterfaceIndex(address);
        // First choice is the physical interface the route table picks for the server. If that is
        // none of the candidates, or the address is unknown, the lowest priority and then the
        // lowest index wins: Ethernet at index 12 beats Wi-Fi at index 5.
        return candidates.FirstOrDefault(candidate => candidate.InterfaceIndex == bestIndex)
               ?? SelectPreferred(candidates)
               ?? throw new InvalidOperationException("No physical network interface with an IPv4 gateway is available.");
    }

    public OutboundInterfaceInfo? GetPreferredPhysicalInterface() => SelectPreferred(GetPhysicalInterfaces());

    /// <summary>
    /// Returns false once the adapter is down, loses its IPv4 gateway or address, or looks like a
    /// VPN adapter, because GetPhysicalInterfaces drops all of these.
    /// </summary>
    public bool IsInterfaceStillUsable(int interfaceIndex) =>
        GetPhysicalInterfaces().Any(candidate => candidate.InterfaceIndex == interfaceIndex);

    private static OutboundInterfaceInfo? SelectPreferred(IEnumerable<OutboundInterfaceInfo> candidates) =>
        candidates.OrderBy(candidate => candidate.InterfaceTypePriority).ThenBy(candidate => candidate.InterfaceIndex).FirstOrDefault();

    /// <summary>Pins every node's IPv4 address (/32) to the physical gateway; replaces earlier pins.</summary>
    public async Task<IReadOnlyList<ServerRouteInfo>> EnablePinnedServerRoutesAsync(
        IEnumerable<string> hosts,
        OutboundInterfaceInfo outboundInterface,
        IReadOnlyList<IPAddress>? preResolvedAddresses)
    {
        var routes = new List<ServerRouteInfo>();
        // Blank hosts are skipped, and hosts that differ only in case are resolved once.
        foreach (var host in hosts.Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A literal IP skips DNS. A host name can yield several IPv4 addresses, and each
                // is pinned; IPv6 results are ignored.
                var addresses = IPAddress.TryParse(host, out var literal)
                    ? [literal]
                    : await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                routes.AddRange(addresses
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => CreateServerRoute(address, outboundInterface, host)));
            }
            catch (SocketException exception)
            {
                // A host that fails to resolve is logged and skipped, and the other hosts still
                // get routes.
                Log?.Invoke($"Server route for {host} skipped: {exception.Message}");
            }
        }

        // Addresses the caller resolved are pinned too, with no host recorded.
        routes.AddRange((preResolvedAddresses ?? []).Select(address => CreateServerRoute(address, outboundInterface, null)));
        // Keeps the first route for each address, so a host-derived entry wins over a pre-resolved
        // duplicate.
        routes = routes.DistinctBy(route => route.DestinationAddress).ToList();

        // The previous pins are deleted and their record cleared even if some deletions fail. This
        // call takes the gate itself, so it must finish before this method takes the gate.
        await DisablePinnedServerRouteAsync(forceCleanup: true).ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Recorded first, so a crash half-way still leaves every added route on record.
            await SaveServerRoutesAsync(routes).ConfigureAwait(false);
            foreach (var route in routes)
            {
                // AddRouteAsync throws on the first route it cannot add; every route stays on
                // record for DisablePinnedServerRouteAsync.
                await AddRouteAsync(route.DestinationAddress + "/32", route.InterfaceIndex, route.GatewayAddress).ConfigureAwait(false);
            }

            return routes;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Waits for the TUN adapter to come up with IPv4 and, if asked, moves the default route onto it.</summary>
    public async Task<TunRouteInfo> EnableAsync(
        string interfaceName,
        IReadOnlySet<string> existingInterfaces,
        Func<bool> abortWhen,
        string abortMessage,
        bool needsAppLevelTun)
    {
        // The 20 s deadline starts before the first check.
        var deadline = DateTimeOffset.UtcNow + TunAppearanceTimeout;
        TunRouteInfo? route;
        // Each pass rereads the adapter list. abortWhen is checked before the deadline, so the
        // caller's message wins when both apply.
        while ((route = FindTunInterface(interfaceName, existingInterfaces)) is null)
        {
            if (abortWhen())
            {
                throw new InvalidOperationException(abortMessage);
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new InvalidOperationException(
                    $"TUN interface '{interfaceName}' did not appear with an IPv4 interface index within {TunAppearanceTimeout.TotalSeconds:0} s.");
            }

            await Task.Delay(TunAppearancePollInterval).ConfigureAwait(false);
        }

        // Without needsAppLevelTun the adapter is only located and remembered; no route or state
        // file is written.
        if (needsAppLevelTun)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The state is saved before the routes are added, so a crash after the first
                // prefix still leaves it on record for recovery.
                await ResilientJsonFileStore.SaveAsync(AppPaths.TunRouteStatePath, route, JsonOptions).ConfigureAwait(false);
                foreach (var prefix in DefaultRoutePrefixes)
                {
                    await AddRouteAsync(prefix, route.InterfaceIndex, OnLinkNextHop).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        _tunRoute = route;
        return route;
    }

    /// <summary>Whether traffic to the internet still leaves through our TUN adapter.</summary>
    public Task<bool> IsTunDefaultRouteEffectiveAsync(CancellationToken cancellationToken)
    {
        var route = _tunRoute;
        // True only while the route table sends the probe address out of the recorded TUN
        // interface. It is false before EnableAsync, after DisableAsync, or when another route
        // takes over. The token is not used.
        return Task.FromResult(route is not null && GetBestInterfaceIndex(RouteProbeAddress) == route.InterfaceIndex);
    }

    /// <summary>
    /// Removes the default routes on record. A route that could not be removed stays on record
    /// (for the next start's recovery) unless <paramref name="forceCleanup"/> is set; <paramref name="wait"/>
    /// blocks on the route commands instead of awaiting them, for a crash handler that waits on the result.
    /// </summary>
    public async Task DisableAsync(CancellationToken cancellationToken = default, bool forceCleanup = false, bool wait = false)
    {
        // Cleared before waiting on the gate, so the effectiveness check reports false at once.
        _tunRoute = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The interface to clean up comes from the state file, not from _tunRoute, so a record
            // left by an earlier run is handled the same way.
            var route = await ResilientJsonFileStore.LoadAsync<TunRouteInfo>(AppPaths.TunRouteStatePath, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (route is null)
            {
                return;
            }

            // Both deletions are attempted even if the first fails, and the record is kept unless
            // both succeed.
            var removed = true;
            foreach (var prefix in DefaultRoutePrefixes)
            {
                removed &= await RunAsync("netsh", DeleteRouteArguments(prefix, route.InterfaceIndex, OnLinkNextHop), wait, cancellationToken).ConfigureAwait(false);
            }

            if (removed || forceCleanup)
            {
                ResilientJsonFileStore.Clear(AppPaths.TunRouteStatePath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Removes the pinned server routes on record; flags as for <see cref="DisableAsync"/>.</summary>
    public async Task DisablePinnedServerRouteAsync(CancellationToken cancellationToken = default, bool forceCleanup = false, bool wait = false)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var routes = await LoadServerRoutesAsync(cancellationToken).ConfigureAwait(false);
            var remaining = new List<ServerRouteInfo>();
            foreach (var route in routes)
            {
                // Each route is deleted with the same prefix, interface and gateway it was added
                // with.
                var arguments = DeleteRouteArguments(route.DestinationAddress + "/32", route.InterfaceIndex, route.GatewayAddress);
                if (!await RunAsync("netsh", arguments, wait, cancellationToken).ConfigureAwait(false))
                {
                    // Failed deletions are collected and saved back, so the record keeps only the
                    // routes still in place.
                    remaining.Add(route);
                }
            }

            if (remaining.Count == 0 || forceCleanup)
            {
                ResilientJsonFileStore.Clear(AppPaths.ServerRouteStatePath);
            }
            else
            {
                await SaveServerRoutesAsync(remaining, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Crash recovery: removes the routes a previous run left on record.</summary>
    public async Task RestoreManagedRouteIfPresentAsync()
    {
        // With neither state file present, nothing is locked and no netsh runs.
        if (!File.Exists(AppPaths.TunRouteStatePath) && !File.Exists(AppPaths.ServerRouteStatePath))
        {
            return;
        }

        Log?.Invoke("Routes left by a previous run were found; removing them.");
        // forceCleanup clears the records even when a deletion fails, so a stale record does not
        // carry over to the next start.
        await DisableAsync(forceCleanup: true).ConfigureAwait(false);
        await DisablePinnedServerRouteAsync(forceCleanup: true).ConfigureAwait(false);
    }

    public async Task TryFlushSystemDnsCacheAsync()
    {
        try
        {
            // A non-zero exit code is only logged by RunAsync; exceptions here come from starting
            // the process.
            await RunAsync("ipconfig", "/flushdns", wait: false, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            Log?.Invoke("DNS cache flush skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// A null result from the store becomes an empty list.
    /// </summary>
    internal static async Task<IReadOnlyList<ServerRouteInfo>> LoadServerRoutesAsync(CancellationToken cancellationToken = default) =>
        await ResilientJsonFileStore.LoadAsync<List<ServerRouteInfo>>(AppPaths.ServerRouteStatePath, JsonOptions, cancellationToken).ConfigureAwait(false)
        ?? [];

    internal static Task SaveServerRoutesAsync(IReadOnlyList<ServerRouteInfo> routes, CancellationToken cancellationToken = default) =>
        ResilientJsonFileStore.SaveAsync(AppPaths.ServerRouteStatePath, routes, JsonOptions, cancellationToken);

    private static ServerRouteInfo CreateServerRoute(IPAddress address, OutboundInterfaceInfo outboundInterface, string? host) => new()
    {
        DestinationAddress = address.ToString(),
        GatewayAddress = outboundInterface.GatewayAddress,
        InterfaceIndex = outboundInterface.InterfaceIndex,
        Host = host
    };

    /// <summary>
    /// Returns the first adapter with this name that is up, supports IPv4 and already has an IPv4
    /// unicast address. A null result keeps EnableAsync polling.
    /// </summary>
    private static TunRouteInfo? FindTunInterface(string interfaceName, IReadOnlySet<string> existingInterfaces)
    {
        // A fresh adapter wins over a stale one of the same name that existed before the core started.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => string.Equals(adapter.Name, interfaceName, StringComparison.OrdinalIgnoreCase)
                              && adapter.OperationalStatus == OperationalStatus.Up
                              && adapter.Supports(NetworkInterfaceComponent.IPv4))
            .OrderBy(adapter => existingInterfaces.Contains(adapter.Id))
            .Select(adapter => (Properties: adapter.GetIPProperties(), adapter.Name))
            .Select(entry => (entry.Name, entry.Properties.GetIPv4Properties().Index,
                Address: entry.Properties.UnicastAddresses.FirstOrDefault(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)))
            .Where(entry => entry.Address is not null)
            .Select(entry => new TunRouteInfo { InterfaceName = entry.Name, InterfaceIndex = entry.Index, Address = entry.Address!.Address.ToString() })
            .FirstOrDefault();
    }

    private static List<OutboundInterfaceInfo> GetPhysicalInterfaces()
    {
        var interfaces = new List<OutboundInterfaceInfo>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Lower values win in SelectPreferred: wired 0, Wi-Fi 1, mobile broadband 2. All other
            // types get -1 and are skipped.
            var priority = adapter.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => 0,
                NetworkInterfaceType.Wireless80211 => 1,
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => 2,
                _ => -1
            };
            if (priority < 0 || adapter.OperationalStatus != OperationalStatus.Up
                || IsVpnAdapter(adapter) || !adapter.Supports(NetworkInterfaceComponent.IPv4))
            {
                continue;
            }

            var properties = adapter.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(entry => entry.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
            var local = properties.UnicastAddresses.Select(entry => entry.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
            if (gateway is not null && local is not null)
            {
                interfaces.Add(new OutboundInterfaceInfo
                {
                    InterfaceName = adapter.Name,
                    InterfaceIndex = properties.GetIPv4Properties().Index,
                    GatewayAddress = gateway.ToString(),
                    LocalAddress = local.ToString(),
                    InterfaceTypePriority = priority
                });
            }
        }

        return interfaces;
    }

    private static bool IsVpnAdapter(NetworkInterface adapter) =>
        adapter.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
        || VpnAdapterMarkers.Any(marker => adapter.Description.Contains(marker, StringComparison.OrdinalIgnoreCase)
                                           || adapter.Name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    private static List<Process> GetOtherVpnProcesses(string ownCorePath)
    {
        var ownProcessId = Environment.ProcessId;
        var matches = new List<Process>();
        foreach (var process in Process.GetProcesses())
        {
            // A name match is skipped when its executable path equals our own core's path. A path
            // that cannot be read is null, so such a process counts as foreign.
            if (process.Id != ownProcessId
                && KnownVpnProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)
                && !string.Equals(TryGetPath(process), ownCorePath, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(process);
            }
            else
            {
                // Processes that do not match are disposed at once; the caller owns and disposes
                // the matches.
                process.Dispose();
            }
        }

        return matches;
    }

    internal static string? TryGetPath(Process process)
    {
        try
        {
            // MainModule throws for processes that cannot be inspected or have exited; those yield
            // null.
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task AddRouteAsync(string prefix, int interfaceIndex, string nextHop)
    {
        // metric=1 puts the route ahead of routes with higher metrics, and store=active keeps it
        // out of the persistent store.
        var arguments = $"interface ipv4 add route prefix={prefix} interface={interfaceIndex} nexthop={nextHop} metric=1 store=active";
        // "add" fails when the route exists already; "set" then updates it in place.
        if (!await RunAsync("netsh", arguments, wait: false, CancellationToken.None).ConfigureAwait(false)
            && !await RunAsync("netsh", arguments.Replace(" add ", " set ", StringComparison.Ordinal), wait: false, CancellationToken.None).ConfigureAwait(false))
        {
            // Reached only when both add and set fail.
            throw new InvalidOperationException($"Could not add the route {prefix} via {nextHop} on interface {interfaceIndex}.");
        }
    }

    private static string DeleteRouteArguments(string prefix, int interfaceIndex, string nextHop) =>
        $"interface ipv4 delete route prefix={prefix} interface={interfaceIndex} nexthop={nextHop} store=active";

    private async Task<bool> RunAsync(string fileName, string arguments, bool wait, CancellationToken cancellationToken)
    {
        // Only standard output is captured, for the failure log.
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true
        }) ?? throw new InvalidOperationException(fileName + " could not be started.");

        string output;
        // With wait, the output and exit are awaited by blocking the calling thread, and the token
        // is ignored.
        if (wait)
        {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
        else
        {
            // The output is read to the end before waiting for exit, so a full pipe buffer cannot
            // stall the child.
            output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (process.ExitCode != 0)
        {
            Log?.Invoke($"{fileName} {arguments} failed ({process.ExitCode}): {output.Trim()}");
        }

        // Success means exit code 0; the output text is not inspected.
        return process.ExitCode == 0;
    }

    private static int? GetBestInterfaceIndex(IPAddress destination)
    {
        // MapToIPv4 leaves IPv4 unchanged and unwraps IPv4-mapped IPv6. Reading the four bytes in
        // array order keeps the network byte order GetBestInterface expects.
        var address = BitConverter.ToUInt32(destination.MapToIPv4().GetAddressBytes(), 0);
        // A non-zero return is a Win32 error code, reported as null.
        return GetBestInterface(address, out var index) == 0 ? (int)index : null;
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destinationAddress, out uint bestInterfaceIndex);
}
