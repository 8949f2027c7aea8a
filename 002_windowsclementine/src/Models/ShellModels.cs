/*
 * Describes the JSON replies for the notification feed, per-channel notification preferences, and
 * the support chat with its threads, messages and notification mode. Properties bind to camelCase
 * keys via JsonPropertyName, and collection and string members default to empty values when a key
 * is absent. The support thread summary and the support preference reply each keep the server's
 * mode as a raw string and expose a JsonIgnore'd enum view computed on every read, so the enum
 * never goes back into JSON. SupportThreadResponse and SupportMessagesResponse both embed a
 * conversation and a thread summary alongside the support address and an unread count.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

public sealed class NotificationListResponse
{
    [JsonPropertyName("notifications")]
    public IReadOnlyList<NotificationItem> Notifications { get; init; } = Array.Empty<NotificationItem>();

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }
}

/// <summary>
/// Keys left out of the reply take these defaults: in-app expiring and expired alerts on,
/// device-added alerts on in app and by e-mail, and every other channel off.
/// </summary>
public sealed class NotificationPreferences
{
    [JsonPropertyName("subscriptionExpiringInApp")]
    public bool SubscriptionExpiringInApp { get; init; } = true;

    [JsonPropertyName("subscriptionExpiredInApp")]
    public bool SubscriptionExpiredInApp { get; init; } = true;

    [JsonPropertyName("subscriptionExpiringEmail")]
    public bool SubscriptionExpiringEmail { get; init; }

    [JsonPropertyName("subscriptionExpiredEmail")]
    public bool SubscriptionExpiredEmail { get; init; }

    [JsonPropertyName("subscriptionExpiringWeb")]
    public bool SubscriptionExpiringWeb { get; init; }

    [JsonPropertyName("subscriptionExpiredWeb")]
    public bool SubscriptionExpiredWeb { get; init; }

    [JsonPropertyName("deviceAddedInApp")]
    public bool DeviceAddedInApp { get; init; } = true;

    [JsonPropertyName("deviceAddedEmail")]
    public bool DeviceAddedEmail { get; init; } = true;

    [JsonPropertyName("deviceAddedWeb")]
    public bool DeviceAddedWeb { get; init; }
}

public sealed class SupportThreadSummary
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "both" when absent, which the NotificationMode switch maps to Both.
    /// </summary>
    [JsonPropertyName("notificationMode")]
    public string NotificationModeRaw { get; init; } = "both";

    /// <summary>
    /// Trims and lower-cases before matching, so " In_App " gives InApp; anything unrecognized,
    /// such as "push" or an empty string, falls to Both. The same switch is copied in
    /// SupportNotificationPreferencesResponse.Mode, so a new mode string must be added to both.
    /// </summary>
    [JsonIgnore]
    public SupportNotificationMode NotificationMode => NotificationModeRaw.Trim().ToLowerInvariant() switch
    {
        "none" => SupportNotificationMode.None,
        "in_app" => SupportNotificationMode.InApp,
        "email" => SupportNotificationMode.Email,
        _ => SupportNotificationMode.Both
    };

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("deviceOs")]
    public string? DeviceOs { get; init; }

    [JsonPropertyName("deviceModel")]
    public string? DeviceModel { get; init; }

    [JsonPropertyName("lastMessageAt")]
    public DateTimeOffset? LastMessageAt { get; init; }

    [JsonPropertyName("lastMessagePreview")]
    public string? LastMessagePreview { get; init; }

    /// <summary>
    /// Count for this thread alone; the enclosing responses carry their own UnreadCount.
    /// </summary>
    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }
}

public sealed class SupportMessageItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("threadId")]
    public string ThreadId { get; init; } = string.Empty;

    [JsonPropertyName("authorType")]
    public string AuthorType { get; init; } = string.Empty;

    [JsonPropertyName("sourceType")]
    public string SourceType { get; init; } = string.Empty;

    [JsonPropertyName("senderEmail")]
    public string? SenderEmail { get; init; }

    [JsonPropertyName("senderName")]
    public string? SenderName { get; init; }

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// Empty array, not null, when the key is missing.
    /// </summary>
    [JsonPropertyName("attachments")]
    public IReadOnlyList<SupportAttachmentItem> Attachments { get; init; } = Array.Empty<SupportAttachmentItem>();
}

public sealed class SupportThreadResponse
{
    [JsonPropertyName("supportEmail")]
    public string SupportEmail { get; init; } = string.Empty;

    [JsonPropertyName("conversation")]
    public SupportConversationSummary Conversation { get; init; } = new();

    [JsonPropertyName("thread")]
    public SupportThreadSummary Thread { get; init; } = new();

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }
}

public sealed class SupportMessagesResponse
{
    [JsonPropertyName("supportEmail")]
    public string SupportEmail { get; init; } = string.Empty;

    [JsonPropertyName("messages")]
    public IReadOnlyList<SupportMessageItem> Messages { get; init; } = Array.Empty<SupportMessageItem>();

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }

    [JsonPropertyName("conversation")]
    public SupportConversationSummary Conversation { get; init; } = new();

    [JsonPropertyName("thread")]
    public SupportThreadSummary Thread { get; init; } = new();
}

public sealed class SupportNotificationPreferencesResponse
{
    [JsonPropertyName("mode")]
    public string ModeRaw { get; init; } = "both";

    /// <summary>
    /// Plain bool outside the mode switch, so it defaults to false when absent.
    /// </summary>
    [JsonPropertyName("web")]
    public bool Web { get; init; }

    /// <summary>
    /// Same mapping as SupportThreadSummary.NotificationMode: " email " becomes Email and any
    /// unknown value becomes Both.
    /// </summary>
    [JsonIgnore]
    public SupportNotificationMode Mode => ModeRaw.Trim().ToLowerInvariant() switch
    {
        "none" => SupportNotificationMode.None,
        "in_app" => SupportNotificationMode.InApp,
        "email" => SupportNotificationMode.Email,
        _ => SupportNotificationMode.Both
    };
}
