/*
 * Runs LiveEventsClient against the account server and captures its callbacks in fields. Envelopes
 * go to a queue, a refusal completes _refused, and a reconnect completes _reconnected. Each test
 * signs up, connects with a fixed access token, and waits for an event type by polling the queue
 * every 20 ms for up to ten seconds. The cases cover a pushed support reply, a removed device
 * refused with 401, and a dropped connection being reopened.
 */
using System.Collections.Concurrent;
using System.Net;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

[Collection("account server")]
public sealed class LiveEventsClientTests(AccountServerFixture fx)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly ConcurrentQueue<LiveEventEnvelope> _events = new();
    /// <summary>
    /// Continuations run asynchronously, so an awaiting test does not resume on the client's
    /// callback thread. TrySetResult lets repeated callbacks complete the source only once without
    /// throwing.
    /// </summary>
    private readonly TaskCompletionSource<AuthApiException> _refused = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _reconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private LiveEventsClient Connect(string accessToken)
    {
        // Arguments in order: a token provider that always returns accessToken, the refusal
        // handler, the event handler, a no-op fifth callback, and the reconnect handler.
        var client = new LiveEventsClient(
            fx.Api,
            _ => Task.FromResult<string?>(accessToken),
            ex => { _refused.TrySetResult(ex); return Task.CompletedTask; },
            envelope => { _events.Enqueue(envelope); return Task.CompletedTask; },
            _ => { },
            () => { _reconnected.TrySetResult(); return Task.CompletedTask; });
        client.Start();
        return client;
    }

    /// <summary>
    /// Returns the newest envelope of the type once at least count of them have arrived. If the
    /// ten-second token fires first, Task.Delay throws, so the test fails instead of hanging.
    /// </summary>
    private async Task<LiveEventEnvelope> NextAsync(string type, int count = 1)
    {
        using var timeout = new CancellationTokenSource(Wait);
        while (_events.Count(e => e.Type == type) < count)
            await Task.Delay(20, timeout.Token);
        return _events.Last(e => e.Type == type);
    }

    [Fact]
    public async Task SupportReply_ArrivesOverTheLiveChannel()
    {
        var (email, session) = await fx.SignUpAsync();
        var client = Connect(session.Tokens.AccessToken);
        // Waiting for system.connected first ensures the channel is open before the server posts
        // the reply.
        await NextAsync("system.connected");

        fx.Server.ReplyToSupport(email, "Try another server, please.");

        var reply = await NextAsync("support.message.created");
        Assert.Equal("Try another server, please.", reply.Payload!.Value.GetProperty("message").GetProperty("body").GetString());
        await client.StopAsync();
    }

    [Fact]
    public async Task RemovedDevice_IsRefused_WithTheServersReason()
    {
        var (_, session) = await fx.SignUpAsync();
        var member = await fx.PairAsync(session.Tokens.AccessToken, "Phone");
        await fx.Api.RemoveDeviceAsync(session.Tokens.AccessToken, member.User!.CurrentDeviceId!);

        var client = Connect(member.Tokens!.AccessToken);

        var refusal = await _refused.Task.WaitAsync(Wait);
        Assert.Equal(HttpStatusCode.Unauthorized, refusal.StatusCode);
        Assert.Contains("no longer linked", refusal.Message);
        await client.StopAsync().WaitAsync(Wait);
    }

    [Fact]
    public async Task DroppedConnection_IsReopened_ThenOnReconnectedRuns()
    {
        var (_, session) = await fx.SignUpAsync();
        var client = Connect(session.Tokens.AccessToken);
        await NextAsync("system.connected");

        fx.Server.DropLiveConnections();

        await _reconnected.Task.WaitAsync(Wait);
        // A second system.connected shows the reopened connection is live, not just that the
        // reconnect callback ran.
        await NextAsync("system.connected", count: 2);
        await client.StopAsync();
    }
}
