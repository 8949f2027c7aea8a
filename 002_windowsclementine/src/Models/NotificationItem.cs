namespace windows_clementine.Models;

/// <summary>One entry of <see cref="NotificationListResponse.Notifications"/>.</summary>
public sealed class NotificationItem
{
}
