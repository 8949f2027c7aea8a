/*
 * Keeps the signed-in session in memory, saves it through AuthSessionStore, and renews it through
 * AuthApiService using this device's hardware id and name. RequireValidSessionAsync is the main
 * entry point. If the access token has more than five minutes left, it returns the session at
 * once. Otherwise it takes a one-permit lock, checks again and refreshes. If the refresh returns
 * 401, it clears the session and rethrows. AuthTokenReader reads the token's expiry from its JWT
 * payload without checking the signature.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class AuthSessionManager : IDisposable
{
    private readonly AuthApiService _authApiService;
    private readonly AuthSessionStore _authSessionStore;
    private readonly DeviceIdentityService _deviceIdentityService;
    /// <summary>
    /// Has one permit, so within this instance only one refresh runs at a time and later callers
    /// queue behind it; Dispose releases it.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private bool _disposed;

    public AuthSessionManager(
        AuthApiService authApiService,
        AuthSessionStore authSessionStore,
        DeviceIdentityService deviceIdentityService)
    {
        _authApiService = authApiService;
        _authSessionStore = authSessionStore;
        _deviceIdentityService = deviceIdentityService;
    }

    /// <summary>
    /// Null means signed out. Assigning it through SetCurrentSession changes memory only; nothing
    /// is written until PersistCurrentSessionAsync runs.
    /// </summary>
    public AuthSessionSnapshot? CurrentSession { get; private set; }

    public void SetCurrentSession(AuthSessionSnapshot? session)
    {
        CurrentSession = session;
    }

    public async Task<AuthSessionSnapshot?> LoadStoredSessionAsync(CancellationToken cancellationToken = default)
    {
        // Replaces the in-memory session with whatever the store yields, including null when
        // nothing usable is saved.
        CurrentSession = await _authSessionStore.LoadAsync(cancellationToken);
        return CurrentSession;
    }

    public async Task<AuthSessionSnapshot> ApplyAuthenticatedSessionAsync(
        AuthSessionResponse session,
        CancellationToken cancellationToken = default)
    {
        var snapshot = new AuthSessionSnapshot(
            session.User,
            session.Tokens.AccessToken,
            session.Tokens.RefreshToken,
            DateTimeOffset.UtcNow);

        // Must be assigned before persisting, because PersistCurrentSessionAsync reads
        // CurrentSession rather than taking the snapshot as an argument.
        CurrentSession = snapshot;
        await PersistCurrentSessionAsync(cancellationToken);

        return snapshot;
    }

    public async Task PersistCurrentSessionAsync(CancellationToken cancellationToken = default)
    {
        // Persisting a null session deletes the stored file, so saving after a sign-out leaves no
        // tokens on disk.
        if (CurrentSession is null)
        {
            await _authSessionStore.ClearAsync(cancellationToken);
            return;
        }

        await _authSessionStore.SaveAsync(
            CurrentSession.User,
            CurrentSession.AccessToken,
            CurrentSession.RefreshToken,
            cancellationToken);
    }

    public async Task ClearSessionAsync(CancellationToken cancellationToken = default)
    {
        CurrentSession = null;
        await _authSessionStore.ClearAsync(cancellationToken);
    }

    public async Task<AuthSessionSnapshot?> RefreshCurrentSessionAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession is null)
        {
            return null;
        }

        // Sends the stored refresh token plus device identity. If RefreshAsync throws, the
        // exception propagates and CurrentSession stays as it was.
        var refreshed = await _authApiService.RefreshAsync(
            CurrentSession.RefreshToken,
            _deviceIdentityService.GetHardwareId(),
            _deviceIdentityService.GetDeviceName(),
            cancellationToken);

        return await ApplyAuthenticatedSessionAsync(refreshed, cancellationToken);
    }

    public async Task<AuthSessionSnapshot?> RequireValidSessionAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession is null)
        {
            return null;
        }

        // Ensure the current session has at least 5 minutes left on its access
        // token; otherwise refresh proactively.
        if (HasUsableAccessToken(CurrentSession))
        {
            return CurrentSession;
        }

        // Serialize concurrent refresh attempts so a second caller waits and
        // then reuses the refreshed session.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Re-check after acquiring the lock — the previous holder may have
            // just completed a refresh on our behalf.
            if (CurrentSession is null)
            {
                return null;
            }

            if (HasUsableAccessToken(CurrentSession))
            {
                return CurrentSession;
            }

            return await RefreshCurrentSessionAsync(cancellationToken);
        }
        catch (AuthApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // On a 401 from the refresh, both the in-memory and stored sessions are cleared before
            // rethrowing, so later calls see a signed-out state. Other failures leave the session
            // untouched.
            await ClearSessionAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Released in finally so the early returns, the refresh result and every exception
            // path all free the permit.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Example with a five-minute skew: exp 12:10 and now 12:00 gives 12:10 &gt; 12:05, so the
    /// token is usable; at 12:06 it compares against 12:11 and is not usable. An empty token, such
    /// as one loaded from a save without an access token, always forces a refresh.
    /// </summary>
    public static bool HasUsableAccessToken(AuthSessionSnapshot session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return false;
        }

        // Parse the JWT exp claim directly.
        var exp = AuthTokenReader.ReadJwtExpiryUtc(session.AccessToken);
        if (exp is { } expiry)
        {
            return expiry > DateTimeOffset.UtcNow.Add(AuthTokenReader.AccessTokenRefreshSkew);
        }

        // Without a readable exp claim the token is treated as unusable.
        return false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so a second Dispose call returns early instead of disposing the semaphore
        // twice.
        _disposed = true;
        _refreshLock.Dispose();
        GC.SuppressFinalize(this);
    }
}

internal static class AuthTokenReader
{
    /// <summary>
    /// Refresh access tokens once they're within this window of expiring.
    /// </summary>
    internal static readonly TimeSpan AccessTokenRefreshSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Decode the <c>exp</c> claim out of a JWT without verifying its signature.
    /// </summary>
    internal static DateTimeOffset? ReadJwtExpiryUtc(string? token)
    {
        // A JWT is header.payload.signature, and only the payload segment at index 1 is decoded.
        // Input with no dot gives one part, so it returns null.
        var parts = token!.Split('.');
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
        {
            return null;
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Converts base64url to standard base64 and restores stripped padding. For example,
            // length 10 gives (4 - 2) % 4 = 2, so it pads to 12; length 12 gives 0, so nothing is
            // added.
            var padded = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(padded);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            // exp must be a positive integral JSON number. A string, a fractional value or zero
            // yields null.
            if (!doc.RootElement.TryGetProperty("exp", out var expEl)
                || expEl.ValueKind != JsonValueKind.Number
                || !expEl.TryGetInt64(out var expSeconds)
                || expSeconds <= 0)
            {
                return null;
            }

            return DateTimeOffset.FromUnixTimeSeconds(expSeconds);
        }
        catch
        {
            // Any decoding or JSON failure becomes null, which HasUsableAccessToken treats as an
            // expired token.
            return null;
        }
    }
}
