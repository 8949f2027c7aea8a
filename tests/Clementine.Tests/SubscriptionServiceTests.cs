/*
 * Exercises SubscriptionService: fetching the signed-in account's links from the fixture's account
 * server, parsing each line into a VlessProfile, grouping nodes by location, and caching the
 * parsed list for when the server cannot be reached. The constructor takes a token provider and a
 * base address; the shared _service has a null token and an address on port 1, so it only serves
 * tests that parse or use the cache. Each test points app data at the temporary root and forces
 * English, and Dispose restores the system language.
 */
using System.Net;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

// Names depend on the process-wide LocalizationService.Current, so these run in its non-parallel collection.
[Collection(nameof(LocalizationService))]
public sealed class SubscriptionServiceTests : IClassFixture<AccountServerFixture>, IDisposable
{
    /// <summary>
    /// The remark splits on '|' into a flag, a location slug and names in several languages; the
    /// English name yields DisplayName Frankfurt and RouteHint via Moscow, and the slug
    /// frankfurt-moscow comes back as LocationKey frankfurtmoscow.
    /// </summary>
    private const string Frankfurt = "vless://11111111-2222-3333-4444-555555555555@de1.example.net:443?security=reality&pbk=PK&sid=ab&fp=chrome&type=grpc&serviceName=svc" +
                                     "#🇩🇪|frankfurt-moscow|Frankfurt via Moscow|Франкфурт через Москву|法兰克福经莫斯科|فرانكفورت عبر موسكو";
    /// <summary>
    /// Shares Frankfurt's slug, so it falls into the same group, where the refresh test expects it
    /// last and marked IsReserve; its last two names are empty.
    /// </summary>
    private const string FrankfurtReserve = "vless://66666666-2222-3333-4444-555555555555@de2.example.net:8443?security=tls&sni=cdn.example.net&alpn=h2,http/1.1" +
                                            "#🇩🇪|frankfurt-moscow|Frankfurt via Moscow reserve|Франкфурт через Москву резерв||";
    private const string Amsterdam = "hysteria2://secret@nl.example.net:4443?sni=nl.example.net&obfs=salamander&obfs-password=pw&insecure=1&mport=20000-30000#🇳🇱 Amsterdam 2";

    private readonly AccountServerFixture _fx;
    private readonly SubscriptionService _service = new(_ => Task.FromResult<string?>(null), new Uri("http://127.0.0.1:1/"));

    public SubscriptionServiceTests(AccountServerFixture fx)
    {
        _fx = fx;
        TestPaths.Use();
        LocalizationService.Current.SetLanguage(AppLanguage.English);
    }

    public void Dispose()
    {
        _service.Dispose();
        LocalizationService.Current.SetLanguage(AppLanguage.System);
    }

    [Fact]
    public async Task Refresh_LoadsTheSignedInAccountsList_GroupedByLocation()
    {
        // Signs up a fresh account so the refresh below runs with a real access token against
        // links stored for that account.
        var (email, session) = await _fx.SignUpAsync();
        _fx.Server.SetServerLinks(email, Frankfurt, FrankfurtReserve, Amsterdam);
        using var service = new SubscriptionService(_ => Task.FromResult<string?>(session.Tokens.AccessToken), _fx.Server.BaseAddress);

        var profiles = await service.RefreshAsync();

        var groups = profiles.GroupBy(profile => profile.EffectiveLocationKey).ToArray();
        // Both Frankfurt links share one location and Amsterdam stands alone, so the groups come
        // out as sizes 2 and 1, Frankfurt first.
        Assert.Equal([2, 1], groups.Select(group => group.Count()));
        Assert.True(groups[0].Last().IsReserve);
        // Each group passes its first node's flag and route hint plus every display name, and gets
        // back one English title.
        Assert.Equal(["Frankfurt via Moscow", "Amsterdam"],
            LocationGrouping.BuildTitles(groups.Select(group => new LocationGroupSource(group.First().LocationFlagEmoji, group.First().RouteHint, group.Select(p => p.DisplayName).ToArray())).ToArray()));
    }

