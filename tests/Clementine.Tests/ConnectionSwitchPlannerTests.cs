/*
 * Checks ConnectionSwitchPlanner.ExcludedNodesForCoreRebuild. Candidates that match running nodes
 * by their link, even with differently localised names after #, are excluded when the chosen
 * candidate is one of them. When the chosen candidate (Helsinki) is not running, nothing is
 * excluded.
 */
using windows_clementine.Services;
using static windows_clementine.Tests.NodeLinkIdentityTests;

namespace windows_clementine.Tests;

public class ConnectionSwitchPlannerTests
{
    [Fact]
    public void CoreRebuildExcludesRunningNodesOnlyWhileTheActiveOneStillRuns()
    {
        var running = new[] { Node("vless://a@nl.example:443#Amsterdam"), Node("vless://b@de.example:443#Frankfurt") };
        var candidates = new[] { Node("vless://a@nl.example:443#Амстердам"), Node("vless://c@fi.example:443#Helsinki"), Node("vless://b@de.example:443#Франкфурт") };

        Assert.Equal([candidates[0], candidates[2]], ConnectionSwitchPlanner.ExcludedNodesForCoreRebuild(candidates, candidates[0], running));
        Assert.Empty(ConnectionSwitchPlanner.ExcludedNodesForCoreRebuild(candidates, candidates[1], running));
    }
}
