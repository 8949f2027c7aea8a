/*
 * The JSON shape of one account notification, matched by camelCase names. The notification code
 * takes out duplicates on Id and orders on CreatedAt. device_added entries use DeviceId and
 * DeviceName.
 */
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>One entry of <see cref="NotificationListResponse.Notifications"/>.</summary>
public sealed class NotificationItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("body")]
    public string? Body { get; init; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }
}
