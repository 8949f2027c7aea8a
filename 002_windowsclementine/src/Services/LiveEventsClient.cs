/*
 * Keeps one WebSocket to the "live" path of the account API open in a background loop, and
 * reconnects with growing delays. Each pass fetches a token, connects with a bearer header and
 * runs `_onReconnected` on every connection after the first. It then reads JSON envelopes and
 * hands them to `_onEvent` one at a time. A 401 handshake is checked against
 * `GetCurrentUserAsync`. If the API also refuses the token, `_onAuthorizationFailure` runs and the
 * loop ends for good. `Start`, `StopAsync` and `Dispose` share `_gate` around the cancellation
 * source and the loop task.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// The account server's live channel: one authenticated WebSocket under the account API's address that pushes
/// <c>{type, payload}</c> events. It reconnects with back-off and reports a refused session.
/// </summary>
public sealed class LiveEventsClient : IDisposable
{
    /// <summary>
    /// The delays run 1, 2, 5, 15 and 30 seconds. The index is capped, so the sixth failure and
    /// every one after it waits 30 seconds.
    /// </summary>
    private static readonly TimeSpan[] ReconnectDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)];
    /// <summary>
    /// Web defaults match property names without regard to case, so "type" and "payload" bind to
    /// the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AuthApiService _authApiService;
    private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;
    private readonly Func<AuthApiException, Task> _onAuthorizationFailure;
    private readonly Func<LiveEventEnvelope, Task> _onEvent;
    private readonly Action<string> _log;
    private readonly Func<Task> _onReconnected;
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    public LiveEventsClient(
        AuthApiService authApiService,
        Func<CancellationToken, Task<string?>> accessTokenProvider,
        Func<AuthApiException, Task> onAuthorizationFailure,
        Func<LiveEventEnvelope, Task> onEvent,
        Action<string> log,
        Func<Task> onReconnected)
    {
        _authApiService = authApiService;
        _accessTokenProvider = accessTokenProvider;
        _onAuthorizationFailure = onAuthorizationFailure;
        _onEvent = onEvent;
        _log = log;
        _onReconnected = onReconnected;
    }

    /// <summary>Opens the channel in the background; does nothing while it is already running.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A loop that has already finished, such as one that ended after an authorization
            // failure, is replaced with a fresh token source.
            if (_loop is { IsCompleted: false })
            {
                return;
            }

            _cancellation = new CancellationTokenSource();
            var cancellationToken = _cancellation.Token;
            _loop = Task.Run(() => RunAsync(cancellationToken));
        }
    }

    /// <summary>
    /// Cancellation makes RunAsync return rather than throw, so awaiting the loop ends normally.
    /// </summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            _cancellation?.Cancel();
            loop = _loop;
            _loop = null;
        }

        if (loop is not null)
        {
            await loop.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Unlike StopAsync, this does not wait, so the loop may still be finishing afterwards.
            _cancellation?.Cancel();
            _loop = null;
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // failedAttempts goes back to 0 after each successful connect. A dropped connection
        // therefore waits 1 second first, then 2, and so on.
        var failedAttempts = 0;
        var connectedBefore = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
                // A blank token skips connecting but still waits and counts as a failed attempt.
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    using var socket = new ClientWebSocket();
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
                    // This exposes the handshake's HTTP status, which the catch filter below
                    // reads.
                    socket.Options.CollectHttpResponseDetails = true;
                    try
                    {
                        await socket.ConnectAsync(BuildEndpoint(), cancellationToken).ConfigureAwait(false);
                    }
                    catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        // True only when the account API confirms the 401. Otherwise the error is
                        // rethrown, logged and retried. An exception from the check itself is also
                        // logged and retried.
                        if (await ReportAuthorizationFailureAsync(accessToken, cancellationToken).ConfigureAwait(false))
                        {
                            return;
                        }

                        throw;
                    }

                    failedAttempts = 0;
                    _log("Live events connected.");
                    // Runs on every connection but the first.
                    if (connectedBefore)
                    {
                        await _onReconnected().ConfigureAwait(false);
                    }

                    connectedBefore = true;
                    await ReceiveAsync(socket, cancellationToken).ConfigureAwait(false);
                    _log("Live events: the server closed the connection.");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _log("Live events connection warning: " + exception.Message);
            }

            try
            {
                // The post-increment uses the current count as the index, then advances it for the
                // next failure.
                await Task.Delay(ReconnectDelays[Math.Min(failedAttempts++, ReconnectDelays.Length - 1)], cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>The handshake was refused: ask the account API why, so the user sees the server's own reason.</summary>
    private async Task<bool> ReportAuthorizationFailureAsync(string accessToken, CancellationToken cancellationToken)
    {
        try
        {
            // A successful call means the token is still accepted, so the refusal is treated as
            // passing and the loop retries.
            await _authApiService.GetCurrentUserAsync(accessToken, cancellationToken).ConfigureAwait(false);
            return false;
        }
        catch (AuthApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _onAuthorizationFailure(exception).ConfigureAwait(false);
            return true;
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // A message larger than the 16 KiB buffer arrives in pieces. They are collected in the
        // stream until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A Close frame ends the read. The caller logs it and reconnects after a delay.
                return;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            var text = message.ToArray();
            // Clearing the stream lets it be reused for the next message.
            message.SetLength(0);
            try
            {
                // The handler is awaited inline, so events are handled one at a time in the order
                // they arrive. A bad message or a failing handler is logged and skipped, and only
                // cancellation ends the loop.
                var envelope = JsonSerializer.Deserialize<LiveEventEnvelope>(text, JsonOptions);
                if (envelope is not null && !string.IsNullOrWhiteSpace(envelope.Type))
                {
                    await _onEvent(envelope).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _log("Live event skipped: " + exception.Message);
            }
        }
    }

    private Uri BuildEndpoint()
    {
        // "live" is resolved relative to BaseAddress. With a base path of "/v1/" the result is
        // "/v1/live". Without the trailing slash, the last path segment is replaced instead.
        var endpoint = new UriBuilder(new Uri(_authApiService.BaseAddress, "live"));
        // http becomes ws, and any other scheme becomes wss.
        endpoint.Scheme = endpoint.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
        return endpoint.Uri;
    }
}
