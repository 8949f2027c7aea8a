using windows_clementine.Services;

namespace windows_clementine.Tests;

public class SystemProxyServiceTests
{
    [Theory]
    [InlineData("127.0.0.1:10809", new[] { 10809 })]
    [InlineData("http=127.0.0.1:8080;https=localhost:8081", new[] { 8080, 8081 })]
    [InlineData("socks=[::1]:1080", new[] { 1080 })]
    [InlineData("proxy.corp.example:3128", new int[0])]
    [InlineData("http=127.0.0.1:8080;https=proxy.corp.example:3128", new int[0])]
    [InlineData("", new int[0])]
    public void OnlyAnAllLoopbackProxyCountsAsOurs(string proxyServer, int[] expectedPorts)
    {
        Assert.Equal(expectedPorts, SystemProxyService.ParseLoopbackPorts(proxyServer));
    }
}
