/*
 * Tests GeoCountryResolver when its HTTP lookup never answers, replacing its private client and
 * cached code through reflection. A call with a token that cancels after 50 ms must end in
 * OperationCanceledException. A following call without a token must fall back to the cached "FI".
 */
using System.Reflection;
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class GeoCountryResolverTests
{
    [Fact]
    public async Task ASlowLookup_GivesTheLastKnownCode_WhileTheCallersCancellationStillCancels()
    {
        // The lookup's address is fixed, so its client is swapped for one whose answer never comes.
        using var resolver = new GeoCountryResolver();
        // The field names must match the resolver's private fields; GetField returning null would
        // make this line throw.
        var client = typeof(GeoCountryResolver).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((HttpClient)client.GetValue(resolver)!).Dispose();
        // The client's 300 ms timeout is longer than the 50 ms cancellation, so the first call
        // ends by the caller's token and the second by the timeout.
        client.SetValue(resolver, new HttpClient(new SilentHandler()) { Timeout = TimeSpan.FromMilliseconds(300) });
        typeof(GeoCountryResolver).GetField("_cachedCountryCode", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(resolver, "FI");

        using var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => resolver.GetCountryCodeAsync(cancelled.Token));
        Assert.Equal("FI", await resolver.GetCountryCodeAsync());
    }

    /// <summary>
    /// Never produces a response: it waits until the request is cancelled, and the cancellation
    /// surfaces as an exception from Task.Delay.
    /// </summary>
    private sealed class SilentHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }
    }
}
