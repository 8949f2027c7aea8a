/*
 * Wraps the account server's HTTP API as one typed method per endpoint, and every method goes
 * through the single generic SendAsync. Each method passes a relative path, an optional access
 * token and an optional body; the body is usually an anonymous object serialized as camelCase
 * JSON. SendAsync adds a Bearer header when a token is given and an Accept-Language header when
 * SetPreferredLocale has set a value. On a non-success status it throws an AuthApiException built
 * by CreateErrorAsync from the response body and the Retry-After header. Transport failures,
 * timeouts and unreadable bodies become AuthApiException with IsConnectivityFailure set and no
 * status code. The instance owns its HttpClient and releases it in Dispose.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// StatusCode is set for HTTP error responses and left null for connectivity failures raised by
/// SendAsync.
/// </summary>
public sealed class AuthApiException : Exception
{
    public AuthApiException(
        string message,
        HttpStatusCode? statusCode = null,
        bool isConnectivityFailure = false,
        Exception? innerException = null,
        int? retryAfterSeconds = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        IsConnectivityFailure = isConnectivityFailure;
        RetryAfterSeconds = retryAfterSeconds;
    }

    public HttpStatusCode? StatusCode { get; }
    public bool IsConnectivityFailure { get; }
    /// <summary>Server-suggested wait in seconds, when present.</summary>
    public int? RetryAfterSeconds { get; }
}

public sealed class AuthApiService : IDisposable
{
    /// <summary>
    /// Used when the environment variable is unset or empty.
    /// </summary>
    private const string DefaultBaseAddress = "https://api.account.example/";
    /// <summary>
    /// The web defaults write property names in camelCase, so an anonymous member such as
    /// hardwareId goes out as "hardwareId". When reading responses, property names are matched
    /// without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null until SetPreferredLocale is called. It is read on every request, so a change affects
    /// all later calls.
    /// </summary>
    private string? _preferredLocale;
    private bool _disposed;

    public AuthApiService()
        : this(ConfiguredBaseAddress)
    {
    }

    /// <summary>The account server: <c>CLEMENTINE_API_URL</c> when set, else the program's own address.</summary>
    internal static Uri ConfiguredBaseAddress
        => new(Environment.GetEnvironmentVariable("CLEMENTINE_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : DefaultBaseAddress);

    internal AuthApiService(Uri baseAddress)
    {
        // With UseProxy set to false, requests go direct even when a system proxy is configured.
        // Gzip and deflate responses are decompressed automatically.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseProxy = false
        };

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
        // The version in the User-Agent has build metadata after '+' removed.
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(
            "clementine-windows",
            ApplicationVersionService.UserAgentVersion));
    }

    /// <summary>The account server's address; the live channel is opened under it.</summary>
    internal Uri BaseAddress => _httpClient.BaseAddress!;

    /// <summary>
    /// The value is not validated here. A blank value just means no Accept-Language header is sent.
    /// </summary>
    public void SetPreferredLocale(string locale) => _preferredLocale = locale;

    public Task<PendingVerificationResponse> RegisterAsync(string email, string password, string locale, CancellationToken cancellationToken = default)
        => SendAsync<PendingVerificationResponse>(HttpMethod.Post, "auth/register", null, new { email, password, locale }, cancellationToken);

    public Task<AuthSessionResponse> VerifyEmailAsync(string email, string code, string hardwareId, string deviceName, CancellationToken cancellationToken = default)
        => SendAsync<AuthSessionResponse>(HttpMethod.Post, "auth/verify-email", null, new { email, code, hardwareId, deviceName }, cancellationToken);

    public Task ResendVerificationCodeAsync(string email, string locale, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "auth/verify-email/resend", null, new { email, locale }, cancellationToken);

    public Task<PendingPasswordResetResponse> StartPasswordResetAsync(string email, string locale, CancellationToken cancellationToken = default)
        => SendAsync<PendingPasswordResetResponse>(HttpMethod.Post, "auth/password-reset/start", null, new { email, locale }, cancellationToken);

    public Task CompletePasswordResetAsync(string challengeId, string code, string newPassword, string? totpCode, string? recoveryCode, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "auth/password-reset/complete", null, new { challengeId, code, newPassword, totpCode, recoveryCode }, cancellationToken);

    public Task<PendingAdminLoginResponse> StartAdminLoginAsync(string email, string password, string hardwareId, string deviceName, CancellationToken cancellationToken = default)
        => SendAsync<PendingAdminLoginResponse>(HttpMethod.Post, "auth/admin-login/start", null, new { email, password, hardwareId, deviceName }, cancellationToken);

    public Task<AdminLoginCompleteResponse> CompleteAdminLoginAsync(string challengeId, string? code, string? totpCode, string? recoveryCode, CancellationToken cancellationToken = default)
        => SendAsync<AdminLoginCompleteResponse>(HttpMethod.Post, "auth/admin-login/complete", null, new { challengeId, code, totpCode, recoveryCode }, cancellationToken);

    public Task<AdminLoginCompleteResponse> ResolveAdminLoginLimitAsync(string challengeId, string adminDeviceId, string action, CancellationToken cancellationToken = default)
        => SendAsync<AdminLoginCompleteResponse>(HttpMethod.Post, "auth/admin-login/resolve-limit", null, new { challengeId, adminDeviceId, action }, cancellationToken);

    public Task<AuthSessionResponse> RefreshAsync(string refreshToken, string hardwareId, string deviceName, CancellationToken cancellationToken = default)
        => SendAsync<AuthSessionResponse>(HttpMethod.Post, "auth/refresh", null, new { refreshToken, hardwareId, deviceName }, cancellationToken);

    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "auth/logout", null, new { refreshToken }, cancellationToken);

    public Task<AuthUserEnvelopeResponse> GetCurrentUserAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<AuthUserEnvelopeResponse>(HttpMethod.Get, "auth/me", accessToken, null, cancellationToken);

    public Task<PendingEmailChangeResponse> StartEmailChangeAsync(string accessToken, string newEmail, string currentPassword, string? totpCode, string? recoveryCode, CancellationToken cancellationToken = default)
        => SendAsync<PendingEmailChangeResponse>(HttpMethod.Post, "account/email-change/start", accessToken, new { newEmail, currentPassword, totpCode, recoveryCode }, cancellationToken);

    public Task<AuthUserEnvelopeResponse> CompleteEmailChangeAsync(string accessToken, string challengeId, string code, CancellationToken cancellationToken = default)
        => SendAsync<AuthUserEnvelopeResponse>(HttpMethod.Post, "account/email-change/complete", accessToken, new { challengeId, code }, cancellationToken);

    public Task<TwoFactorSetupResponse> StartTwoFactorSetupAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<TwoFactorSetupResponse>(HttpMethod.Post, "account/2fa/setup", accessToken, null, cancellationToken);

    public Task<TwoFactorConfirmResponse> ConfirmTwoFactorSetupAsync(string accessToken, string code, CancellationToken cancellationToken = default)
        => SendAsync<TwoFactorConfirmResponse>(HttpMethod.Post, "account/2fa/confirm", accessToken, new { code }, cancellationToken);

    public Task<AuthUserEnvelopeResponse> DisableTwoFactorAsync(string accessToken, string currentPassword, string? totpCode, string? recoveryCode, CancellationToken cancellationToken = default)
        => SendAsync<AuthUserEnvelopeResponse>(HttpMethod.Post, "account/2fa/disable", accessToken, new { currentPassword, totpCode, recoveryCode }, cancellationToken);

    public Task DeleteAccountAsync(string accessToken, string currentPassword, string? totpCode, string? recoveryCode, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "account/delete", accessToken, new { currentPassword, totpCode, recoveryCode }, cancellationToken);

    public Task<AuthUserEnvelopeResponse> ChangeRegionAsync(string accessToken, string region, CancellationToken cancellationToken = default)
        => SendAsync<AuthUserEnvelopeResponse>(HttpMethod.Put, "account/region", accessToken, new { region }, cancellationToken);

    public Task<DevicePairingStartResponse> StartDevicePairingAsync(string hardwareId, string deviceName, CancellationToken cancellationToken = default)
        => SendAsync<DevicePairingStartResponse>(HttpMethod.Post, "devices/pairing/start", null, new { hardwareId, deviceName }, cancellationToken);

    public Task<DevicePairingPollResponse> PollDevicePairingAsync(string deviceCode, CancellationToken cancellationToken = default)
        => SendAsync<DevicePairingPollResponse>(HttpMethod.Post, "devices/pairing/poll", null, new { deviceCode }, cancellationToken);

    public Task<DevicePairingLookupResponse> LookupDevicePairingAsync(string accessToken, string userCode, CancellationToken cancellationToken = default)
        => SendAsync<DevicePairingLookupResponse>(HttpMethod.Post, "devices/pairing/lookup", accessToken, new { userCode }, cancellationToken);

    public Task ApproveDevicePairingAsync(string accessToken, string userCode, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "devices/pairing/approve", accessToken, new { userCode }, cancellationToken);

    public Task<DeleteConnectedDeviceResponse> RemoveDeviceAsync(string accessToken, string deviceId, CancellationToken cancellationToken = default)
        => SendAsync<DeleteConnectedDeviceResponse>(HttpMethod.Delete, $"devices/{Uri.EscapeDataString(deviceId)}", accessToken, null, cancellationToken);

    public Task<DeviceAdminActionResponse> PromoteManagedDeviceAsync(
        string accessToken,
        string deviceId,
        string? replacedAdminDeviceId = null,
        string? adminLimitAction = null,
        bool forceAdminLimit = false,
        CancellationToken cancellationToken = default)
        => SendAsync<DeviceAdminActionResponse>(
            HttpMethod.Post,
            $"devices/{Uri.EscapeDataString(deviceId)}/promote",
            accessToken,
            new { replacedAdminDeviceId, action = adminLimitAction, force = forceAdminLimit },
            cancellationToken);

    public Task<DeviceAdminActionResponse> DemoteManagedDeviceAsync(string accessToken, string deviceId, CancellationToken cancellationToken = default)
        => SendAsync<DeviceAdminActionResponse>(HttpMethod.Post, $"devices/{Uri.EscapeDataString(deviceId)}/demote", accessToken, null, cancellationToken);

    public Task<SubscriptionSummaryResponse> GetSubscriptionSummaryAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<SubscriptionSummaryResponse>(HttpMethod.Get, "subscription", accessToken, null, cancellationToken);

    public Task<SubscriptionQuoteResponse> GetSubscriptionQuoteAsync(string accessToken, int deviceLimit, string provider, string currency, CancellationToken cancellationToken = default)
        => SendAsync<SubscriptionQuoteResponse>(
            HttpMethod.Get,
            $"subscription/quote?deviceLimit={deviceLimit}&provider={Uri.EscapeDataString(provider)}&currency={Uri.EscapeDataString(currency)}",
            accessToken,
            null,
            cancellationToken);

    public Task<SubscriptionCheckoutResponse> CreateSubscriptionCheckoutAsync(string accessToken, int deviceLimit, string provider, string currency, CancellationToken cancellationToken = default)
        => SendAsync<SubscriptionCheckoutResponse>(HttpMethod.Post, "subscription/checkout", accessToken, new { deviceLimit, provider, currency }, cancellationToken);

    public Task<SubscriptionOrderStatusResponse> GetSubscriptionOrderStatusAsync(string accessToken, string orderId, CancellationToken cancellationToken = default)
        => SendAsync<SubscriptionOrderStatusResponse>(HttpMethod.Get, $"subscription/orders/{Uri.EscapeDataString(orderId)}", accessToken, null, cancellationToken);

    public Task<SupportMessagesResponse> GetSupportMessagesAsync(string accessToken, bool markAsRead, CancellationToken cancellationToken = default)
        => SendAsync<SupportMessagesResponse>(HttpMethod.Get, $"support/messages?markAsRead={(markAsRead ? "true" : "false")}", accessToken, null, cancellationToken);

    public Task PostSupportMessageAsync(
        string accessToken,
        string body,
        string? attachmentFileName = null,
        string? attachmentMimeType = null,
        byte[]? attachmentBytes = null,
        CancellationToken cancellationToken = default)
    {
        // With no bytes, the body carries "attachment": null and the file name and MIME type
        // arguments are ignored. With bytes, a missing name falls back to "attachment" and a
        // missing type to "application/octet-stream".
        var attachment = attachmentBytes is null
            ? null
            : new SupportAttachmentUpload
            {
                FileName = attachmentFileName ?? "attachment",
                MimeType = attachmentMimeType ?? "application/octet-stream",
                Bytes = attachmentBytes
            };
        return SendAsync(HttpMethod.Post, "support/messages", accessToken, new { body, attachment }, cancellationToken);
    }

    public Task<SupportNotificationPreferencesResponse> UpdateSupportPreferencesAsync(string accessToken, SupportNotificationMode mode, CancellationToken cancellationToken = default)
    {
        // Any mode other than the three named ones, including undefined enum values, is sent as
        // "both".
        var wireMode = mode switch
        {
            SupportNotificationMode.None => "none",
            SupportNotificationMode.InApp => "in_app",
            SupportNotificationMode.Email => "email",
            _ => "both"
        };
        return SendAsync<SupportNotificationPreferencesResponse>(HttpMethod.Put, "support/preferences", accessToken, new { mode = wireMode }, cancellationToken);
    }

    public Task<NotificationListResponse> GetNotificationsAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<NotificationListResponse>(HttpMethod.Get, "notifications", accessToken, null, cancellationToken);

    public Task<NotificationPreferences> GetNotificationPreferencesAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<NotificationPreferences>(HttpMethod.Get, "notifications/preferences", accessToken, null, cancellationToken);

    public Task<NotificationPreferences> UpdateNotificationPreferencesAsync(string accessToken, NotificationPreferences preferences, CancellationToken cancellationToken = default)
        => SendAsync<NotificationPreferences>(HttpMethod.Put, "notifications/preferences", accessToken, preferences, cancellationToken);

    public Task SendConnectionTelemetryAsync(string accessToken, IReadOnlyList<ConnectionAttemptReport> attempts, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "telemetry/connections", accessToken, new { attempts }, cancellationToken);

    private Task SendAsync(HttpMethod method, string path, string? accessToken, object? body, CancellationToken cancellationToken)
        => SendAsync<JsonElement?>(method, path, accessToken, body, cancellationToken, readBody: false);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        string? accessToken,
        object? body,
        CancellationToken cancellationToken,
        bool readBody = true)
    {
        try
        {
            // The path is relative and is resolved against BaseAddress by HttpClient.
            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (!string.IsNullOrWhiteSpace(_preferredLocale))
                request.Headers.AcceptLanguage.ParseAdd(_preferredLocale);

            // The response is disposed when the method exits, after the body has been read or the
            // error built.
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw await CreateErrorAsync(response, cancellationToken).ConfigureAwait(false);
            if (!readBody)
                return default!;

            // A body of JSON null ends up as null and throws here. An empty or malformed body
            // makes ReadFromJsonAsync throw JsonException. Both are then reported as connectivity
            // failures.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException("The account server answered with an empty body.");
        }
        catch (AuthApiException)
        {
            // HTTP errors built by CreateErrorAsync pass through unchanged, keeping their status
            // code and Retry-After value.
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates as cancellation. A timeout
            // cancellation with the token still live falls through to the next clause.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // StatusCode stays null. Callers can tell this case from a server-side rejection
            // through IsConnectivityFailure.
            throw new AuthApiException("Clementine could not reach the account server.", isConnectivityFailure: true, innerException: ex);
        }
    }

    private static async Task<AuthApiException> CreateErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Both stay null if reading or parsing fails, and then the fallback message below is used.
        string? rawBody = null;
        string? message = null;
        try
        {
            rawBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(rawBody);
            // A string "message" property is preferred over "error". A root that is not an object,
            // or a non-string value, is skipped.
            foreach (var name in new[] { "message", "error" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    message = value.GetString();
                    break;
                }
            }
        }
        catch
        {
            // Error responses from proxies may not be JSON; the raw text is kept below.
        }

        var retryAfter = response.Headers.RetryAfter;
        // The relative form is rounded up, so 1.2 seconds becomes 2. The date form counts the
        // seconds from now until that date and gives 0 once the date has passed. Without the
        // header, the value is null.
        int? retryAfterSeconds = retryAfter?.Delta is { } delta
            ? (int)Math.Ceiling(delta.TotalSeconds)
            : retryAfter?.Date is { } date ? Math.Max(0, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds)) : null;

        // The message comes from the JSON message first, then the raw body text, then a generic
        // line; a 502 with an empty body gives "Account request failed with status 502."
        return new AuthApiException(
            !string.IsNullOrWhiteSpace(message) ? message
                : !string.IsNullOrWhiteSpace(rawBody) ? rawBody
                : $"Account request failed with status {(int)response.StatusCode}.",
            response.StatusCode,
            retryAfterSeconds: retryAfterSeconds);
    }

    public void Dispose()
    {
        // A second call does nothing, so the client is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
