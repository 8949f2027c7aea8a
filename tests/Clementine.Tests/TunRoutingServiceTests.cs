using windows_clementine.Services;

namespace windows_clementine.Tests;

public class TunRoutingServiceTests
{
    private static OutboundInterfaceInfo Interface(string name, int index, int priority) => new()
    {
        InterfaceName = name,
        InterfaceIndex = index,
        GatewayAddress = "192.168.1.1",
        LocalAddress = "192.168.1.20",
        InterfaceTypePriority = priority
    };

    [Fact]
    public void PreferredPhysicalInterfaceIsTheLowestTypePriority()
    {
        var preferred = TunRoutingService.SelectPreferred(
            [Interface("Cellular", 1, 2), Interface("Wi-Fi", 3, 1), Interface("Ethernet", 9, 0)]);

        Assert.Equal("Ethernet", preferred?.InterfaceName);
        Assert.Null(TunRoutingService.SelectPreferred([]));
    }

    [Fact]
    public async Task PinnedServerRoutesSurviveTheStateFileRoundTrip()
    {
        TestPaths.Use();
        ServerRouteInfo[] routes =
        [
            new() { DestinationAddress = "203.0.113.7", GatewayAddress = "192.168.1.1", InterfaceIndex = 12, Host = "node.example" },
            new() { DestinationAddress = "203.0.113.8", GatewayAddress = "192.168.1.1", InterfaceIndex = 12 }
        ];

        await TunRoutingService.SaveServerRoutesAsync(routes);
        var loaded = await TunRoutingService.LoadServerRoutesAsync();

        Assert.Equal(
            routes.Select(route => (route.DestinationAddress, route.GatewayAddress, route.InterfaceIndex, route.Host)),
            loaded.Select(route => (route.DestinationAddress, route.GatewayAddress, route.InterfaceIndex, route.Host)));
    }
}
