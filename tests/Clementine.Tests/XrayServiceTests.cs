/*
 * Tests XrayService: building TUN configs from VLESS profiles and client settings, probing nodes
 * through a local proxy port, and running the core process. Config tests inspect outbounds,
 * routing rules, the balancer and the observatory as JsonNode trees. Probe tests use a one-shot
 * TcpListener that answers as a proxy would, and process tests work in the temporary app data
 * root, where the core is either missing or a script that never becomes ready.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class XrayServiceTests
{
    /// <summary>
    /// Only reality nodes get a fixed ServerName; a tls node leaves it null, and its config then
    /// uses the host as TLS server name.
    /// </summary>
    private static VlessProfile Node(string host, string security = "reality") => new()
    {
        OriginalLink = $"vless://id@{host}:443#{host}",
        DisplayName = host,
        Id = "id",
        Host = host,
        Port = 443,
        Encryption = "none",
        Security = security,
        NetworkType = "tcp",
        Flow = "xtls-rprx-vision",
        ServerName = security == "reality" ? "www.example.com" : null
    };

    private static readonly OutboundInterfaceInfo Uplink = new() { InterfaceName = "Ethernet", InterfaceIndex = 4, GatewayAddress = "192.0.2.1", LocalAddress = "192.0.2.10" };

    /// <summary>
    /// pinned maps a node's host to the IP written into its outbound, with Ethernet as the uplink
    /// and fixed local ports 20001 and 20002.
    /// </summary>
    private static JsonObject Build(IReadOnlyList<VlessProfile> nodes, ClientSettings settings, Dictionary<string, string> pinned)
        => XrayService.BuildTunConfig(nodes, "Ethernet", settings, pinned, XrayService.PrimaryTunInterfaceName, 20001, 20002);

    private static IEnumerable<JsonNode?> Rules(JsonObject config) => config["routing"]!["rules"]!.AsArray();

    [Fact]
    public void OneNodeRoutesEverythingToItsOutboundAtThePinnedAddress()
    {
        // With one node there is no balancer or observatory, and the final rule sends traffic
        // straight to proxy-0.
        var config = Build([Node("a.example", "tls")], new ClientSettings(), new() { ["a.example"] = "203.0.113.10" });

        var proxy = config["outbounds"]![0]!;
        Assert.Equal("proxy-0", (string?)proxy["tag"]);
        Assert.Equal("203.0.113.10", (string?)proxy["settings"]!["vnext"]![0]!["address"]);
        Assert.Equal("a.example", (string?)proxy["streamSettings"]!["tlsSettings"]!["serverName"]);
        Assert.Equal("Ethernet", (string?)config["outbounds"]![1]!["streamSettings"]!["sockopt"]!["interface"]);
        Assert.Equal("Clementine VPN", (string?)config["inbounds"]![0]!["settings"]!["name"]);
        Assert.Null(config["routing"]!["balancers"]);
        Assert.Null(config["observatory"]);
        Assert.Equal("proxy-0", (string?)Rules(config).Last()!["outboundTag"]);
    }

    [Fact]
    public void PoolGetsOneTaggedOutboundPerNodeBehindALeastPingBalancer()
    {
        // Only a and b are pinned, so c.example keeps its host name as address; tags run proxy-0
        // to proxy-2 in list order.
        var config = Build([Node("a.example"), Node("b.example"), Node("c.example")], new ClientSettings(),
            new() { ["a.example"] = "203.0.113.10", ["b.example"] = "203.0.113.11" });

        var proxies = config["outbounds"]!.AsArray().Where(o => ((string?)o!["tag"])!.StartsWith("proxy-")).ToArray();
        Assert.Equal(["proxy-0", "proxy-1", "proxy-2"], proxies.Select(o => (string?)o!["tag"]));
        Assert.Equal(["203.0.113.10", "203.0.113.11", "c.example"], proxies.Select(o => (string?)o!["settings"]!["vnext"]![0]!["address"]));
        var balancer = config["routing"]!["balancers"]![0]!;
        Assert.Equal(XrayService.BalancerTag, (string?)balancer["tag"]);
        Assert.Equal("leastPing", (string?)balancer["strategy"]!["type"]);
        // The observatory picks outbounds by the proxy- prefix, and the final rule targets the
        // leastPing balancer instead of one outbound.
        Assert.Equal("proxy-", (string?)config["observatory"]!["subjectSelector"]![0]);
        Assert.Equal(XrayService.BalancerTag, (string?)Rules(config).Last()!["balancerTag"]);
    }

    /// <summary>
    /// Bypass mode sends the listed app direct and the rest through the proxy; only-selected mode
    /// swaps the two.
    /// </summary>
    [Theory]
    [InlineData(SplitTunnelMode.BypassSelectedApps, "direct", "proxy-0")]
    [InlineData(SplitTunnelMode.OnlySelectedApps, "proxy-0", "direct")]
    public void SplitTunnelAndRegionalBypassBecomeRoutingRules(SplitTunnelMode mode, string appsOutbound, string everythingElse)
    {
        var settings = new ClientSettings
        {
            SplitTunnelMode = mode,
            SplitTunnelAppPaths = [@"C:\Games\game.exe"],
            BypassRussianSites = true,
            BypassIranianSites = false,
            BlockAds = true
        };

        var rules = Rules(Build([Node("a.example")], settings, new())).ToArray();

        Assert.Equal(appsOutbound, (string?)rules.Single(rule => rule!["process"] is not null)!["outboundTag"]);
        Assert.Equal(everythingElse, (string?)rules.Last()!["outboundTag"]);
        // Keys each domain rule by its first entry: Russian sites go direct, ads are blocked, and
        // the disabled Iranian bypass adds no rule.
        var domains = rules.Where(rule => rule!["domain"] is not null).ToDictionary(rule => (string)rule!["domain"]![0]!, rule => (string?)rule!["outboundTag"]);
        Assert.Equal("direct", domains["geosite:category-ru"]);
        Assert.Equal("block", domains["geosite:category-ads-all"]);
        Assert.DoesNotContain("geosite:category-ir", domains.Keys);
    }

    /// <summary>
    /// Attempt 0 retries the same adapter, attempt 1 moves to the fallback adapter, and a failure
    /// already on the fallback gives up.
    /// </summary>
    [Theory]
    [InlineData(0, false, TunStartupRecovery.RetrySameAdapter)]
    [InlineData(1, false, TunStartupRecovery.RetryFallbackAdapter)]
    [InlineData(1, true, TunStartupRecovery.GiveUp)]
    public void TunStartupRecoveryRetriesThenFallsBackThenGivesUp(int attempt, bool onFallback, TunStartupRecovery expected)
        => Assert.Equal(expected, XrayService.DecideTunStartupRecovery(attempt, onFallback));

    /// <summary>
    /// Each case is how the fake proxy answers: 204 succeeds, 503 reports its status, silence times
    /// out, and a closed port fails with unchecked error text.
    /// </summary>
    [Theory]
    [InlineData("204", true, null)]
    [InlineData("503", false, "HTTP 503")]
    [InlineData("silent", false, "timed out")]
    [InlineData("closed", false, null)]
    public async Task ProbeOutcomeBecomesAProbeResult(string proxyAnswer, bool success, string? error)
    {
        var profile = Node("a.example");
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var port = ((IPEndPoint)proxy.LocalEndpoint).Port;
        // Stopping the listener before probing leaves nothing on the port, so the probe cannot
        // connect.
        if (proxyAnswer == "closed")
        {
            proxy.Stop();
        }
        else
        {
            _ = AnswerOnceAsync(proxy, proxyAnswer);
        }

        // Only the silent proxy needs a short timeout; the others get room for a cold first HTTP request.
        var timeout = proxyAnswer == "silent" ? TimeSpan.FromMilliseconds(500) : TimeSpan.FromSeconds(10);
        var result = await XrayService.ProbeThroughProxyAsync(profile, port, timeout, CancellationToken.None);

        Assert.Same(profile, result.Profile);
        Assert.Equal(success, result.Success);
        Assert.Equal(success, result.Error is null);
        if (error is not null)
        {
            Assert.Contains(error, result.Error);
        }
    }

    [Fact]
    public async Task ProbeOnAMissingCore_InstallsItFirst_AndAFailedInstallComesBackAsFailedResults()
    {
        TestPaths.Use();
        // The fresh app data holds no core, so each node comes back as a failed result in input
        // order.
        using var xray = new XrayService(_ => { });
        VlessProfile[] nodes = [Node("a.example"), Node("b.example")];

        var results = await xray.ProbeProfilesAsync(nodes, null, CancellationToken.None);

        Assert.Equal(nodes, results.Select(result => result.Profile));
        Assert.All(results, result => Assert.False(result.Success));
        Assert.All(results, result => Assert.StartsWith("The Xray core is missing", result.Error));
    }

    [Fact]
    public async Task PrepareHandsBackThePoolTheCoreWasStartedWith_AndLeavesItsConfigAlone()
    {
        TestPaths.Use();
        using var xray = new XrayService(_ => { });
        VlessProfile[] started = [Node("a.example"), Node("b.example")];
        await xray.StartTunAsync(started, Uplink, new ClientSettings(), new Dictionary<string, string>());
        var config = await File.ReadAllTextAsync(xray.ConfigPath);

        var refreshed = Node("c.example");
        // Prepares with node c and pool c and b, yet gets back the started pool a and b, and the
        // config file on disk stays unchanged.
        var prepared = await xray.PrepareAsync(refreshed, new ClientSettings(), 0, 0, [refreshed, started[1]], true, null, null, []);

        Assert.Equal(started, prepared.AppliedPool);
        Assert.Equal(config, await File.ReadAllTextAsync(xray.ConfigPath));
    }

    [Fact]
    public void AutoRotationKeepsATlsNodeWithAVisionFlow()
        => Assert.Equal(["a.example", "b.example"], AutoModeCandidates.Build(Node("a.example"), [Node("b.example", "tls")]).Select(profile => profile.Host));

    [Fact]
    public async Task ACoreThatNeverBecomesReadyIsKilledAndDisposed()
    {
        TestPaths.Use();
        Directory.CreateDirectory(AppPaths.XrayDirectory);
        // The core is a script that sleeps 30 seconds and never reports ready; making it
        // executable ties this test to Unix.
        File.WriteAllText(AppPaths.XrayExecutablePath, "#!/bin/sh\nexec sleep 30\n");
        File.SetUnixFileMode(AppPaths.XrayExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            using var xray = new XrayService(_ => { });
            // Polls the private _process field every 50 ms while the start runs, to catch the
            // launched process before the service gives up on it.
            var field = typeof(XrayService).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var start = xray.StartTunAsync([Node("a.example")], Uplink, new ClientSettings(), new Dictionary<string, string>());
            Process? core = null;
            while (core is null && !start.IsCompleted)
            {
                core = (Process?)field.GetValue(xray);
                await Task.Delay(50);
            }

            Assert.False((await start).Success);
            // Id throws once no process is associated, showing the core was killed and disposed.
            Assert.Throws<InvalidOperationException>(() => core!.Id);
        }
        finally
        {
            // Deleted even on failure, so later tests in the shared root find no core.
            File.Delete(AppPaths.XrayExecutablePath);
        }
    }

    /// <summary>
    /// Reads up to the blank line ending the headers, then answers with the status, or for silent
    /// holds the connection two seconds, longer than the 500 ms probe timeout.
    /// </summary>
    private static async Task AnswerOnceAsync(TcpListener proxy, string status)
    {
        using var client = await proxy.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var buffer = new byte[4096];
        var request = new StringBuilder();
        while (!request.ToString().Contains("\r\n\r\n"))
        {
            request.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
        }

        if (status == "silent")
        {
            await Task.Delay(2000);
            return;
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Probe\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
    }
}
