namespace windows_clementine.Models;

/// <summary>
/// Facts that remain probeable while the local proxy keeps traffic
/// inside its own circuit.
/// </summary>
public readonly record struct ConnectionHealthObservations(
    bool HasNetworkTransport,
    bool? DirectInternetReachable,
    bool? CaptivePortalDetected,
    bool? TunnelHealthy);

/// <summary>
/// Shared presentation-neutral classifier for local/device network health.
/// </summary>
public static class ConnectionHealthClassifier
{
    /// <summary>
    /// Checks run in priority order: no transport, captive portal, direct reachability, then
    /// tunnel. Reordering changes which state wins when several facts apply at once.
    /// </summary>
    public static ConnectionHealth Classify(ConnectionHealthObservations observations)
    {
        if (!observations.HasNetworkTransport)
            return ConnectionHealth.NoNetwork;

        // A login portal intervenes before or beside the proxy lane and must
        // never be masked by a successful remote-tunnel probe.
        if (observations.CaptivePortalDetected == true)
            return ConnectionHealth.CaptivePortal;

        if (observations.DirectInternetReachable == false)
            return ConnectionHealth.NoInternet;

        // If direct reachability was not probed, a healthy tunnel alone proves internet access;
        // any other tunnel result stays Unknown instead of blaming the node.
        if (observations.DirectInternetReachable is null)
            return observations.TunnelHealthy is true
                ? ConnectionHealth.Healthy
                : ConnectionHealth.Unknown;

        return observations.TunnelHealthy switch
        {
            true => ConnectionHealth.Healthy,
            false => ConnectionHealth.NodeUnreachable,
            null => ConnectionHealth.Unknown
        };
    }

    /// <summary>
    /// True only for states rooted in the device or its local network.
    /// </summary>
    public static bool IsAboutDeviceNetwork(ConnectionHealth health)
        => health is ConnectionHealth.NoNetwork
            or ConnectionHealth.NoInternet
            or ConnectionHealth.CaptivePortal;
}
