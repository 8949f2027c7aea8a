/*
 * Describes one proxy server entry, either VLESS or Hysteria2, with transport and security
 * parameters, optional Hysteria settings and derived keys for grouping and matching.
 * ServerGroupKey folds away a trailing reserve or backup suffix and combines the country code with
 * the name into a letters-and-digits key, so that variants of one server compare equal in
 * IsSameServerGroup. VariantFingerprint hashes the connection parameters with SHA-256.
 * MatchesVariantFingerprint also accepts the fuller hash that adds SNI, host header and short ID.
 * Badges, labels and summaries are recomputed on each read, some from the current localization
 * strings.
 */
using System.Linq;
using System.Security.Cryptography;

namespace windows_clementine.Models;

public sealed class VlessProfile
{
    public const string VlessProtocol = "vless";
    public const string HysteriaProtocol = "hysteria";

    public required string OriginalLink { get; init; }
    public required string DisplayName { get; init; }
    public string? LocationFlagEmoji { get; init; }
    public string? CountryCode { get; init; }
    public string? RouteHint { get; init; }
    public string LocationKey { get; init; } = string.Empty;
    public required string Id { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    /// <summary>
    /// The protocol defaults to vless, and only a case-insensitive match with "hysteria" turns
    /// IsHysteria2 on.
    /// </summary>
    public string Protocol { get; init; } = VlessProtocol;
    public required string Encryption { get; init; }
    public required string Security { get; init; }
    public required string NetworkType { get; init; }
    public string? Flow { get; init; }
    public string? HeaderType { get; init; }
    public string? ServerName { get; init; }
    public string? Fingerprint { get; init; }
    public string? PublicKey { get; init; }
    public string? ShortId { get; init; }
    public string? SpiderX { get; init; }
    public string? Path { get; init; }
    public string? Mode { get; init; }
    public string? HostHeader { get; init; }
    public bool AllowInsecure { get; init; }
    public string? PinnedPeerCertSha256 { get; init; }
    /// <summary>
    /// Alpn defaults to an empty array, and the fingerprint sorts it case-insensitively, so ALPN
    /// order does not change the hash.
    /// </summary>
    public IReadOnlyList<string> Alpn { get; init; } = Array.Empty<string>();

    public string? HysteriaAuth { get; init; }
    public string? HysteriaObfsType { get; init; }
    public string? HysteriaObfsPassword { get; init; }
    public string? HysteriaHopPorts { get; init; }
    public string? HysteriaHopInterval { get; init; }

    /// <summary>The core inbound this node is served on, when the subscription names one.</summary>
    public string? InboundTag { get; init; }

    /// <summary>
    /// Route for the gaming lane; null for every other profile.
    /// </summary>
    public GamingRoute? Gaming { get; init; }

    /// <summary>Every hostname this profile adds to the tunnel override set:
    /// its own server plus any selected exit named by a received gaming route.</summary>
    public IEnumerable<string> TunnelHosts
        => Gaming is null ? [Host] : [Host, Gaming.GameOutbound.Host];

    public string Endpoint => $"{Host}:{Port}";
    public string NormalizedNetworkType => NormalizeTransportNetwork(NetworkType);
    /// <summary>
    /// Hysteria2 profiles show HY2 whatever NetworkType says, while others show the upper-cased
    /// network, so "ws" on port 443 gives badge "WS" and NetworkBadge "WS:443".
    /// </summary>
    public string ProtocolBadge => IsHysteria2 ? "HY2" : NetworkType.ToUpperInvariant();
    public string NetworkBadge => $"{ProtocolBadge}:{Port}";
    public string ServerGroupKey => BuildServerGroupKey();
    /// <summary>
    /// Every profile with a gaming route shares GamingRoute.SelectionId as its location key, and
    /// the rest are grouped by flag, route hint and display name.
    /// </summary>
    public string EffectiveLocationKey =>
        Gaming is null
            ? Services.LocationGrouping.BuildGroupId(LocationFlagEmoji, RouteHint, DisplayName)
            : GamingRoute.SelectionId;
    public string ServerNameLabel =>
        string.IsNullOrWhiteSpace(ServerName)
            ? Services.LocalizationService.Current["ProfileNoSni"]
            : ServerName!;
    public bool IsHysteria2 => Protocol.Equals(HysteriaProtocol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Plain VLESS-over-TCP + TLS: no REALITY, no xtls-rprx-vision flow.
    /// </summary>
    public bool IsPlainTlsOverTcp =>
        !IsHysteria2 &&
        string.IsNullOrWhiteSpace(Flow) &&
        Security.Equals("tls", StringComparison.OrdinalIgnoreCase) &&
        (NetworkType.Equals("tcp", StringComparison.OrdinalIgnoreCase) ||
         NetworkType.Equals("raw", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Hash of every per-candidate connection variable a probe exercises, including
    /// flow/security/network.
    /// </summary>
    public string VariantFingerprint => BuildVariantFingerprint(includePerFetchParameters: false);

    public bool MatchesVariantFingerprint(string fingerprint)
    {
        // The base fingerprint excludes sni/host_header/sid; the full variant
        // fingerprint including them is accepted as well.
        return !string.IsNullOrWhiteSpace(fingerprint) &&
               (string.Equals(VariantFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(BuildVariantFingerprint(includePerFetchParameters: true), fingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The localized "no flow" text is read from LocalizationService.Current on each access, so the
    /// summary follows the active language.
    /// </summary>
    public string TechnicalSummary =>
        IsHysteria2
            ? "HYSTERIA2"
            : Security.ToUpperInvariant() + " / " + (string.IsNullOrWhiteSpace(Flow)
                ? Services.LocalizationService.Current["ProfileNoFlow"]
                : Flow);

    /// <summary>
    /// This is a substring test, so "Backup Finland" counts as reserve even though
    /// StripVariantSuffix removes these words only at the end of a name.
    /// </summary>
    public bool IsReserve =>
        DisplayName.Contains("reserve", StringComparison.OrdinalIgnoreCase) ||
        DisplayName.Contains("backup", StringComparison.OrdinalIgnoreCase) ||
        DisplayName.Contains("резерв", StringComparison.OrdinalIgnoreCase);

    public bool IsSameServerGroup(VlessProfile other)
        => string.Equals(ServerGroupKey, other.ServerGroupKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty and "tcp" all map to "raw", so tcp and raw profiles produce the same fingerprint
    /// slot, and " WS " becomes "ws".
    /// </summary>
    public static string NormalizeTransportNetwork(string? networkType)
    {
        var normalized = networkType?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "" => "raw",
            "tcp" => "raw",
            _ => normalized
        };
    }

    private string BuildServerGroupKey()
    {
        var baseName = StripVariantSuffix(DisplayName);
        // Host is used when the display name is blank.
        var keySource = string.IsNullOrWhiteSpace(baseName) ? Host : baseName;
        var countryPart = string.IsNullOrWhiteSpace(CountryCode) ? string.Empty : CountryCode;
        // For example, CountryCode "FI" and DisplayName "Helsinki 2 Reserve" give "FI|Helsinki 2",
        // which normalizes to "fihelsinki2".
        return NormalizeGroupKey($"{countryPart}|{keySource}");
    }

    private static string StripVariantSuffix(string value)
    {
        var suffixes = new[]
        {
            " reserve",
            " backup",
            " резерв"
        };

        var trimmed = value.Trim();
        foreach (var suffix in suffixes)
        {
            // The suffix needs a leading space and only the first match is removed, so "X backup
            // reserve" becomes "X backup" and a bare "Reserve" is kept.
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[..^suffix.Length].Trim();
            }
        }

        return trimmed;
    }

    private static string NormalizeGroupKey(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        // If no letter or digit survives, the input is returned trimmed and lower-cased instead of
        // empty.
        return builder.Length > 0 ? builder.ToString() : value.Trim().ToLowerInvariant();
    }

    private string BuildVariantFingerprint(bool includePerFetchParameters)
    {
        var canonical = string.Join(
            "|",
            Protocol,
            Host,
            Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            NormalizedNetworkType,
            Security,
            includePerFetchParameters ? ServerName ?? string.Empty : string.Empty,
            Path ?? string.Empty,
            Mode ?? string.Empty,
            HeaderType ?? string.Empty,
            includePerFetchParameters ? HostHeader ?? string.Empty : string.Empty,
            Fingerprint ?? string.Empty,
            PublicKey ?? string.Empty,
            includePerFetchParameters ? ShortId ?? string.Empty : string.Empty,
            SpiderX ?? string.Empty,
            AllowInsecure ? "1" : "0",
            string.Join(",", Alpn.OrderBy(item => item, StringComparer.OrdinalIgnoreCase)),
            HysteriaObfsType ?? string.Empty,
            HysteriaObfsPassword ?? string.Empty,
            HysteriaHopPorts ?? string.Empty,
            HysteriaHopInterval ?? string.Empty).Trim().ToLowerInvariant();
        // The result is 64 lowercase hex characters, though MatchesVariantFingerprint compares
        // without regard to case.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }
}
