using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>One entry of <see cref="NotificationListResponse.Notifications"/>.</summary>
public sealed class NotificationItem
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }
}
