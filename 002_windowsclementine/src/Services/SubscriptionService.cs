/*
 * Turns the account server's plain-text list into VlessProfile objects. RefreshAsync fetches the
 * list with a bearer token from the injected delegate, and ParseProfiles keeps only the lines
 * TryParseLink accepts. The cache file holds just the original links, so loading it runs the same
 * parser and names the profiles in the language current at load time. TryParseLink reads the query
 * through QueryOf to fill the transport fields, and gets name, flag and location key from the
 * remark and host through CountryVisualService.
 */
using System.Net;
using System.Net.Http.Headers;
using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// The signed-in account's server list: vless and hysteria2 links, one a line, fetched from the account server
/// with the session's access token, cached in <see cref="AppPaths.SubscriptionCachePath"/>, and named through
/// the links' location remarks.
/// </summary>
public sealed class SubscriptionService : IDisposable
{
    private const string ServerListPath = "subscription/servers";
    /// <summary>
    /// Called on each refresh. An empty or whitespace token ends the refresh as unauthorized before
    /// any request is sent.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _accessTokenSource;
    private readonly HttpClient _httpClient;

    internal SubscriptionService(Func<CancellationToken, Task<string?>> accessTokenSource, Uri baseAddress)
    {
        _accessTokenSource = accessTokenSource;
        // UseProxy = false sends the request directly, bypassing any system proxy setting.
        _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            // ServerListPath is relative and resolves against this base address; by Uri rules, a
            // base without a trailing slash loses its last segment.
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>Downloads and parses the account's list. It is not cached here: the caller saves it once it was applied.</summary>
    public async Task<IReadOnlyList<VlessProfile>> RefreshAsync()
    {
        var accessToken = await _accessTokenSource(CancellationToken.None).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new AuthApiException("Session expired. Sign in again.", HttpStatusCode.Unauthorized);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ServerListPath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status, 401 included, becomes an AuthApiException that carries the
            // status code for the caller.
            throw new AuthApiException($"The server list could not be loaded ({(int)response.StatusCode}).", response.StatusCode);
        }

        return ParseProfiles(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<VlessProfile>> LoadCachedProfilesAsync()
    {
        if (!File.Exists(AppPaths.SubscriptionCachePath))
        {
            return Array.Empty<VlessProfile>();
        }

        // The cache is parsed like a fresh download, so names follow the current language, not the
        // one used when it was saved.
        return ParseProfiles(await File.ReadAllTextAsync(AppPaths.SubscriptionCachePath).ConfigureAwait(false));
    }

    public async Task SaveCachedProfilesAsync(IReadOnlyList<VlessProfile> profiles)
    {
        AppPaths.EnsureDirectories();
        // Only OriginalLink is written; every other field is rebuilt when the cache is parsed.
        await File.WriteAllLinesAsync(AppPaths.SubscriptionCachePath, profiles.Select(profile => profile.OriginalLink)).ConfigureAwait(false);
    }

    public Task ClearCachedPayloadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // File.Delete raises no error when only the file is missing, so clearing an absent cache
        // succeeds while its folder exists.
        File.Delete(AppPaths.SubscriptionCachePath);
        return Task.CompletedTask;
    }

    /// <summary>One profile per well-formed link; other lines are skipped.</summary>
    public IReadOnlyList<VlessProfile> ParseProfiles(string payload)
    {
        var language = CurrentLanguage();
        // TrimEntries also strips a trailing '\r', so CRLF and LF payloads parse alike, and
        // RemoveEmptyEntries drops blank lines.
        return payload.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => TryParseLink(line, language))
            .OfType<VlessProfile>()
            .ToArray();
    }

    /// <summary>The same links named again in the current language.</summary>
    public IReadOnlyList<VlessProfile> RelocalizeProfiles(IEnumerable<VlessProfile> profiles)
        => ParseProfiles(string.Join('\n', profiles.Select(profile => profile.OriginalLink)));

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Any locale other than the three listed, null included, falls back to English.
    /// </summary>
    private static AppLanguage CurrentLanguage() => LocalizationService.Current.GetApiLocale() switch
    {
        "ru" => AppLanguage.Russian,
        "zh" => AppLanguage.Chinese,
        "ar" => AppLanguage.Arabic,
        _ => AppLanguage.English
    };

