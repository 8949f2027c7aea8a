/*
 * Checks AuthSessionManager.RequireValidSessionAsync against the account server. While the access
 * token is usable, it returns the very session that was set. Once the access token is empty and
 * the refresh token has been revoked by logout, it throws the server's 401 and clears
 * CurrentSession. TestPaths.Use runs before the session store and device identity services are
 * created.
 */
using System.Net;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

[Collection("account server")]
public sealed class AuthSessionManagerTests(AccountServerFixture fx)
{
    [Fact]
    public async Task RequireValidSession_KeepsAFreshSession_AndDropsItWhenTheRefreshTokenIsRevoked()
    {
        TestPaths.Use();
        var (_, session) = await fx.SignUpAsync();
        using var manager = new AuthSessionManager(fx.Api, new AuthSessionStore(), new DeviceIdentityService());
        var fresh = new AuthSessionSnapshot(session.User, session.Tokens.AccessToken, session.Tokens.RefreshToken, DateTimeOffset.UtcNow);
        manager.SetCurrentSession(fresh);
        Assert.Same(fresh, await manager.RequireValidSessionAsync());

        await fx.Api.LogoutAsync(session.Tokens.RefreshToken);
        manager.SetCurrentSession(fresh with { AccessToken = string.Empty });
        var ex = await Assert.ThrowsAsync<AuthApiException>(() => manager.RequireValidSessionAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Null(manager.CurrentSession);
    }
}
