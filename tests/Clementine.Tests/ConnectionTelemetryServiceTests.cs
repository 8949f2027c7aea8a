/*
 * Records one success and one failure with ConnectionTelemetryService, then flushes them to the
 * account server. A flush with an invalid token returns false and keeps them pending. A valid
 * flush returns true and uploads both. A second flush also returns true without resending, as the
 * server's count of 2 shows.
 */
using windows_clementine.Services;

namespace windows_clementine.Tests;

[Collection("account server")]
public sealed class ConnectionTelemetryServiceTests(AccountServerFixture fx)
{
    [Fact]
    public async Task PendingAttempts_StayUntilUploaded_ThenAreCleared()
    {
        TestPaths.Use();
        var (email, session) = await fx.SignUpAsync();
        var telemetry = new ConnectionTelemetryService();
        var success = ConnectionTelemetryService.CreateSuccess("ru", "nl-1", 850);
        await telemetry.RecordAsync(session.User.Id, success);
        await telemetry.RecordAsync(session.User.Id, ConnectionTelemetryService.CreateFailure("ru", "timeout", null));

        Assert.False(await telemetry.FlushAsync(fx.Api, session.User.Id, "expired-token"));
        Assert.True(await telemetry.FlushAsync(fx.Api, session.User.Id, session.Tokens.AccessToken));
        Assert.True(await telemetry.FlushAsync(fx.Api, session.User.Id, session.Tokens.AccessToken));

        var received = fx.Server.ReceivedTelemetry(email);
        Assert.Equal(2, received.Count);
        Assert.Equal(success.ClientEventId, received[0].GetProperty("clientEventId").GetString());
    }
}
