namespace windows_clementine.Services;

/// <summary>One reading of the xray core's traffic counters.</summary>
public sealed class XrayTrafficStats
{
    /// <summary>Bytes through the proxy outbounds (the tunnel).</summary>
    public long ProxyTotalBytes { get; init; }

    /// <summary>Bytes through the direct outbound (bypassed).</summary>
    public long DirectTotalBytes { get; init; }
}
