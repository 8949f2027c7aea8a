/*
 * Saves the auth session as indented JSON at AppPaths.AuthSessionPath through
 * ResilientJsonFileStore. Both tokens are encrypted with Windows DPAPI for the current user plus
 * fixed entropy, then stored as base64. Every operation first ensures the app directories exist.
 * Loading yields null unless a user and refresh token are present; the access token is optional.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class AuthSessionStore
{
    /// <summary>
    /// Protect and Unprotect must use the same bytes; with different entropy, existing saved tokens
    /// can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("clementinevpn.auth.session.v1");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Makes the method yield before the synchronous directory and file work, so that work runs
        // after control returns to the caller.
        await Task.Yield();
        AppPaths.EnsureDirectories();
        ResilientJsonFileStore.Clear(AppPaths.AuthSessionPath);
    }

    public async Task<AuthSessionSnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureDirectories();

        var storedSession = await ResilientJsonFileStore.LoadAsync<StoredAuthSession>(
            AppPaths.AuthSessionPath,
            JsonOptions,
            cancellationToken);

        // A missing file, an absent user or an empty refresh token all mean no restorable session.
        if (storedSession?.User is null || string.IsNullOrWhiteSpace(storedSession.ProtectedRefreshToken))
        {
            return null;
        }

        // Access token is best-effort — if it's missing (older saves) we leave it empty
        // and the caller can fall back to a refresh round-trip on next use.
        var accessToken = string.IsNullOrWhiteSpace(storedSession.ProtectedAccessToken)
            ? string.Empty
            : Unprotect(storedSession.ProtectedAccessToken);
        // DPAPI failures, such as a file written by another Windows user, or malformed base64
        // throw here and reach the caller.
        var refreshToken = Unprotect(storedSession.ProtectedRefreshToken);

        return new AuthSessionSnapshot(storedSession.User, accessToken, refreshToken, storedSession.SavedAtUtc);
    }

    public async Task SaveAsync(AuthUserProfile user, string? accessToken, string refreshToken, CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureDirectories();

        var storedSession = new StoredAuthSession
        {
            User = user,
            ProtectedAccessToken = string.IsNullOrWhiteSpace(accessToken) ? string.Empty : Protect(accessToken),
            ProtectedRefreshToken = Protect(refreshToken),
            SavedAtUtc = DateTimeOffset.UtcNow
        };

        await ResilientJsonFileStore.SaveAsync(AppPaths.AuthSessionPath, storedSession, JsonOptions, cancellationToken);
    }

    private static string Protect(string value)
    {
        // CurrentUser scope ties decryption to the same Windows account that encrypted the value.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string value)
    {
        var unprotectedBytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotectedBytes);
    }

    /// <summary>
    /// Defines the on-disk shape, where the default values make fields absent from the JSON come
    /// back as empty strings.
    /// </summary>
    private sealed class StoredAuthSession
    {
        public AuthUserProfile User { get; init; } = default!;

        // Legacy installs only have ProtectedRefreshToken. Make the access token optional.
        public string ProtectedAccessToken { get; init; } = string.Empty;

        public string ProtectedRefreshToken { get; init; } = string.Empty;

        public DateTimeOffset SavedAtUtc { get; init; }
    }
}
