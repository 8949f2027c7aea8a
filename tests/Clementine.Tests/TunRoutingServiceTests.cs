/*
 * Checks that pinned server routes saved by TunRoutingService load back with the same destination,
 * gateway, interface index and host, in the same order.
 */
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class TunRoutingServiceTests
{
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
