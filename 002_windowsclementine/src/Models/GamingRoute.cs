/*
 * Describes a non-TCP gaming route tied to one exit profile. It also validates the route's UDP
 * port list, a comma-separated set of single ports or start-end ranges that must not cover port 53
 * or 443.
 */
using System.Globalization;

namespace windows_clementine.Models;

/// <summary>
/// Immutable non-TCP route bound to exactly one exit profile.
/// </summary>
public sealed record GamingRoute(
    string ProxyLink,
    VlessProfile GameOutbound,
    string UdpPorts,
    IReadOnlyList<string> ProxyUdpCidrs)
{
    /// <summary>
    /// VlessProfile.EffectiveLocationKey returns this fixed identifier for any profile that carries
    /// a gaming route.
    /// </summary>
    public const string SelectionId = "clementine-game://finland";

    public static bool IsValidUdpPortList(string ports)
    {
        if (ports.Length > 256 || ports.Length == 0) return false;
        foreach (var piece in ports.Split(','))
        {
            // A piece without a dash yields one bound, so bounds[0] and bounds[^1] are the same
            // port, while "10-20" gives start 10 and end 20.
            var bounds = piece.Split('-');
            if (bounds.Length > 2) return false;
            if (!ushort.TryParse(
                    bounds[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var start) ||
                !ushort.TryParse(
                    bounds[^1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var end))
            {
                return false;
            }
            // Port 0 and reversed ranges such as 20-10 are refused.
            if (start == 0 || end < start) return false;
            // DNS correctness depends on its TCP overflow path.
            if (start <= 53 && end >= 53) return false;
            if (start <= 443 && end >= 443) return false;
        }
        return true;
    }
}
