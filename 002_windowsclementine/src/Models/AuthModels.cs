/*
 * Holds the JSON reply shapes of the account server's authentication flows as System.Text.Json
 * targets: admin login and its pending challenge, e-mail verification, password reset, e-mail
 * change, device pairing, the admin device list and its actions, and two-factor setup. Each class
 * property is bound to a camelCase key through JsonPropertyName. Non-nullable members carry
 * initializers, so an omitted key leaves an empty string, an empty list or a fresh profile instead
 * of null. AuthSessionSnapshot, the only record, bundles a profile with both tokens and a save
 * time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

public sealed class AuthUserEnvelopeResponse
{
    [JsonPropertyName("user")]
    public AuthUserProfile User { get; init; } = new();
}

/// <summary>
/// User, Tokens and ChallengeId are all nullable here, so one reply shape covers both a finished
/// login and one that still needs a challenge; read Status and check which of them is set before
/// using the tokens.
/// </summary>
public sealed class AdminLoginCompleteResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("user")]
    public AuthUserProfile? User { get; init; }

    [JsonPropertyName("tokens")]
    public AuthTokens? Tokens { get; init; }

    [JsonPropertyName("challengeId")]
    public string? ChallengeId { get; init; }

    [JsonPropertyName("adminDevices")]
    public IReadOnlyList<AuthConnectedDevice> AdminDevices { get; init; } = Array.Empty<AuthConnectedDevice>();

    /// <summary>
    /// Nullable, so an omitted key stays null, whereas AuthDeviceListResponse falls back to 2 for
    /// the same key.
    /// </summary>
    [JsonPropertyName("maxAdminDevices")]
    public int? MaxAdminDevices { get; init; }
}

/// <summary>
/// Email and ChallengeId default to empty strings, so an empty value, not null, marks a key the
/// server left out.
/// </summary>
public sealed class PendingAdminLoginResponse
{
    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("challengeId")]
    public string ChallengeId { get; init; } = string.Empty;

    [JsonPropertyName("requiresTwoFactor")]
    public bool RequiresTwoFactor { get; init; }

    /// <summary>"totp" when only the authenticator code is asked; otherwise an e-mail code was sent.</summary>
    [JsonPropertyName("verificationMethod")]
    public string VerificationMethod { get; init; } = string.Empty;
}

public sealed class PendingVerificationResponse
{
    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;
}

public sealed class PendingPasswordResetResponse
{
    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("challengeId")]
    public string ChallengeId { get; init; } = string.Empty;

    [JsonPropertyName("requiresTwoFactor")]
    public bool RequiresTwoFactor { get; init; }
}

public sealed class PendingEmailChangeResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("challengeId")]
    public string ChallengeId { get; init; } = string.Empty;

    [JsonPropertyName("nextEmail")]
    public string NextEmail { get; init; } = string.Empty;

    [JsonPropertyName("expiresInMinutes")]
    public int ExpiresInMinutes { get; init; }
}

public sealed class DevicePairingStartResponse
{
    [JsonPropertyName("deviceCode")]
    public string DeviceCode { get; init; } = string.Empty;

    [JsonPropertyName("userCode")]
    public string UserCode { get; init; } = string.Empty;

    [JsonPropertyName("qrPayload")]
    public string QrPayload { get; init; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Falls back to 3 only when the key is absent; an explicit 0 from the server is kept as 0.
    /// </summary>
    [JsonPropertyName("pollIntervalSeconds")]
    public int PollIntervalSeconds { get; init; } = 3;
}

public sealed class DevicePairingPollResponse
{
    /// <summary>pending, approved or expired.</summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Both nullable: check them for null before use, whatever Status says.
    /// </summary>
    [JsonPropertyName("user")]
    public AuthUserProfile? User { get; init; }

    [JsonPropertyName("tokens")]
    public AuthTokens? Tokens { get; init; }
}

public sealed class DevicePairingLookupResponse
{
    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("deviceOs")]
    public string? DeviceOs { get; init; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; init; }

    [JsonPropertyName("deviceModel")]
    public string? DeviceModel { get; init; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed class AuthDeviceListResponse
{
    [JsonPropertyName("devices")]
    public IReadOnlyList<AuthConnectedDevice> Devices { get; init; } = Array.Empty<AuthConnectedDevice>();

    /// <summary>
    /// Unlike the nullable count in AdminLoginCompleteResponse and DeviceAdminActionResponse, an
    /// omitted key here reads as 2.
    /// </summary>
    [JsonPropertyName("maxAdminDevices")]
    public int MaxAdminDevices { get; init; } = 2;
}

public sealed class DeviceAdminActionResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("adminDevices")]
    public IReadOnlyList<AuthConnectedDevice> AdminDevices { get; init; } = Array.Empty<AuthConnectedDevice>();

    [JsonPropertyName("maxAdminDevices")]
    public int? MaxAdminDevices { get; init; }

    /// <summary>
    /// Nullable and separate from DeviceId, so a reply can name a second device besides the one
    /// acted on.
    /// </summary>
    [JsonPropertyName("demoteTargetDeviceId")]
    public string? DemoteTargetDeviceId { get; init; }
}

public sealed class TwoFactorSetupResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; init; } = string.Empty;

    /// <summary>
    /// Carries an otpauth URI, the key-URI form authenticator apps read, next to the raw Secret.
    /// </summary>
    [JsonPropertyName("otpauthUri")]
    public string OtpAuthUri { get; init; } = string.Empty;
}

public sealed class TwoFactorConfirmResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// An omitted key leaves an empty array rather than null.
    /// </summary>
    [JsonPropertyName("recoveryCodes")]
    public IReadOnlyList<string> RecoveryCodes { get; init; } = Array.Empty<string>();

    [JsonPropertyName("user")]
    public AuthUserProfile User { get; init; } = new();
}

/// <summary>
/// Positional record with no JSON attributes: equality compares all four values, and any serialized
/// names come from the property names and the serializer's naming policy.
/// </summary>
public sealed record AuthSessionSnapshot(
    AuthUserProfile User,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset SavedAtUtc);
