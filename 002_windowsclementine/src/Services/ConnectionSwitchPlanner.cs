using windows_clementine.Models;

namespace windows_clementine.Services;

public static class ConnectionSwitchPlanner
{
    /// <summary>
    /// The candidates a core rebuild leaves out so it can coexist with the running tunnel: while the active node
    /// still belongs to the running pool, every candidate that is one of the running nodes; otherwise none.
    /// </summary>
    public static VlessProfile[] ExcludedNodesForCoreRebuild(
        IReadOnlyList<VlessProfile> candidates,
        VlessProfile active,
        IReadOnlyList<VlessProfile> runningPool)
    {
        var running = runningPool.ToArray();
        if (LiveTunnelPool.FindSameNode(running, active) is null)
        {
            return [];
        }

        return candidates.Where(candidate => LiveTunnelPool.FindSameNode(running, candidate) is not null).ToArray();
    }
}
