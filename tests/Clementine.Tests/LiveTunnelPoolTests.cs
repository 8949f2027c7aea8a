/*
 * Checks how LiveTunnelPool compares nodes. Nodes count as the same when only the localised name
 * after # differs, so a reordered, renamed list keeps the pool intact, while a changed port (443
 * to 8443) does not. IsIntact and FindSameNode ignore order, but SameNodes compares by position,
 * so the reordered list fails it.
 */
using windows_clementine.Services;
using static windows_clementine.Tests.NodeLinkIdentityTests;

namespace windows_clementine.Tests;

public class LiveTunnelPoolTests
{
    [Fact]
    public void RunningPoolStaysIntactUntilANodesParametersChange()
    {
        var running = new[] { Node("vless://a@nl.example:443?sni=x#Amsterdam"), Node("vless://b@de.example:443?sni=x#Frankfurt") };
        var relocalized = new[] { Node("vless://b@de.example:443?sni=x#Франкфурт"), Node("vless://a@nl.example:443?sni=x#Амстердам") };
        var changed = new[] { relocalized[0], Node("vless://a@nl.example:8443?sni=x#Амстердам") };

        Assert.True(LiveTunnelPool.IsIntact(running, relocalized));
        Assert.Same(relocalized[1], LiveTunnelPool.FindSameNode(relocalized, running[0]));
        Assert.False(LiveTunnelPool.IsIntact(running, changed));
        Assert.True(LiveTunnelPool.SameNodes(running, [relocalized[1], relocalized[0]]));
        Assert.False(LiveTunnelPool.SameNodes(running, relocalized));
    }
}
