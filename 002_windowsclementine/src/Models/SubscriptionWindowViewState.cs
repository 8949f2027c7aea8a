/*
 * Immutable snapshots of what the subscription window renders: account status, expiry, device
 * usage, checkout quotes and actions, security settings, a status message, and one row state per
 * registered device. Every required member must be set in the object initializer. Because all
 * members are init-only, a change means building a new instance. Values arrive already formatted
 * as strings, WinUI Visibility values and brushes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace windows_clementine.Models;

/// <summary>
/// Immutable rendering facts for one registered subscriber device.
/// </summary>
public sealed class SubscriptionWindowDeviceViewState
{
    public required string Id { get; init; }
    public required string NameText { get; init; }
    public required string PlatformText { get; init; }
    /// <summary>
    /// Visibility is the WinUI enum, so every show or hide decision for a device row is fixed when
    /// the state is built, not inferred from the text.
    /// </summary>
    public required Visibility PlatformVisibility { get; init; }
    public required string ActivityText { get; init; }
    public required string BoundText { get; init; }
    public required string LastSeenText { get; init; }
    public required string PlatformBadgeText { get; init; }
    /// <summary>
    /// Holding a WinUI Brush ties this state to the XAML UI layer.
    /// </summary>
    public required Brush PlatformBadgeBackground { get; init; }
    /// <summary>
    /// There are four icon visibilities, one per platform kind, and nothing here enforces that
    /// exactly one is Visible, so whoever builds the state must set them consistently.
    /// </summary>
    public required Visibility WindowsIconVisibility { get; init; }
    public required Visibility AndroidIconVisibility { get; init; }
    public required Visibility IOSIconVisibility { get; init; }
    public required Visibility UnknownIconVisibility { get; init; }
    public required string CurrentBadgeText { get; init; }
    public required Visibility CurrentBadgeVisibility { get; init; }
    public required string RoleBadgeText { get; init; }
    public required Visibility RoleBadgeVisibility { get; init; }
    public required string PromoteButtonText { get; init; }
    public required Visibility PromoteButtonVisibility { get; init; }
    public required string DemoteButtonText { get; init; }
    public required Visibility DemoteButtonVisibility { get; init; }
    public required string RemoveButtonText { get; init; }
    public required Visibility RemoveButtonVisibility { get; init; }
}

public sealed class SubscriptionWindowViewState
{
    public required string StatusText { get; init; }
    public required string ExpiryText { get; init; }
    public required string SummaryDevicesOverviewText { get; init; }
    public required string DevicesUsageText { get; init; }
    public required string CurrentDeviceLimitText { get; init; }
    /// <summary>
    /// The numeric limit sits beside the formatted CurrentDeviceLimitText, and the two are assigned
    /// independently.
    /// </summary>
    public required int SelectedDeviceLimit { get; init; }
    /// <summary>
    /// Unlike every other member, these two URLs are not required and may be left null.
    /// </summary>
    public string? PendingPaymentUrl { get; init; }
    public string? LatestReceiptUrl { get; init; }
    /// <summary>
    /// The combined checkout action has its own text and enabled flag, separate from the per-method
    /// card and crypto flags below.
    /// </summary>
    public required string CheckoutActionText { get; init; }
    public required bool CheckoutActionEnabled { get; init; }
    public required string CardQuoteText { get; init; }
    public required string CryptoQuoteText { get; init; }
    public required bool RefreshEnabled { get; init; }
    public required bool CardCheckoutEnabled { get; init; }
    public required bool CryptoCheckoutEnabled { get; init; }
    /// <summary>
    /// Security-related enabled flags and texts are all required, so they must be supplied even
    /// when account security cannot be managed.
    /// </summary>
    public required bool CanManageAccountSecurity { get; init; }
    public required bool InviteDeviceEnabled { get; init; }
    public required bool ChangeEmailEnabled { get; init; }
    public required bool TwoFactorActionEnabled { get; init; }
    public required string TwoFactorActionText { get; init; }
    public required string SecurityEmailText { get; init; }
    public required string SecurityCurrentRoleText { get; init; }
    public required string SecurityAdminDevicesText { get; init; }
    public required string SecurityTwoFactorText { get; init; }
    public required string Message { get; init; }
    public required bool MessageIsError { get; init; }
    /// <summary>
    /// Rows for the registered devices are exposed read-only, though the list passed in is not
    /// copied here.
    /// </summary>
    public required IReadOnlyList<SubscriptionWindowDeviceViewState> Devices { get; init; }
}
