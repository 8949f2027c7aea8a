/*
 * Split tunnel scope: all traffic, bypass selected apps, or only them.
 */
namespace windows_clementine.Services;

public enum SplitTunnelMode
{
    AllTraffic,
    BypassSelectedApps,
    OnlySelectedApps
}
