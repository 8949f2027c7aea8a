/*
 * JSON data models for an authentication session response. AuthSessionResponse is the root and
 * holds an AuthUserProfile and an AuthTokens pair. The profile carries a list of
 * AuthConnectedDevice entries. Every property is mapped to a camelCase JSON name through
 * JsonPropertyName. When a key is absent from the payload, System.Text.Json leaves each property
 * at its initializer value, so strings and collections get these defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

public sealed record AuthUserProfile
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// Non-nullable, so a missing createdAt yields the default DateTimeOffset value rather than
    /// null.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("emailVerifiedAt")]
    public DateTimeOffset? EmailVerifiedAt { get; init; }

    [JsonPropertyName("vpnUserId")]
    public int? VpnUserId { get; init; }

    [JsonPropertyName("vpnUsername")]
    public string? VpnUsername { get; init; }

    [JsonPropertyName("subscriptionExpiresAt")]
    public DateTimeOffset? SubscriptionExpiresAt { get; init; }

    /// <summary>
    /// When absent from the JSON, the profile reads as status "trial", region "ru", currency "RUB"
    /// and bypass "ru", because deserialization keeps these initializers.
    /// </summary>
    [JsonPropertyName("subscriptionStatus")]
    public string SubscriptionStatus { get; init; } = "trial";

    [JsonPropertyName("region")]
    public string Region { get; init; } = "ru";

    [JsonPropertyName("currency")]
    public string Currency { get; init; } = "RUB";

    [JsonPropertyName("regionalBypass")]
    public string RegionalBypass { get; init; } = "ru";

    [JsonPropertyName("currentDeviceId")]
    public string? CurrentDeviceId { get; init; }

    /// <summary>
    /// Falls back to "unknown" when the key is missing, unlike CurrentDeviceId, which stays null.
    /// </summary>
    [JsonPropertyName("currentDeviceRole")]
    public string CurrentDeviceRole { get; init; } = "unknown";

    [JsonPropertyName("isAdminDevice")]
    public bool IsAdminDevice { get; init; }

    [JsonPropertyName("twoFactorEnabled")]
    public bool TwoFactorEnabled { get; init; }

    /// <summary>Сколько устройств сейчас привязано.</summary>
    [JsonPropertyName("connectedDevicesCount")]
    public int ConnectedDevicesCount { get; init; }

    /// <summary>Лимит устройств по текущему тарифу.</summary>
    [JsonPropertyName("deviceLimit")]
    public int? DeviceLimit { get; init; }

    /// <summary>Список привязанных устройств с ролями и датами.</summary>
    [JsonPropertyName("connectedDevices")]
    public IReadOnlyList<AuthConnectedDevice> ConnectedDevices { get; init; } = Array.Empty<AuthConnectedDevice>();

    [JsonPropertyName("clientHwidBoundAt")]
    public DateTimeOffset? ClientHwidBoundAt { get; init; }

    /// <summary>Имя устройства в личном кабинете.</summary>
    [JsonPropertyName("clientDeviceName")]
    public string? ClientDeviceName { get; init; }
}

/// <summary>
/// One element of AuthUserProfile.ConnectedDevices; the two JsonIgnore properties below are
/// computed and never serialized.
/// </summary>
public sealed class AuthConnectedDevice
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("deviceOs")]
    public string? DeviceOs { get; init; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; init; }

    [JsonPropertyName("deviceModel")]
    public string? DeviceModel { get; init; }

    [JsonPropertyName("role")]
    public string? Role { get; init; }

    [JsonPropertyName("linkedVia")]
    public string? LinkedVia { get; init; }

    [JsonPropertyName("boundAt")]
    public DateTimeOffset? BoundAt { get; init; }

    [JsonPropertyName("lastSeenAt")]
    public DateTimeOffset? LastSeenAt { get; init; }

    [JsonPropertyName("isCurrent")]
    public bool IsCurrent { get; init; }

    /// <summary>
    /// The comparison ignores case, so "Admin" or "ADMIN" counts; a null Role gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsAdmin => string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the first non-null of name, model and Id; e.g. DeviceName null and DeviceModel "X"
    /// gives "X". An empty-string name is not null and is returned as is.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => DeviceName ?? DeviceModel ?? Id;
}

/// <summary>
/// Both tokens default to empty strings when missing, never null.
/// </summary>
public sealed class AuthTokens
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; init; } = string.Empty;

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; init; } = string.Empty;
}

/// <summary>
/// User and Tokens start as fresh instances, so a response lacking either key still yields non-null
/// objects with default fields.
/// </summary>
public sealed class AuthSessionResponse
{
    [JsonPropertyName("user")]
    public AuthUserProfile User { get; init; } = new();

    [JsonPropertyName("tokens")]
    public AuthTokens Tokens { get; init; } = new();
}
