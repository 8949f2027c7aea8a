/*
 * Turns the signed-in account's subscription data into on-screen text and per-device rows for a
 * management panel and an overlay dialog. UpdateSubscriptionManagementUi is the hub: it asks
 * BuildSubscriptionWindowState for one view-state snapshot, pushes it into the overlay content
 * when one is attached, and copies the same values into the inline panel. The snapshot prefers the
 * fetched summary and quotes held in the _subscription* fields and falls back to the session
 * user's own fields when they are missing. Busy flags shared with the rest of the window gate
 * every action. The rest of the file infers a device's platform from loosely reported OS, version,
 * name and model strings and formats prices, statuses and device counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Sets up the panel at startup by collapsing it first and then running a full reset. The reset
    /// ends in a UI update that makes the panel visible again if a session already exists.
    /// </summary>
    private void InitializeSubscriptionManagementControls()
    {
        SubscriptionManagementPanel.Visibility = Visibility.Collapsed;
        ResetSubscriptionManagementState();
    }

    /// <summary>
    /// Returns every subscription field to its empty state and redraws. The overlay is hidden
    /// first, so the dialog content reference is already gone when the final update runs and no
    /// stale dialog receives the cleared state.
    /// </summary>
    private void ResetSubscriptionManagementState()
    {
        HideSubscriptionWindow();
        _subscriptionSummary = null;
        _subscriptionCardQuote = null;
        _subscriptionCryptoQuote = null;
        _selectedSubscriptionDeviceId = null;
        _subscriptionMessage = null;
        _subscriptionMessageIsError = false;
        _isSubscriptionBusy = false;
        // The selected limit restarts at 1 rather than 0; BuildSubscriptionWindowState passes it
        // through NormalizeSubscriptionSelectedDeviceLimit before use.
        _subscriptionSelectedDeviceLimit = 1;
        // MinValue makes the elapsed time since the last sync far larger than any throttle, so the
        // time check in ShouldRefreshSubscriptionSummary passes after a reset.
        _lastSubscriptionSummarySyncUtc = DateTimeOffset.MinValue;
        UpdateSubscriptionManagementUi();
    }

    /// <summary>
    /// Decides whether a summary fetch is worth starting: never without a session or while a
    /// subscription request is in flight, otherwise when nothing has been loaded yet or the
    /// throttle interval has passed since the last sync.
    /// </summary>
    private bool ShouldRefreshSubscriptionSummary()
    {
        if (!HasAuthenticatedSession() || _isSubscriptionBusy)
        {
            return false;
        }

        return _subscriptionSummary == null
            || DateTimeOffset.UtcNow - _lastSubscriptionSummarySyncUtc >= SubscriptionSummaryRefreshThrottle;
    }

    private void ShowSubscriptionWindow()
    {
        SubscriptionOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Besides collapsing the overlay, it detaches the presenter content and drops the dialog
    /// reference. This stops UpdateSubscriptionManagementUi from pushing state into a dialog that
    /// is no longer shown.
    /// </summary>
    private void HideSubscriptionWindow()
    {
        SubscriptionOverlay.Visibility = Visibility.Collapsed;
        SubscriptionOverlayContentPresenter.Content = null;
        _subscriptionDialogContent = null;
    }

    /// <summary>
    /// Redraws everything from one freshly built snapshot, so the dialog and the panel always show
    /// the same values. Call it after any change to the subscription fields, the session or the
    /// busy flags, because none of the controls update on their own.
    /// </summary>
    private void UpdateSubscriptionManagementUi()
    {
        ApplySubscriptionManagementStaticText();
        var windowState = BuildSubscriptionWindowState();

        // The null-conditional makes this a no-op while the overlay is closed.
        _subscriptionDialogContent?.ApplyState(windowState);

        // The panel's visibility follows the session on every redraw, whatever
        // InitializeSubscriptionManagementControls set earlier.
        SubscriptionManagementPanel.Visibility = HasAuthenticatedSession() ? Visibility.Visible : Visibility.Collapsed;

        SubscriptionStatusValueTextBlock.Text = windowState.StatusText;
        SubscriptionExpiryValueTextBlock.Text = windowState.ExpiryText;
        SubscriptionDevicesOverviewValueTextBlock.Text = windowState.DevicesUsageText;
        SubscriptionDeviceLimitValueTextBlock.Text = windowState.CurrentDeviceLimitText;
        // The panel's refresh button is hidden and disabled on every redraw, whatever the
        // snapshot's RefreshEnabled says.
        SubscriptionRefreshButton.Visibility = Visibility.Collapsed;
        SubscriptionRefreshButton.IsEnabled = false;

        SubscriptionOpenCheckoutButton.Content = windowState.CheckoutActionText;
        SubscriptionOpenCheckoutButton.IsEnabled = windowState.CheckoutActionEnabled;

        // An empty or whitespace message closes and collapses the info bar, so clearing
        // _subscriptionMessage is enough to dismiss it.
        var hasMessage = !string.IsNullOrWhiteSpace(windowState.Message);
        SubscriptionManagementInfoBar.Title = _localization["SubscriptionTitle"];
        SubscriptionManagementInfoBar.Message = windowState.Message;
        SubscriptionManagementInfoBar.Severity = windowState.MessageIsError
            ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error
            : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational;
        SubscriptionManagementInfoBar.IsOpen = hasMessage;
        SubscriptionManagementInfoBar.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;

        SubscriptionDevicesItemsControl.ItemsSource = windowState.Devices;
        // Devices is never null because of the empty-array fallback in
        // BuildSubscriptionWindowState, so the empty-list hint shows exactly when there are zero
        // rows.
        SubscriptionDevicesEmptyTextBlock.Visibility = windowState.Devices.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    }

    /// <summary>
    /// Merges the server summary with the local session user, preferring summary values field by
    /// field. With no summary and no user, counts fall to 0, the status maps to the trial text, and
    /// expiry shows the no-expiry text.
    /// </summary>
    private SubscriptionWindowViewState BuildSubscriptionWindowState()
    {
        var summary = _subscriptionSummary;
        var user = _authSession?.User;
        // A fallback of 0 means "not loaded"; the text builders below treat any limit of 0 or less
        // that way instead of showing a limit of zero.
        var currentDeviceLimit = user?.DeviceLimit ?? 0;
        var connectedDevicesCount = user?.ConnectedDevicesCount ?? 0;
        var expiresAt = user?.SubscriptionExpiresAt;
        var localStatus = user?.SubscriptionStatus;
        var summaryDeviceLimit = summary?.CurrentDeviceLimit ?? currentDeviceLimit;
        var summaryConnectedDevicesCount = summary?.ConnectedDevicesCount ?? connectedDevicesCount;
        // Both the summary and the stored selection go through
        // NormalizeSubscriptionSelectedDeviceLimit, and the result becomes the snapshot's
        // SelectedDeviceLimit.
        var selectedDeviceLimit = NormalizeSubscriptionSelectedDeviceLimit(summary, _subscriptionSelectedDeviceLimit);
        var resolvedStatus = summary?.Status ?? localStatus;
        var isAccountAdmin = user?.IsAdminDevice == true;
        // The summary's device list wins over the session's list; when neither exists, an empty
        // array keeps every later Count and Select safe.
        var connectedDevices = summary?.Devices ?? user?.ConnectedDevices ?? Array.Empty<AuthConnectedDevice>();
        // Roles are compared case-insensitively with "admin"; this count feeds the security text,
        // while the device rows count admins again from the same list.
        var adminDevicesCount = connectedDevices.Count(device =>
            string.Equals(device.Role, "admin", StringComparison.OrdinalIgnoreCase));
        return new SubscriptionWindowViewState
        {
            StatusText = summary != null
                ? MapSubscriptionStatus(summary.Status)
                : MapSubscriptionStatus(localStatus),
            ExpiryText = summary?.CurrentPeriodEnd switch
            {
                { } value => $"{value.ToLocalTime():g} {BuildSubscriptionDaysLeftText(value)}",
                _ when expiresAt.HasValue => $"{expiresAt.Value.ToLocalTime():g} {BuildSubscriptionDaysLeftText(expiresAt.Value)}",
                _ => _localization["SubscriptionNoExpiryValue"]
            },
            SummaryDevicesOverviewText = BuildDevicesOverviewText(summaryConnectedDevicesCount, summaryDeviceLimit),
            DevicesUsageText = BuildDevicesUsageText(summaryConnectedDevicesCount, summaryDeviceLimit),
            CurrentDeviceLimitText = BuildCurrentDeviceLimitText(summaryDeviceLimit),
            SelectedDeviceLimit = selectedDeviceLimit,
            PendingPaymentUrl = summary?.PendingCheckout?.PaymentUrl,
            LatestReceiptUrl = summary?.LatestReceipt?.ReceiptUrl,
            CheckoutActionText = BuildCheckoutActionText(resolvedStatus),
            CheckoutActionEnabled = HasAuthenticatedSession() && !_isBusy && !_isSubscriptionBusy,
            CardQuoteText = BuildSubscriptionQuoteText(_subscriptionCardQuote),
            CryptoQuoteText = BuildSubscriptionQuoteText(_subscriptionCryptoQuote),
            RefreshEnabled = HasAuthenticatedSession() && !_isBusy && !_isSubscriptionBusy,
            CardCheckoutEnabled = HasAuthenticatedSession()
                                  && !_isBusy
                                  && !_isSubscriptionBusy
                                  && IsProviderAllowed(summary, CardProvider)
                                  && _subscriptionCardQuote is { BlockedReason: null, DisplayAmountMinor: not null },
            CryptoCheckoutEnabled = HasAuthenticatedSession()
                                    && !_isBusy
                                    && !_isSubscriptionBusy
                                    && IsProviderAllowed(summary, CryptoProvider)
                                    && _subscriptionCryptoQuote is { BlockedReason: null, DisplayAmountMinor: not null },
            CanManageAccountSecurity = isAccountAdmin,
            InviteDeviceEnabled = isAccountAdmin && !_isBusy && !_isSubscriptionBusy,
            ChangeEmailEnabled = isAccountAdmin && !_isBusy && !_isSubscriptionBusy,
            TwoFactorActionEnabled = isAccountAdmin && !_isBusy && !_isSubscriptionBusy,
            TwoFactorActionText = user?.TwoFactorEnabled == true
                ? _localization["AccountTwoFactorDisableButton"]
                : _localization["AccountTwoFactorEnableButton"],
            SecurityEmailText = user?.Email ?? _localization["AccountUnknownValue"],
            SecurityCurrentRoleText = BuildDeviceRoleText(user?.CurrentDeviceRole, user?.IsAdminDevice == true),
            SecurityAdminDevicesText = _localization.Format("SubscriptionSecurityAdminDevicesValue", adminDevicesCount, 2),
            SecurityTwoFactorText = user?.TwoFactorEnabled == true
                ? _localization["SubscriptionSecurityEnabledValue"]
                : _localization["SubscriptionSecurityDisabledValue"],
            Message = _subscriptionMessage,
            MessageIsError = _subscriptionMessageIsError,
            Devices = BuildSubscriptionWindowDevices(connectedDevices, isAccountAdmin)
        };
    }

    /// <summary>
    /// Builds one row per device and decides which actions that row offers. canManageDevices comes
    /// from the current user being an admin device, so no buttons appear for non-admins. The
    /// current device can never be promoted, demoted or removed from its own row.
    /// </summary>
    private IReadOnlyList<SubscriptionWindowDeviceViewState> BuildSubscriptionWindowDevices(
        IReadOnlyList<AuthConnectedDevice> devices,
        bool canManageDevices)
    {
        // Counted over the whole list before the rows are built, because each demote decision
        // depends on how many admins exist in total.
        var adminDeviceCount = devices.Count(device =>
            string.Equals(device.Role, "admin", StringComparison.OrdinalIgnoreCase));

        return devices.Select(device =>
        {
            var platformText = BuildSubscriptionDevicePlatformText(device);
            var platformKind = ResolveSubscriptionDevicePlatformKind(device);
            var isAdminDevice = string.Equals(device.Role, "admin", StringComparison.OrdinalIgnoreCase);
            var isWebDevice = IsWebSessionDevice(device);
            // Promote is offered for non-admin devices that are not web-login sessions and are not
            // the current device, and only while nothing is busy.
            var isPromoteEnabled = canManageDevices
                                   && !device.IsCurrent
                                   && !isAdminDevice
                                   && !isWebDevice
                                   && !_isBusy
                                   && !_isSubscriptionBusy;
            // Demote needs at least two admins, so the last admin cannot be demoted from this
            // list. For example, with one admin the count is 1, and 1 > 1 is false, so the button
            // stays hidden.
            var isDemoteEnabled = canManageDevices
                                  && !device.IsCurrent
                                  && isAdminDevice
                                  && adminDeviceCount > 1
                                  && !isWebDevice
                                  && !_isBusy
                                  && !_isSubscriptionBusy;
            // Removal does not depend on role or web-session status, only on admin rights, not
            // being the current device and the busy flags.
            var canRemoveDevice = canManageDevices
                                  && !device.IsCurrent
                                  && !_isBusy
                                  && !_isSubscriptionBusy;

            return new SubscriptionWindowDeviceViewState
            {
                Id = device.Id,
                NameText = BuildSubscriptionDeviceDisplayName(device),
                PlatformText = platformText ?? string.Empty,
                PlatformVisibility = string.IsNullOrWhiteSpace(platformText)
                    ? Visibility.Collapsed
                    : Visibility.Visible,
                ActivityText = string.Empty,
                BoundText = _localization["SubscriptionBoundLabel"] + ": "
                    + FormatDeviceTime(device.BoundAt),
                LastSeenText = _localization["SubscriptionLastSeenLabel"] + ": "
                    + FormatDeviceTime(device.LastSeenAt),
                PlatformBadgeText = BuildPlatformBadgeText(device),
                PlatformBadgeBackground = new SolidColorBrush(BuildPlatformBadgeColor(device)),
                WindowsIconVisibility = platformKind == SubscriptionDevicePlatformKind.Windows
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                AndroidIconVisibility = platformKind == SubscriptionDevicePlatformKind.Android
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                IOSIconVisibility = platformKind == SubscriptionDevicePlatformKind.IOS
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                UnknownIconVisibility = platformKind == SubscriptionDevicePlatformKind.Unknown
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                CurrentBadgeText = _localization["SubscriptionCurrentDeviceLabel"],
                CurrentBadgeVisibility = device.IsCurrent ? Visibility.Visible : Visibility.Collapsed,
                RoleBadgeText = BuildDeviceRoleText(device.Role, false),
                RoleBadgeVisibility = string.IsNullOrWhiteSpace(device.Role) ? Visibility.Collapsed : Visibility.Visible,
                PromoteButtonText = _localization["SubscriptionPromoteAction"],
                PromoteButtonVisibility = isPromoteEnabled ? Visibility.Visible : Visibility.Collapsed,
                DemoteButtonText = _localization["SubscriptionDemoteAction"],
                DemoteButtonVisibility = isDemoteEnabled ? Visibility.Visible : Visibility.Collapsed,
                RemoveButtonText = _localization["SubscriptionRemoveAction"],
                RemoveButtonVisibility = canRemoveDevice ? Visibility.Visible : Visibility.Collapsed
            };
        }).ToArray();
    }

    /// <summary>
    /// A device linked through web login is identified by LinkedVia equal to "web_login" in any
    /// letter case; such devices cannot be promoted or demoted.
    /// </summary>
    private static bool IsWebSessionDevice(AuthConnectedDevice device)
    {
        return string.Equals(device.LinkedVia, "web_login", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The role "admin" in any case gives the admin label. A blank role gives the admin label only
    /// when fallbackIsAdmin is true. Every other value, including an unrecognised role, gives the
    /// member label.
    /// </summary>
    private string BuildDeviceRoleText(string? role, bool fallbackIsAdmin)
    {
        if (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrWhiteSpace(role) && fallbackIsAdmin))
        {
            return _localization["SubscriptionRoleAdmin"];
        }

        return _localization["SubscriptionRoleMember"];
    }

    /// <summary>
    /// With a known limit it shows used against allowed (for example 3 and 5 go into the with-limit
    /// format), otherwise only the connected count.
    /// </summary>
    private string BuildDevicesUsageText(int connectedDevicesCount, int currentDeviceLimit)
    {
        return currentDeviceLimit > 0
            ? _localization.Format("SubscriptionDevicesUsageWithLimit", connectedDevicesCount, currentDeviceLimit)
            : _localization.Format("SubscriptionDevicesUsageWithoutLimit", connectedDevicesCount);
    }

    private string BuildDevicesOverviewText(int connectedDevicesCount, int currentDeviceLimit)
    {
        return currentDeviceLimit > 0
            ? _localization.Format("SubscriptionDevicesOverviewWithLimit", connectedDevicesCount, currentDeviceLimit)
            : _localization.Format("SubscriptionDevicesUsageWithoutLimit", connectedDevicesCount);
    }

    /// <summary>
    /// A limit of 0, which is the fallback when neither the summary nor the user provides one,
    /// shows the not-loaded text.
    /// </summary>
    private string BuildCurrentDeviceLimitText(int currentDeviceLimit)
    {
        return currentDeviceLimit > 0
            ? _localization.Format("SubscriptionCurrentDeviceLimitValue", currentDeviceLimit)
            : _localization["SubscriptionCurrentDeviceLimitNotLoaded"];
    }

    /// <summary>
    /// Status is trimmed and lower-cased before matching, so " Paid " counts as paid. Null, trial
    /// or any unknown status offers a first purchase.
    /// </summary>
    private string BuildCheckoutActionText(string? status)
    {
        return status?.Trim().ToLowerInvariant() switch
        {
            "paid" => _localization["SubscriptionCheckoutRenewOrChange"],
            "expired" => _localization["SubscriptionCheckoutRenew"],
            _ => _localization["SubscriptionCheckoutBuy"]
        };
    }

    /// <summary>
    /// Order matters: a missing quote and missing amounts both show the pending text, and a blocked
    /// reason is shown as received before any amount check. The same DisplayAmountMinor rule also
    /// gates the checkout buttons in BuildSubscriptionWindowState.
    /// </summary>
    private string BuildSubscriptionQuoteText(SubscriptionQuoteResponse? quote)
    {
        if (quote == null)
        {
            return _localization["SubscriptionQuotePending"];
        }

        if (!string.IsNullOrWhiteSpace(quote.BlockedReason))
        {
            return quote.BlockedReason;
        }

        if (quote.DisplayAmountMinor == null || quote.DisplayMonthlyAmountMinor == null)
        {
            return _localization["SubscriptionQuotePending"];
        }

        var displayAmountMinor = quote.DisplayAmountMinor.Value;
        var displayMonthlyAmountMinor = quote.DisplayMonthlyAmountMinor.Value;
        var displayAmount = FormatSubscriptionAmount(displayAmountMinor, quote.DisplayCurrency);
        var monthlyAmount = FormatSubscriptionAmount(displayMonthlyAmountMinor, quote.DisplayCurrency);
        // When the total equals the monthly price, the quote covers one period. For example, 9900
        // and 9900 RUB give the single-period text with "99 ₽".
        if (displayAmountMinor == displayMonthlyAmountMinor)
        {
            return _localization.Format("SubscriptionQuoteSinglePeriod", displayAmount);
        }

        // An upgrade delta switches to the three-amount form; without it, a total of 29700 and a
        // monthly 9900 in RUB give the recurring text with "297 ₽" and "99 ₽".
        if (quote.DisplayUpgradeDeltaMinor is { } proratedDisplayAmount)
        {
            var upgradeAmount = FormatSubscriptionAmount(proratedDisplayAmount, quote.DisplayCurrency);
            return _localization.Format("SubscriptionQuoteUpgrade", displayAmount, upgradeAmount, monthlyAmount);
        }

        return _localization.Format("SubscriptionQuoteRecurring", displayAmount, monthlyAmount);
    }

    /// <summary>
    /// Amounts arrive in minor units (hundredths) and are formatted with the invariant culture, so
    /// the decimal point does not depend on the user's locale. For example, 1999 USD gives
    /// "$19.99", 50000 RUB gives "500 ₽", 12345 RUB gives "123.45 ₽", and 500 with "eur" gives
    /// "5.00 EUR".
    /// </summary>
    private static string FormatSubscriptionAmount(int amountMinor, string currency)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var value = amountMinor / 100d;
        return currency.ToUpperInvariant() switch
        {
            "USD" => "$" + value.ToString("0.00", culture),
            "RUB" => amountMinor % 100 == 0
                ? (amountMinor / 100).ToString(culture) + " ₽"
                : value.ToString("0.00", culture) + " ₽",
            _ => value.ToString("0.00", culture) + " " + currency.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Null, blank or unrecognised statuses show the trial label, not an error or "unknown".
    /// </summary>
    private string MapSubscriptionStatus(string? status)
    {
        return status?.Trim().ToLowerInvariant() switch
        {
            "paid" => _localization["SubscriptionStatusPaid"],
            "expired" => _localization["SubscriptionStatusExpired"],
            _ => _localization["SubscriptionStatusTrial"]
        };
    }

    /// <summary>
    /// Substring checks run in a fixed order, so a string matching both Windows and Apple terms is
    /// classed as Windows. BuildPlatformBadgeText and BuildPlatformBadgeColor repeat the same
    /// order, so icon, badge text and colour agree for each device.
    /// </summary>
    private SubscriptionDevicePlatformKind ResolveSubscriptionDevicePlatformKind(AuthConnectedDevice device)
    {
        var deviceOs = ResolveSubscriptionDeviceOs(device);
        if (deviceOs?.Contains("windows", StringComparison.OrdinalIgnoreCase) == true)
        {
            return SubscriptionDevicePlatformKind.Windows;
        }

        if (deviceOs?.Contains("android", StringComparison.OrdinalIgnoreCase) == true)
        {
            return SubscriptionDevicePlatformKind.Android;
        }

        if (IsAppleDeviceOs(deviceOs))
        {
            return SubscriptionDevicePlatformKind.IOS;
        }

        return SubscriptionDevicePlatformKind.Unknown;
    }

    /// <summary>
    /// Treats iOS, iPadOS, iPhone, iPad and macOS-style names as one Apple platform; matching is by
    /// case-insensitive substring, and null yields false.
    /// </summary>
    private static bool IsAppleDeviceOs(string? deviceOs)
    {
        return deviceOs?.Contains("ios", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("ipados", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("iphone", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("ipad", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("mac", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("os x", StringComparison.OrdinalIgnoreCase) == true
               || deviceOs?.Contains("darwin", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Resolves a device's OS name in steps: the reported OS trimmed; for the current device with
    /// no reported OS, the local machine's OS name; then a guess from the device name or model.
    /// Android hints are tried before iOS and Windows hints. Null means nothing matched. Each
    /// caller runs this again, so the local lookup can happen several times per row.
    /// </summary>
    private string? ResolveSubscriptionDeviceOs(AuthConnectedDevice device)
    {
        var deviceOs = device.DeviceOs?.Trim();
        if (string.IsNullOrWhiteSpace(deviceOs) && device.IsCurrent)
        {
            deviceOs = _deviceIdentityService.GetOperatingSystemName();
        }

        if (!string.IsNullOrWhiteSpace(deviceOs))
        {
            return deviceOs;
        }

        // Both name and model are checked, so a model such as "Pixel 8" still yields "Android"
        // when the name is custom.
        if (LooksLikeAndroidDeviceName(device.DeviceName) || LooksLikeAndroidDeviceName(device.DeviceModel))
        {
            return "Android";
        }

        if (LooksLikeIOSDeviceName(device.DeviceName) || LooksLikeIOSDeviceName(device.DeviceModel))
        {
            return "iOS";
        }

        if (LooksLikeWindowsDeviceName(device.DeviceName) || LooksLikeWindowsDeviceName(device.DeviceModel))
        {
            return "Windows";
        }

        return null;
    }

    private static bool LooksLikeIOSDeviceName(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        return trimmed.Contains("iphone", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ipad", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ipod", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ios", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeAndroidDeviceName(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        return trimmed.Contains("pixel", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("android", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("samsung", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("xiaomi", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("redmi", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("oneplus", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("realme", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("poco", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefix checks cover default Windows machine names such as "DESKTOP-" or "LAPTOP-" followed
    /// by an id; the contains checks cover common laptop brand words.
    /// </summary>
    private static bool LooksLikeWindowsDeviceName(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        return trimmed.StartsWith("DESKTOP-", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("LAPTOP-", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("WIN-", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("windows", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("desktop", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("surface", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("thinkpad", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ideapad", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("vivobook", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("zenbook", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cleans a version string for display. Blank gives null. For any OS other than exactly
    /// "Windows" (in any case), a leading "v" is dropped and the rest is returned as is, so Android
    /// with "v14" gives "14". Windows versions go through the token, build-marker and dotted-number
    /// forms in that order.
    /// </summary>
    private string? NormalizeSubscriptionDeviceOsVersion(string? deviceOs, string? osVersion)
    {
        var normalizedVersion = osVersion?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedVersion))
        {
            return null;
        }

        if (normalizedVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(deviceOs, "Windows", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedVersion[1..];
        }

        if (!string.Equals(deviceOs, "Windows", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedVersion;
        }

        // Token form first: "24H2_26100.1234" becomes "Windows 24H2 (build 1234)".
        var normalizedWindowsTokenVersion = TryNormalizeWindowsTokenVersion(normalizedVersion);
        if (!string.IsNullOrWhiteSpace(normalizedWindowsTokenVersion))
        {
            return normalizedWindowsTokenVersion;
        }

        // Removing the "Microsoft " prefix lets "Microsoft Windows 11 Pro" fall through as
        // "Windows 11 Pro". It contains neither "(build" nor the letter "H", and it is a single
        // dot segment, so it is returned unchanged at the end.
        normalizedVersion = normalizedVersion.Replace("Microsoft ", string.Empty, StringComparison.OrdinalIgnoreCase);
        // The "H" test is case-insensitive, so any letter h sends the string down this branch.
        if (normalizedVersion.Contains("(build", StringComparison.OrdinalIgnoreCase)
            || normalizedVersion.Contains("H", StringComparison.OrdinalIgnoreCase))
        {
            if (normalizedVersion.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedVersion;
            }

            var build = TryExtractWindowsBuildNumber(normalizedVersion);
            if (build == null)
            {
                return normalizedVersion;
            }

            // Builds at or above 22000 are labelled 11, lower ones 10. For example, "10.0 (build
            // 19045)" becomes "Windows 10 10.0 (build 19045)".
            var main = build >= 22000 ? "11" : "10";
            return $"Windows {main} {normalizedVersion}";
        }

        // Dotted form: "10.0.22631" splits into three parts whose last, 22631, gives "Windows 11
        // (build 22631)", and "10.0.19045" gives "Windows 10 (build 19045)". Fewer than three
        // parts or a non-numeric last part leaves the string as is.
        var parts = normalizedVersion.Split(
            '.',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 3 && int.TryParse(parts[^1], out var parsedBuild))
        {
            var majorVersion = parsedBuild >= 22000 ? "11" : "10";
            return $"Windows {majorVersion} (build {parsedBuild})";
        }

        return normalizedVersion;
    }

    /// <summary>
    /// Parses the "release_revision" form. An optional leading "v" is stripped, and the first
    /// underscore must have text on both sides, so "_x" and "abc_" give null. The release is kept
    /// as written, and the last dot-separated piece of the revision becomes the build, so
    /// "v24H2_26100.1234" gives "Windows 24H2 (build 1234)".
    /// </summary>
    private static string? TryNormalizeWindowsTokenVersion(string value)
    {
        var normalized = value.Trim();
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[1..];
        }

        if (!normalized.Contains('_', StringComparison.Ordinal))
        {
            return null;
        }

        var separatorIndex = normalized.IndexOf('_');
        if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
        {
            return null;
        }

        var release = normalized[..separatorIndex].Trim();
        var revision = normalized[(separatorIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(release))
        {
            return null;
        }

        var build = revision.Split(
            '.',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(build)
            ? "Windows " + release
            : $"Windows {release} (build {build})";
    }

    /// <summary>
    /// Finds the last "build " marker in any case and reads the digits right after it, so "(build
    /// 22631.2861)" gives 22631. No marker, or no digit after it, gives null, because an empty
    /// digit string fails int.TryParse.
    /// </summary>
    private static int? TryExtractWindowsBuildNumber(string value)
    {
        var buildMarkerIndex = value.LastIndexOf("build ", StringComparison.OrdinalIgnoreCase);
        if (buildMarkerIndex < 0)
        {
            return null;
        }

        buildMarkerIndex += "build ".Length;
        var digits = new string(value.Skip(buildMarkerIndex).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var build) ? build : null;
    }

    /// <summary>
    /// Joins the OS name and the normalised version. The OS name is left out when the version
    /// already contains it: "Windows" with "10.0.22631" gives only "Windows 11 (build 22631)",
    /// while "Android" with "v14" gives "Android 14". Null means there is nothing to show.
    /// </summary>
    private string? BuildSubscriptionDevicePlatformText(AuthConnectedDevice device)
    {
        var deviceOs = ResolveSubscriptionDeviceOs(device);
        var osVersion = device.OsVersion?.Trim();
        // The local OS version is used only for the current Windows device whose version is
        // missing, since only this machine's version can be read locally.
        if (string.IsNullOrWhiteSpace(osVersion)
            && device.IsCurrent
            && string.Equals(deviceOs, "Windows", StringComparison.OrdinalIgnoreCase))
        {
            osVersion = _deviceIdentityService.GetOperatingSystemVersion();
        }

        osVersion = NormalizeSubscriptionDeviceOsVersion(deviceOs, osVersion);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(deviceOs)
            && (string.IsNullOrWhiteSpace(osVersion)
                || !osVersion.Contains(deviceOs, StringComparison.OrdinalIgnoreCase)))
        {
            parts.Add(deviceOs!);
        }

        if (!string.IsNullOrWhiteSpace(osVersion))
        {
            parts.Add(osVersion);
        }

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// Falls back from the device name to the model and then to a generic unknown-device label, so
    /// a row is never nameless.
    /// </summary>
    private string BuildSubscriptionDeviceDisplayName(AuthConnectedDevice device)
    {
        if (!string.IsNullOrWhiteSpace(device.DeviceName))
        {
            return device.DeviceName;
        }

        if (!string.IsNullOrWhiteSpace(device.DeviceModel))
        {
            return device.DeviceModel;
        }

        return _localization["NotificationUnknownDevice"];
    }

    /// <summary>
    /// Recognised platforms get an empty badge because their icon carries the meaning; the same
    /// check order as ResolveSubscriptionDevicePlatformKind means "DEV" appears exactly when the
    /// platform kind is Unknown.
    /// </summary>
    private string BuildPlatformBadgeText(AuthConnectedDevice device)
    {
        var deviceOs = ResolveSubscriptionDeviceOs(device);

        if (deviceOs?.Contains("windows", StringComparison.OrdinalIgnoreCase) == true)
        {
            return string.Empty;
        }

        if (deviceOs?.Contains("android", StringComparison.OrdinalIgnoreCase) == true)
        {
            return string.Empty;
        }

        if (IsAppleDeviceOs(deviceOs))
        {
            return string.Empty;
        }

        return "DEV";
    }

    /// <summary>
    /// Picks a fully opaque (alpha 255) badge colour per platform, in the same order as the icon
    /// and badge text, with a separate colour for unrecognised devices.
    /// </summary>
    private Windows.UI.Color BuildPlatformBadgeColor(AuthConnectedDevice device)
    {
        var deviceOs = ResolveSubscriptionDeviceOs(device);

        if (deviceOs?.Contains("windows", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Windows.UI.Color.FromArgb(255, 34, 94, 200);
        }

        if (deviceOs?.Contains("android", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Windows.UI.Color.FromArgb(255, 46, 125, 50);
        }

        if (IsAppleDeviceOs(deviceOs))
        {
            return Windows.UI.Color.FromArgb(255, 58, 58, 60);
        }

        return Windows.UI.Color.FromArgb(255, 122, 90, 30);
    }
}