    /// <summary>A vless or hysteria2 link, or the gaming lane's line:
    /// <c>clementine-game://finland?vless=…&amp;proxy=…&amp;ports=…&amp;cidrs=…</c>, the node's VLESS link and its UDP exit's
    /// hysteria2 link escaped, the UDP ports and the proxied UDP CIDRs comma-separated.</summary>
    private static VlessProfile? TryParseLink(string link, AppLanguage language)
    {
        // A line that is not an absolute URI yields null, and OfType in ParseProfiles drops it.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var query = QueryOf(uri);
        // Param treats a key with an empty value, or with no '=', as absent, so defaults such as
        // "none" or "tcp" apply. As a local function it captures the variable query, not its
        // current value.
        string? Param(string name) => query.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
        GamingRoute? gaming = null;
        // The gaming line wraps two links. The exit link is parsed recursively as a profile of its
        // own. The fields below describe the inner vless node, while OriginalLink stays the whole
        // wrapper line.
        if (link.StartsWith(GamingRoute.SelectionId + "?", StringComparison.OrdinalIgnoreCase))
        {
            var ports = Param("ports") ?? string.Empty;
            // Any of these rejects the whole line: an invalid port list, a missing proxy link, an
            // exit that does not parse, or a vless link that is missing or not an absolute URI. On
            // success, uri now holds the inner node link.
            if (!GamingRoute.IsValidUdpPortList(ports) || Param("proxy") is not { } proxyLink || TryParseLink(proxyLink, language) is not { } exit
                || Param("vless") is not { } nodeLink || !Uri.TryCreate(nodeLink, UriKind.Absolute, out uri))
            {
                return null;
            }

            gaming = new GamingRoute(proxyLink, exit, ports, Param("cidrs")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? []);
            // Because Param captured query, reassigning it makes every later Param call read the
            // node's own parameters instead of the wrapper's.
            query = QueryOf(uri);
        }

        // Uri.Port is -1 when the link gives no port and the scheme has no default. Without user
        // info there is no id or password to use.
        if (uri.Port <= 0 || string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        var hysteria = uri.Scheme is "hysteria2" or "hy2";
        if (!hysteria && uri.Scheme != VlessProfile.VlessProtocol)
        {
            return null;
        }

        // Uri.Host keeps the brackets of an IPv6 literal, so they are trimmed to store the bare
        // address.
        var host = uri.Host.Trim('[', ']');
        var userInfo = Uri.UnescapeDataString(uri.UserInfo);
        // The remark is the unescaped fragment; when it is empty, the host becomes the fallback
        // name.
        var remark = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        var structured = CountryVisualService.TryParseStructuredRemark(remark);
        var name = structured?.GetDisplayName(language) ?? (remark.Length > 0 ? remark : host);
        var (locationKey, locationName, countryCode, flag, routeHint) = CountryVisualService.ResolveLegacyLocation(name, host, language);

        // The location's name keeps the variant's marker ("reserve", a number, "⚡") so that variants stay apart.
        var friendlyName = CountryVisualService.SanitizeDisplayName(name, countryCode);
        var baseName = CountryVisualService.StripLegacyVariantMarkers(friendlyName);
        // Keeps whatever the friendly name has after its base. For example, if "Germany reserve 2"
        // strips to "Germany", the suffix " reserve 2" is added to the location name. If the base
        // is not a prefix, nothing is added.
        var displayName = locationName + (friendlyName.StartsWith(baseName, StringComparison.Ordinal) ? friendlyName[baseName.Length..] : string.Empty);
        // A structured remark overrides key, flag and country code, while the route hint and
        // location name still come from ResolveLegacyLocation.
        if (structured is not null)
        {
            (locationKey, flag, countryCode) = (structured.Key, structured.FlagEmoji, CountryVisualService.DetectCountryCode(structured.FlagEmoji, host));
        }

        // For hysteria links, security is always tls and the network type always hysteria,
        // whatever the query says. The user info serves as both Id and HysteriaAuth.
        return new VlessProfile
        {
            OriginalLink = link,
            DisplayName = gaming is null ? displayName : LocalizationService.Current["GamingFinland"],
            LocationFlagEmoji = flag,
            CountryCode = countryCode,
            RouteHint = routeHint,
            LocationKey = locationKey ?? string.Empty,
            Id = userInfo,
            Host = host,
            Port = uri.Port,
            Protocol = hysteria ? VlessProfile.HysteriaProtocol : VlessProfile.VlessProtocol,
            Encryption = Param("encryption") ?? "none",
            Security = hysteria ? "tls" : Param("security") ?? "none",
            NetworkType = hysteria ? "hysteria" : Param("type") ?? "tcp",
            Flow = Param("flow"),
            HeaderType = Param("headerType"),
            ServerName = Param("sni"),
            Fingerprint = Param("fp"),
            PublicKey = Param("pbk"),
            ShortId = Param("sid"),
            SpiderX = Param("spx"),
            Path = Param("path") ?? Param("serviceName"),
            Mode = Param("mode"),
            HostHeader = Param("host"),
            AllowInsecure = (Param("allowInsecure") ?? Param("insecure")) is "1" or "true",
            PinnedPeerCertSha256 = Param("pinSHA256") ?? Param("pcs"),
            Alpn = Param("alpn")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>(),
            HysteriaAuth = hysteria ? userInfo : null,
            HysteriaObfsType = Param("obfs"),
            HysteriaObfsPassword = Param("obfs-password"),
            HysteriaHopPorts = Param("mport"),
            Gaming = gaming
        };
    }

    /// <summary>
    /// Keys match case-insensitively, and for a repeated key the first occurrence wins. A pair with
    /// no '=' maps to an empty value. Only values are unescaped, so "a=b%3Dc" yields "b=c".
    /// </summary>
    private static Dictionary<string, string> QueryOf(Uri uri) => uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .GroupBy(pair => pair[0], StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => Uri.UnescapeDataString(group.First().ElementAtOrDefault(1) ?? string.Empty), StringComparer.OrdinalIgnoreCase);
}
