/*
 * Plain data carriers for route setup: a TUN interface with its address, an outbound interface
 * with gateway and local address, and a route to a server destination through a gateway and
 * interface index.
 */
using System.Net.NetworkInformation;

namespace windows_clementine.Services;

public sealed class TunRouteInfo
{
    public required string InterfaceName { get; init; }
    public required string Address { get; init; }
    public required int InterfaceIndex { get; init; }
}
public sealed class OutboundInterfaceInfo
{
    public required string InterfaceName { get; init; }
    public required int InterfaceIndex { get; init; }
    public required string GatewayAddress { get; init; }
    public required string LocalAddress { get; init; }
    /// <summary>
    /// Not required, so it stays 0 unless an initializer sets it.
    /// </summary>
    internal int InterfaceTypePriority { get; init; }
}

public sealed class ServerRouteInfo
{
    public required string DestinationAddress { get; init; }
    public required string GatewayAddress { get; init; }
    public required int InterfaceIndex { get; init; }
    public string? Host { get; init; }
}