    [Fact]
    public async Task Refresh_WithoutAValidSession_IsRefused()
    {
        using var signedOut = new SubscriptionService(_ => Task.FromResult<string?>("not-a-token"), _fx.Server.BaseAddress);

        // A token the server rejects surfaces as AuthApiException carrying 401, not as an empty
        // list.
        var error = await Assert.ThrowsAsync<AuthApiException>(signedOut.RefreshAsync);

        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task CachedList_IsUsedWhenTheServerCannotBeReached_AndGoesWhenCleared()
    {
        // Nothing listens at ClosedPortAddress, so RefreshAsync fails with HttpRequestException
        // while the saved cache still loads in its original order.
        using var offline = new SubscriptionService(_ => Task.FromResult<string?>("token"), AccountServerFixture.ClosedPortAddress());
        await offline.SaveCachedProfilesAsync(offline.ParseProfiles(Frankfurt + "\n" + Amsterdam));

        await Assert.ThrowsAsync<HttpRequestException>(offline.RefreshAsync);
        Assert.Equal([Frankfurt, Amsterdam], (await offline.LoadCachedProfilesAsync()).Select(profile => profile.OriginalLink));

        // After clearing, loading returns an empty list rather than throwing.
        await offline.ClearCachedPayloadAsync(CancellationToken.None);
        Assert.Empty(await offline.LoadCachedProfilesAsync());
    }

    [Fact]
    public void StructuredRemark_GivesCountryFlagAndRouteHint()
    {
        var profile = Assert.Single(_service.ParseProfiles(Frankfurt));

        Assert.Equal(("DE", "🇩🇪", "via Moscow", "Frankfurt", "frankfurtmoscow"),
            (profile.CountryCode, profile.LocationFlagEmoji, profile.RouteHint, profile.DisplayName, profile.LocationKey));
        Assert.Equal(("reality", "grpc", "svc", "PK", "ab", "chrome"),
            (profile.Security, profile.NetworkType, profile.Path, profile.PublicKey, profile.ShortId, profile.Fingerprint));
    }

    [Fact]
    public void ANamelessLocation_TakesItsCountryFromTheHost()
    {
        var location = CountryVisualService.ResolveLegacyLocation(null, "node.example.nl", AppLanguage.English);

        // With no remark, the group key is the host with its dots removed behind a legacy-group:
        // prefix, and the country NL comes from the host.
        Assert.Equal(("legacy-group:nodeexamplenl", "NL"), (location.GroupKey, location.CountryCode));
    }

    [Fact]
    public void MalformedLines_AreSkipped_WithoutLosingTheRest()
    {
        // The rejected lines are plain text, a vless link without a port, a trojan link, and a
        // vless link without a user id; CRLF joins show that Windows line endings split correctly.
        var payload = string.Join("\r\n", Frankfurt, "not a link", "vless://no-port@de.example.net#x", "trojan://pw@de.example.net:443#x", "vless://de.example.net:443#no-id", Amsterdam);

        var profiles = _service.ParseProfiles(payload);

        Assert.Equal([Frankfurt, Amsterdam], profiles.Select(profile => profile.OriginalLink));
        var hysteria = profiles[1];
        Assert.Equal((VlessProfile.HysteriaProtocol, "secret", "salamander", "pw", "20000-30000", true, "NL"),
            (hysteria.Protocol, hysteria.HysteriaAuth, hysteria.HysteriaObfsType, hysteria.HysteriaObfsPassword, hysteria.HysteriaHopPorts, hysteria.AllowInsecure, hysteria.CountryCode));
    }

    [Fact]
    public async Task GamingLine_IsTheVlessNodeWithItsUdpExit_SurvivesTheCache_AndABadPortListIsSkipped()
    {
        // A gaming line is the selection id with a query holding the escaped VLESS link, the
        // escaped UDP exit link, the game ports and the CIDRs sent through that exit.
        static string GamingLine(string ports) => $"{GamingRoute.SelectionId}?vless={Uri.EscapeDataString(Frankfurt)}&proxy={Uri.EscapeDataString(Amsterdam)}" +
                                                  $"&ports={ports}&cidrs=203.0.113.0/24,198.51.100.7/32";
        var gaming = GamingLine("27015-27030,3478");
        // The second gaming line, with ports 27015,400-500, is dropped whole, while the first
        // gaming line and Amsterdam survive saving and reloading the cache.
        await _service.SaveCachedProfilesAsync(_service.ParseProfiles(string.Join('\n', gaming, GamingLine("27015,400-500"), Amsterdam)));

        var profiles = await _service.LoadCachedProfilesAsync();

        Assert.Equal([gaming, Amsterdam], profiles.Select(profile => profile.OriginalLink));
        var lane = profiles[0];
        // The lane takes host and protocol from the VLESS node, but its name and location key come
        // from the gaming route rather than the Frankfurt remark.
        Assert.Equal(("Finland · Gaming", VlessProfile.VlessProtocol, "de1.example.net", GamingRoute.SelectionId),
            (lane.DisplayName, lane.Protocol, lane.Host, lane.EffectiveLocationKey));
        Assert.Equal((Amsterdam, "nl.example.net", true, "27015-27030,3478"),
            (lane.Gaming!.ProxyLink, lane.Gaming.GameOutbound.Host, lane.Gaming.GameOutbound.IsHysteria2, lane.Gaming.UdpPorts));
        Assert.Equal(["203.0.113.0/24", "198.51.100.7/32"], lane.Gaming.ProxyUdpCidrs);
    }
}
