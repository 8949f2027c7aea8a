/*
 * Keeps the support chat and account notifications up to date from events pushed over the live
 * channel. `ReadLiveEventPayload` unpacks each event. A support message reloads the support page
 * and any open support dialog, and a new reply may raise a balloon. Notifications go through
 * `ShowNewNotificationsAsync`, which takes out duplicates by id under a poll lock and persists the
 * creation time of the newest notification it has seen. It then starts each prompt without waiting
 * for it. `_shownSupportMessageIds` and `_shownNotificationIds` hold the ids already handled.
 * Priming the support ids first keeps replies already in the thread from raising a balloon.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

/// <summary>Support chat, account notifications and their settings, as the live channel delivers them.</summary>
public sealed partial class MainWindow
{
    private const string SupportEmailAddress = "support@helpdesk.example";
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes, computed as an int and widened to long.
    /// </summary>
    private const long SupportAttachmentMaxBytes = 1024 * 1024;

    private SupportDialogContext? _activeSupportDialog;
    private bool _isSupportPageBusy;
    private PendingSupportAttachment? _selectedSupportAttachment;
    private bool _isApplyingNotificationPrefs;
    private NotificationPreferences? _notificationPreferences;
    /// <summary>
    /// Set to true after the first notification pass that gets past the fetch, even if that pass
    /// found nothing. From then on, polls announce what they find.
    /// </summary>
    private bool _notificationsBaselined;
    private (string Title, string Message, bool IsWarning)? _pendingEpisodeOutcome;
    private DateTimeOffset _pendingEpisodeOutcomeDueUtc;

    /// <summary>
    /// Depth-first, pre-order search. Each child is tested before its own subtree, and that subtree
    /// is searched before the next sibling, so the first match in that order wins. The root itself
    /// is never tested, and the method returns null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            var match = child as T ?? FindDescendant<T>(child);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>The list's offset, and whether it showed the newest item (an empty or unloaded list counts as that).</summary>
    private (double Offset, bool AtEnd) CaptureListViewScrollState(ListView listView)
    {
        var scrollViewer = FindDescendant<ScrollViewer>(listView);
        // The end test allows 1 pixel of slack. For example, offset 499.5 with ScrollableHeight
        // 500 counts as being at the end.
        return scrollViewer is null || listView.Items.Count == 0
            ? (0, true)
            : (scrollViewer.VerticalOffset, scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 1);
    }

    /// <summary>
    /// Runs at low priority so the list has taken in newly added items. `UpdateLayout` forces a
    /// measure pass so that ScrollableHeight reflects the new content. At-end jumps to the bottom.
    /// Otherwise the old offset is clamped, so offset 800 against a new height of 600 scrolls to
    /// 600. If there is no ScrollViewer, nothing happens.
    /// </summary>
    private void RestoreListViewScrollState(ListView listView, (double Offset, bool AtEnd) state)
    {
        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            listView.UpdateLayout();
            var scrollViewer = FindDescendant<ScrollViewer>(listView);
            _ = scrollViewer?.ChangeView(
                null,
                state.AtEnd ? scrollViewer.ScrollableHeight : Math.Min(state.Offset, scrollViewer.ScrollableHeight),
                null,
                disableAnimation: true);
        });
    }

    /// <summary>
    /// Support replies sit on the left on the card background, and the user's own messages sit on
    /// the right on the accent colour. The text colour is picked to match. Each bubble holds a
    /// header with the author label and time, then the body only if it is not blank, then one line
    /// per attachment with an image or clip prefix.
    /// </summary>
    private FrameworkElement CreateSupportMessageBubble(SupportMessageItem message)
    {
        var fromSupport = IsSupportReply(message);
        var foreground = (Brush)Application.Current.Resources[fromSupport ? "TextFillColorPrimaryBrush" : "TextOnAccentFillColorPrimaryBrush"];
        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = $"{_localization[fromSupport ? "SupportDialogMessageSupport" : "SupportDialogMessageMe"]} · {FormatSupportMessageTime(message.CreatedAt)}",
            FontSize = 12,
            Opacity = 0.75,
            Foreground = foreground
        });

        if (!string.IsNullOrWhiteSpace(message.Body))
        {
            content.Children.Add(new TextBlock { Text = message.Body, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Foreground = foreground });
        }

        foreach (var attachment in message.Attachments)
        {
            content.Children.Add(new TextBlock
            {
                Text = (IsImageSupportAttachment(attachment) ? "🖼 " : "📎 ") + attachment.FileName,
                TextWrapping = TextWrapping.Wrap,
                Foreground = foreground
            });
        }

        var root = new Grid { Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        root.Children.Add(new Border
        {
            HorizontalAlignment = fromSupport ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            MaxWidth = 480,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(12),
            Background = (Brush)Application.Current.Resources[fromSupport ? "CardBackgroundFillColorDefaultBrush" : "AccentFillColorDefaultBrush"],
            Child = content
        });
        return root;
    }

    /// <summary>
    /// Only an author type of "admin" (any casing) counts as a support reply. Any other value, null
    /// included, is treated as the user's own message.
    /// </summary>
    private static bool IsSupportReply(SupportMessageItem message)
        => string.Equals(message.AuthorType, "admin", StringComparison.OrdinalIgnoreCase);

    private void ApplySupportDialogResponse(SupportDialogContext context, SupportMessagesResponse response)
    {
        context.EmailTextBlock.Text = _localization.Format("SupportDialogSupportEmailValue", response.SupportEmail);
        context.DeviceTextBlock.Text = _localization.Format("SupportDialogDeviceValue", response.Thread.DeviceName ?? _localization["NotificationUnknownDevice"]);
        _supportNotificationMode = response.Thread.NotificationMode;
        // The flag is up only while the selection is set from code. If ItemsSource is not a
        // sequence of `SupportModeOption`, SelectedItem becomes null.
        context.IsApplyingNotificationMode = true;
        context.NotificationModeComboBox.SelectedItem = (context.NotificationModeComboBox.ItemsSource as IEnumerable<SupportModeOption>)?
            .FirstOrDefault(option => option.Mode == _supportNotificationMode);
        context.IsApplyingNotificationMode = false;

        context.MessagesListView.Items.Clear();
        // An empty thread shows a placeholder and returns before any scroll restore.
        if (response.Messages.Count == 0)
        {
            context.MessagesListView.Items.Add(new TextBlock { Text = _localization["SupportDialogEmpty"], TextWrapping = TextWrapping.WrapWholeWords });
            return;
        }

        AddSupportMessageItems(context.MessagesListView.Items, response.Messages);
        // The state (0, true) always scrolls a freshly loaded thread to its newest message.
        RestoreListViewScrollState(context.MessagesListView, (0, true));
    }

    /// <summary>Takes the replies already in the thread as seen, so that only new ones raise a toast.</summary>
    private async Task PrimeSupportNotificationStateAsync()
    {
        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        // Takes the same lock as support polling, so priming and polling never touch the id set at
        // the same time. The lock is released in finally.
        await _supportPollLock.WaitAsync();
        try
        {
            var response = await _authApiService.GetSupportMessagesAsync(accessToken, markAsRead: false);
            _supportNotificationMode = response.Thread.NotificationMode;
            // Only support replies are recorded, because only they can raise a balloon.
            foreach (var message in response.Messages.Where(IsSupportReply))
            {
                _shownSupportMessageIds.Add(message.Id);
            }
        }
        catch (AuthApiException exception)
        {
            AppendLog("Support notification state warning: " + exception.Message);
        }
        finally
        {
            _supportPollLock.Release();
        }
    }

    private async Task HandleSupportMessageCreatedEventAsync(LiveEventEnvelope envelope)
    {
        // `message` is null when the payload has no object under "message". The page and dialog
        // reloads still run, but isNewReply stays false, so no balloon appears.
        var message = ReadLiveEventPayload<SupportMessageItem>(envelope.Payload, "message");
        if (message is not null && !IsSupportReply(message))
        {
            return; // the user's own message: sending it already reloaded the chat
        }

        // `Add` reports whether the id is new, so a reply already primed or already shown counts
        // once only.
        var isNewReply = message is not null && _shownSupportMessageIds.Add(message.Id);
        // The page is only marked as read when it is in the current section and the window is
        // actively visible.
        var pageInFront = _currentShellSection == ShellSection.Support && IsMainWindowActivelyVisible();
        if (_currentShellSection == ShellSection.Support)
        {
            await LoadSupportPageAsync(showUserErrors: false, markAsRead: pageInFront);
        }

        var dialogOpen = _activeSupportDialog is not null;
        if (_activeSupportDialog is not null)
        {
            await LoadSupportDialogAsync(_activeSupportDialog, showUserErrors: false);
        }

        // A balloon needs all of these: a new reply, the page not in front, no dialog open, and a
        // mode of InApp or Both. The `!` is sound because isNewReply implies message is not null.
        if (isNewReply && !pageInFront && !dialogOpen && _supportNotificationMode is SupportNotificationMode.InApp or SupportNotificationMode.Both)
        {
            ShowSupportBalloon(message!);
        }
    }

    /// <summary>
    /// Returns null unless the payload is an object whose named property is also an object.
    /// Deserialize is called without options, and a badly shaped inner object can still make it
    /// throw.
    /// </summary>
    private static T? ReadLiveEventPayload<T>(JsonElement? payload, string propertyName) where T : class
        => payload is { ValueKind: JsonValueKind.Object } element
           && element.TryGetProperty(propertyName, out var value)
           && value.ValueKind == JsonValueKind.Object
            ? value.Deserialize<T>()
            : null;

    /// <summary>
    /// A full poll shares the live path, with null meaning "fetch the whole list".
    /// </summary>
    private Task PollNotificationsAsync() => ShowNewNotificationsAsync(liveNotification: null);

    private async Task HandleNotificationCreatedEventAsync(LiveEventEnvelope envelope)
    {
        var notification = ReadLiveEventPayload<NotificationItem>(envelope.Payload, "notification");
        // Live notifications are acted on only on an admin device session. Other sessions ignore
        // them.
        if (notification is not null && HasAdminDeviceSession())
        {
            await ShowNewNotificationsAsync(notification);
        }
    }

    /// <summary>
    /// Shows each account notification once. The first poll after sign-in only takes in what is already there, unless
    /// an earlier run left the time of the newest one it saw.
    /// </summary>
    private async Task ShowNewNotificationsAsync(NotificationItem? liveNotification)
    {
        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        var fresh = new List<NotificationItem>();
        await _notificationPollLock.WaitAsync();
        try
        {
            // A live event is handled as a one-item list. It goes through the same id and time
            // filters as a polled list.
            var notifications = liveNotification is null
                ? (await _authApiService.GetNotificationsAsync(accessToken)).Notifications
                : [liveNotification];
            var lastSeen = _settings.LastSeenNotificationCreatedAtUtc;
            // Example: lastSeen is 10:00 and the list holds A at 9:55 and B at 10:05. A is
            // recorded but not shown, and B is shown. With no saved time on the first poll, both
            // are recorded silently.
            var announce = liveNotification is not null || _notificationsBaselined || lastSeen is not null;
            foreach (var notification in notifications.OrderBy(item => item.CreatedAt))
            {
                // Ids are recorded even when nothing is announced, so a later poll never shows
                // them. lastSeen is read once before the loop, so every item is compared against
                // that same value.
                if (_shownNotificationIds.Add(notification.Id) && announce && (lastSeen is null || notification.CreatedAt > lastSeen))
                {
                    fresh.Add(notification);
                }
            }

            // Not reached when the fetch throws, so a failed first poll leaves the next poll
            // silent too.
            _notificationsBaselined = true;
            var newest = notifications.Count == 0 ? (DateTimeOffset?)null : notifications.Max(item => item.CreatedAt);
            // The stored time only moves forward. In the example above it becomes 10:05 and is
            // persisted while the lock is still held.
            if (newest is not null && (lastSeen is null || newest > lastSeen))
            {
                _settings.LastSeenNotificationCreatedAtUtc = newest;
                await PersistSettingsSilentlyAsync();
            }
        }
        catch (AuthApiException exception)
        {
            AppendLog("Notification poll warning: " + exception.Message);
        }
        finally
        {
            _notificationPollLock.Release();
        }

        // Not awaited: the question waits for the user, and the live channel, start-up and exit must not.
        foreach (var notification in fresh)
        {
            _ = ShowAccountNotificationAsync(notification);
        }
    }

    /// <summary>A sign-in on a new device asks whether it was the user; blocking it removes the device.</summary>
    private async Task ShowAccountNotificationAsync(NotificationItem notification)
    {
        // Any type other than device_added becomes a plain toast, shown only when the title is not
        // blank; a null body becomes an empty string.
        if (!string.Equals(notification.Type, "device_added", StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(notification.Title))
            {
                ShowLocalToast(notification.Title, notification.Body ?? string.Empty, isWarning: false);
            }

            return;
        }

        // The user's own current device is ignored. With no session, a notification whose DeviceId
        // is null also matches and is ignored.
        if (string.Equals(notification.DeviceId, _authSession?.User.CurrentDeviceId, StringComparison.Ordinal))
        {
            return;
        }

        var title = _localization["NotificationNewSignInTitle"];
        var message = _localization.Format(
            "NotificationNewSignInMessage",
            string.IsNullOrWhiteSpace(notification.DeviceName) ? _localization["NotificationUnknownDevice"] : notification.DeviceName);
        // The toast only appears when the window is not in view. The dialog below is shown either
        // way.
        if (!IsMainWindowActivelyVisible())
        {
            ShowLocalToast(title, message, isWarning: true);
        }

        var result = await ShowMessageAsync(title, message, _localization["NotificationBlockDeviceAction"], _localization["NotificationAllowDeviceAction"]);
        // The primary button blocks the device. Anything else, or a missing DeviceId, ends the
        // flow here.
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(notification.DeviceId))
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            await _authApiService.RemoveDeviceAsync(accessToken, notification.DeviceId);
            // After a successful removal, the subscription view is refreshed. A failure is logged
            // and reported in an error dialog.
            await RefreshSubscriptionManagementAsync(false);
        }
        catch (AuthApiException exception)
        {
            AppendLog("Block new device warning: " + exception.Message);
            await ShowMessageAsync(_localization["ErrorTitle"], _localization["NotificationBlockDeviceFailedMessage"]);
        }
    }

    /// <summary>Only an admin device reads and changes the account's notification preferences.</summary>
    private async Task LoadNotificationPreferencesAsync(string? accessToken = null)
    {
        // A non-admin session skips the fetch but still refreshes the UI, which then shows locked
        // checkboxes. A failed load keeps the previous preferences.
        if (HasAdminDeviceSession())
        {
            // A token passed in by the caller is reused, which avoids a second session check.
            accessToken ??= await EnsureValidAccountSessionAsync();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                try
                {
                    _notificationPreferences = await _authApiService.GetNotificationPreferencesAsync(accessToken);
                }
                catch (AuthApiException exception)
                {
                    AppendLog("Notification preferences load warning: " + exception.Message);
                }
            }
        }

        ApplyNotificationPreferencesToUi();
    }

    private NotificationPreferences BuildMergedNotificationPreferences(
        bool? subscriptionEmail,
        bool? subscriptionInApp,
        bool securityEmail,
        bool securityInApp)
    {
        // A null subscription argument keeps the current value, and each non-null one sets both
        // the expiring and expired flags. The security values are always replaced, and the Web
        // channels are always carried over. Example: subscriptionEmail true and subscriptionInApp
        // null give Expiring/ExpiredEmail true and leave both InApp flags as they were.
        var current = _notificationPreferences ?? new NotificationPreferences();
        return new NotificationPreferences
        {
            SubscriptionExpiringEmail = subscriptionEmail ?? current.SubscriptionExpiringEmail,
            SubscriptionExpiredEmail = subscriptionEmail ?? current.SubscriptionExpiredEmail,
            SubscriptionExpiringInApp = subscriptionInApp ?? current.SubscriptionExpiringInApp,
            SubscriptionExpiredInApp = subscriptionInApp ?? current.SubscriptionExpiredInApp,
            SubscriptionExpiringWeb = current.SubscriptionExpiringWeb,
            SubscriptionExpiredWeb = current.SubscriptionExpiredWeb,
            DeviceAddedEmail = securityEmail,
            DeviceAddedInApp = securityInApp,
            DeviceAddedWeb = current.DeviceAddedWeb
        };
    }

    private void ApplyNotificationPreferencesToUi()
    {
        // The flag stays up for exactly these writes and is reset in finally even if one of them
        // throws.
        _isApplyingNotificationPrefs = true;
        try
        {
            var preferences = _notificationPreferences ?? new NotificationPreferences();
            // Editing needs an admin session and loaded preferences. Without them, defaults are
            // shown but locked.
            var canEdit = HasAdminDeviceSession() && _notificationPreferences is not null;
            NotificationSecurityEmailCheckBox.IsChecked = preferences.DeviceAddedEmail;
            NotificationSecurityInAppCheckBox.IsChecked = preferences.DeviceAddedInApp;
            NotificationSecurityEmailCheckBox.IsEnabled = canEdit;
            NotificationSecurityInAppCheckBox.IsEnabled = canEdit;
            // This combo reflects a local setting, not a server preference. true selects "in-app
            // only" and false selects "none". It looks up `_otherChannelOptions`, so
            // `ApplyNotificationSettingsStaticText` has to run first for a match to be found.
            NotificationOtherComboBox.SelectedItem = _otherChannelOptions.FirstOrDefault(option => option.InApp == _settings.TrayHintNotificationsEnabled);
        }
        finally
        {
            _isApplyingNotificationPrefs = false;
        }
    }

    private void ApplyNotificationSettingsStaticText()
    {
        NotificationSecurityEmailCheckBox.Content = _localization["NotificationsChannelEmail"];
        NotificationSecurityInAppCheckBox.Content = _localization["NotificationsChannelInApp"];
        // Rebuilt on each call so the labels follow the current language. Replacing ItemsSource
        // resets the selection, so `ApplyNotificationPreferencesToUi` has to run afterwards.
        _otherChannelOptions =
        [
            new NotificationChannelOption(_localization["NotificationsChannelNone"], false, false),
            new NotificationChannelOption(_localization["NotificationsChannelInAppOnly"], false, true)
        ];
        NotificationOtherComboBox.ItemsSource = _otherChannelOptions;
        NotificationOtherComboBox.DisplayMemberPath = nameof(NotificationChannelOption.Label);
    }

    /// <summary>Local alerts wait while a recovery episode runs; its outcome is announced once it ends.</summary>
    private bool ShouldHoldIntermediateNotification() => _recoveryEpisodeActive;

    private void ShowEpisodeOutcomeToast(string title, string message, bool isWarning)
    {
        // Warnings and information go to different balloon types.
        if (isWarning)
        {
            ShowOtherWarningBalloon(title, message);
        }
        else
        {
            ShowOtherInfoBalloon(title, message);
        }
    }
}
