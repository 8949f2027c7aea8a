using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// Compares the nodes a running tunnel was started with against a server list. A node's link without its
/// remark carries all its parameters, so a changed parameter makes it another node.
/// </summary>
public static class LiveTunnelPool
{
    /// <summary>The pool holds the running nodes, in the same order (the first is the active one).</summary>
    public static bool SameNodes(IReadOnlyList<VlessProfile> running, IReadOnlyList<VlessProfile> pool)
    {
        return running.Count == pool.Count &&
               running.Select((node, index) => NodeLinkIdentity.SameNode(node.OriginalLink, pool[index].OriginalLink)).All(same => same);
    }

    /// <summary>Every running node is still in the list with unchanged parameters.</summary>
    public static bool IsIntact(IReadOnlyList<VlessProfile> running, IReadOnlyCollection<VlessProfile> current)
    {
        return running.All(node => FindSameNode(current, node) is not null);
    }

    public static VlessProfile? FindSameNode(IReadOnlyCollection<VlessProfile> profiles, VlessProfile? node)
    {
        return node is null ? null : NodeLinkIdentity.FindInList(profiles, node.OriginalLink);
    }
}
