/*
 * Builds the whole account view in code once, in the constructor, and afterwards only changes
 * text, visibility and enabled state when the owner calls ApplyState with a new view state. A
 * message bar sits above two panels in one scroll view: the management panel and the checkout
 * panel. ShowCheckoutStep and ShowManagementStep swap which of the two panels is visible. User
 * actions are not handled here: each button raises one of the Action properties, and device rows
 * pass along the device's Id. ApplyState sets a flag while it writes, so the device-limit box does
 * not report values that came from the state itself.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;
using windows_clementine.Services;
using static windows_clementine.Controls.SettingsRow;

namespace windows_clementine;

/// <summary>
/// The account window shown in MainWindow's subscription overlay: the management step (subscription, devices, account
/// security, payment links) and the checkout step (device limit, card/SBP and crypto prices). MainWindow owns the state
/// and the account calls; this control only draws <see cref="SubscriptionWindowViewState"/> and raises the requests.
/// </summary>
public sealed class SubscriptionDialogContent : UserControl
{
    /// <summary>
    /// Read through its indexer on every ApplyState rather than cached, so the labels take whatever
    /// text the service returns at that moment.
    /// </summary>
    private readonly LocalizationService _localization = LocalizationService.Current;

    /// <summary>
    /// The user cannot close it; whether it shows is decided only by ApplyState from the state's
    /// message.
    /// </summary>
    private readonly InfoBar _messageInfoBar = new() { IsClosable = false };
    private readonly StackPanel _managementPanel = new() { Spacing = 16 };
    /// <summary>
    /// Starts collapsed, so the management step is the one shown until ShowCheckoutStep runs.
    /// </summary>
    private readonly StackPanel _checkoutPanel = new() { Spacing = 16, Visibility = Visibility.Collapsed };

    /// <summary>
    /// Label and value blocks are created once and kept as fields, so ApplyState can rewrite their
    /// text without rebuilding the tree. Labels get their text from ApplyStaticText and values from
    /// the state.
    /// </summary>
    private readonly TextBlock _statusLabelTextBlock = CreateLabel();
    private readonly TextBlock _statusValueTextBlock = CreateValue();
    private readonly TextBlock _expiryLabelTextBlock = CreateLabel();
    private readonly TextBlock _expiryValueTextBlock = CreateValue();
    private readonly TextBlock _devicesOverviewLabelTextBlock = CreateLabel();
    private readonly TextBlock _devicesOverviewValueTextBlock = CreateValue();
    /// <summary>
    /// Its caption and enabled state both come from the view state, not from localization.
    /// </summary>
    private readonly Button _openCheckoutButton = new() { Style = TryFindStyle("AccentButtonStyle") };
    /// <summary>
    /// This link and the receipt link stay hidden unless ApplyLink receives an absolute URI for
    /// them.
    /// </summary>
    private readonly HyperlinkButton _pendingPaymentLink = new() { Padding = new Thickness(0) };
    private readonly HyperlinkButton _latestReceiptLink = new() { Padding = new Thickness(0) };

    private readonly TextBlock _devicesLabelTextBlock = new() { Style = TryFindStyle("BodyStrongTextBlockStyle") };
    private readonly TextBlock _devicesUsageTextBlock = CreateLabel();
    /// <summary>
    /// Emptied and refilled with one card per device on every ApplyState.
    /// </summary>
    private readonly StackPanel _devicesPanel = new() { Spacing = 8 };
    private readonly TextBlock _devicesEmptyTextBlock = CreateLabel();
    private readonly TextBlock _currentDeviceRemovalHintTextBlock = CreateLabel();

    /// <summary>
    /// Shown only when the state allows account security management; otherwise the member access
    /// note takes its place.
    /// </summary>
    private readonly StackPanel _securityPanel = new() { Spacing = 8 };
    private readonly TextBlock _securityTitleTextBlock = new() { Style = TryFindStyle("BodyStrongTextBlockStyle") };
    private readonly TextBlock _securityEmailLabelTextBlock = CreateLabel();
    private readonly TextBlock _securityEmailValueTextBlock = CreateValue();
    private readonly TextBlock _securityRoleLabelTextBlock = CreateLabel();
    private readonly TextBlock _securityRoleValueTextBlock = CreateValue();
    private readonly TextBlock _securityAdminDevicesLabelTextBlock = CreateLabel();
    private readonly TextBlock _securityAdminDevicesValueTextBlock = CreateValue();
    private readonly TextBlock _securityTwoFactorLabelTextBlock = CreateLabel();
    private readonly TextBlock _securityTwoFactorValueTextBlock = CreateValue();
    private readonly Button _inviteDeviceButton = new();
    private readonly Button _changeEmailButton = new();
    private readonly Button _twoFactorButton = new();
    private readonly TextBlock _memberAccessNoteTextBlock = CreateLabel();

    private readonly TextBlock _checkoutHeadlineTextBlock = new() { Style = TryFindStyle("SubtitleTextBlockStyle") };
    private readonly TextBlock _checkoutDescriptionTextBlock = CreateLabel();
    private readonly TextBlock _deviceLimitLabelTextBlock = new() { Style = TryFindStyle("BodyStrongTextBlockStyle") };
    /// <summary>
    /// Small and large changes both step by one. ApplyState writes its value, and
    /// OnDeviceLimitValueChanged reads it back and rounds it to an int.
    /// </summary>
    private readonly NumberBox _deviceLimitNumberBox = new()
    {
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        SmallChange = 1,
        LargeChange = 1,
        MinWidth = 140,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly TextBlock _currentDeviceLimitTextBlock = CreateLabel();
    private readonly TextBlock _cardTitleTextBlock = new() { Style = TryFindStyle("BodyStrongTextBlockStyle") };
    private readonly TextBlock _cardQuoteTextBlock = CreateValue();
    private readonly Button _cardCheckoutButton = new() { Style = TryFindStyle("AccentButtonStyle") };
    private readonly TextBlock _cryptoTitleTextBlock = new() { Style = TryFindStyle("BodyStrongTextBlockStyle") };
    private readonly TextBlock _cryptoQuoteTextBlock = CreateValue();
    private readonly Button _cryptoCheckoutButton = new() { Style = TryFindStyle("AccentButtonStyle") };
    private readonly Button _backButton = new();

    /// <summary>
    /// True only while ApplyState runs. OnDeviceLimitValueChanged checks it so that setting the
    /// box's Value from the state does not raise DeviceLimitChanged back to the owner.
    /// </summary>
    private bool _isApplyingState;

    public SubscriptionDialogContent()
    {
        // The management step, from top to bottom: the three facts, the checkout action with its
        // two links, the devices header, the empty text, the rows and the removal hint, then the
        // security panel and the member note, only one of which is ever visible.
        _managementPanel.Children.Add(CreateFactsGrid(
            (_statusLabelTextBlock, _statusValueTextBlock),
            (_expiryLabelTextBlock, _expiryValueTextBlock),
            (_devicesOverviewLabelTextBlock, _devicesOverviewValueTextBlock)));
        _managementPanel.Children.Add(CreateHorizontalPanel(_openCheckoutButton, _pendingPaymentLink, _latestReceiptLink));
        _managementPanel.Children.Add(CreateHorizontalPanel(_devicesLabelTextBlock, _devicesUsageTextBlock));
        _managementPanel.Children.Add(_devicesEmptyTextBlock);
        _managementPanel.Children.Add(_devicesPanel);
        _managementPanel.Children.Add(_currentDeviceRemovalHintTextBlock);
        _securityPanel.Children.Add(_securityTitleTextBlock);
        _securityPanel.Children.Add(CreateFactsGrid(
            (_securityEmailLabelTextBlock, _securityEmailValueTextBlock),
            (_securityRoleLabelTextBlock, _securityRoleValueTextBlock),
            (_securityAdminDevicesLabelTextBlock, _securityAdminDevicesValueTextBlock),
            (_securityTwoFactorLabelTextBlock, _securityTwoFactorValueTextBlock)));
        _securityPanel.Children.Add(CreateHorizontalPanel(_inviteDeviceButton, _changeEmailButton, _twoFactorButton));
        _managementPanel.Children.Add(_securityPanel);
        _managementPanel.Children.Add(_memberAccessNoteTextBlock);

        // The checkout step: headline and description, the device limit input, one card each for
        // card/SBP and crypto payment, then the back button.
        _checkoutPanel.Children.Add(_checkoutHeadlineTextBlock);
        _checkoutPanel.Children.Add(_checkoutDescriptionTextBlock);
        _checkoutPanel.Children.Add(CreateStack(4, _deviceLimitLabelTextBlock, _deviceLimitNumberBox, _currentDeviceLimitTextBlock));
        _checkoutPanel.Children.Add(CreateCard(CreateStack(8, _cardTitleTextBlock, _cardQuoteTextBlock, _cardCheckoutButton)));
        _checkoutPanel.Children.Add(CreateCard(CreateStack(8, _cryptoTitleTextBlock, _cryptoQuoteTextBlock, _cryptoCheckoutButton)));
        _checkoutPanel.Children.Add(_backButton);

        // The step switches here before the owner is told, so the checkout panel is already
        // visible whatever the handler then does. ShowCheckoutStep is also public so the owner can
        // switch steps itself.
        _openCheckoutButton.Click += (_, _) =>
        {
            ShowCheckoutStep();
            OpenCheckoutRequested?.Invoke();
        };
        _inviteDeviceButton.Click += (_, _) => InviteDeviceRequested?.Invoke();
        _changeEmailButton.Click += (_, _) => ChangeEmailRequested?.Invoke();
        _twoFactorButton.Click += (_, _) => TwoFactorRequested?.Invoke();
        _cardCheckoutButton.Click += (_, _) => CardCheckoutRequested?.Invoke();
        _cryptoCheckoutButton.Click += (_, _) => CryptoCheckoutRequested?.Invoke();
        // Going back is purely local: no request is raised, and the state last applied stays in
        // place.
        _backButton.Click += (_, _) => ShowManagementStep();
        _deviceLimitNumberBox.ValueChanged += OnDeviceLimitValueChanged;

        // Horizontal scrolling is off, so word-wrapped text wraps to the available width instead
        // of widening the content. The vertical bar appears only when the content is taller than
        // the view.
        Content = new ScrollViewer
        {
            Content = CreateStack(16, _messageInfoBar, _managementPanel, _checkoutPanel),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    /// <summary>
    /// Each request is a settable delegate rather than an event, so each request holds one handler.
    /// A null value makes the matching button do nothing beyond any local step switch.
    /// </summary>
    public Action? OpenCheckoutRequested { get; set; }

    public Action? CardCheckoutRequested { get; set; }

    public Action? CryptoCheckoutRequested { get; set; }

    public Action? InviteDeviceRequested { get; set; }

    public Action? ChangeEmailRequested { get; set; }

    public Action? TwoFactorRequested { get; set; }

    /// <summary>
    /// Receives the rounded device limit each time the user changes the box, but not when
    /// ApplyState sets it.
    /// </summary>
    public Action<int>? DeviceLimitChanged { get; set; }

    /// <summary>
    /// This and the next two device requests carry the Id of the device whose row raised them,
    /// captured when that row was built.
    /// </summary>
    public Action<string>? DevicePromoteRequested { get; set; }

    public Action<string>? DeviceDemoteRequested { get; set; }

    public Action<string>? DeviceRemoveRequested { get; set; }

    public void ShowCheckoutStep()
    {
        _managementPanel.Visibility = Visibility.Collapsed;
        _checkoutPanel.Visibility = Visibility.Visible;
    }

    public void ShowManagementStep()
    {
        _checkoutPanel.Visibility = Visibility.Collapsed;
        _managementPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rewrites every control from the state in one pass and reads nothing from the previous state,
    /// so applying the same state twice gives the same view. The flag is cleared in finally, so an
    /// exception partway through does not leave ValueChanged silenced.
    /// </summary>
    public void ApplyState(SubscriptionWindowViewState state)
    {
        _isApplyingState = true;
        try
        {
            // Localized labels are reapplied each time. This is also how they get their first
            // text, since the constructor never sets them.
            ApplyStaticText();

            // A null, empty or whitespace-only message closes and collapses the bar. The text is
            // still assigned, with null turned into an empty string.
            var hasMessage = !string.IsNullOrWhiteSpace(state.Message);
            _messageInfoBar.Message = state.Message ?? string.Empty;
            // MessageIsError only picks the severity: Error when true, Informational otherwise.
            _messageInfoBar.Severity = state.MessageIsError ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
            _messageInfoBar.IsOpen = hasMessage;
            _messageInfoBar.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;

            _statusValueTextBlock.Text = state.StatusText;
            _expiryValueTextBlock.Text = state.ExpiryText;
            _devicesOverviewValueTextBlock.Text = state.SummaryDevicesOverviewText;
            _openCheckoutButton.Content = state.CheckoutActionText;
            _openCheckoutButton.IsEnabled = state.CheckoutActionEnabled;
            ApplyLink(_pendingPaymentLink, state.PendingPaymentUrl);
            ApplyLink(_latestReceiptLink, state.LatestReceiptUrl);

            _devicesUsageTextBlock.Text = state.DevicesUsageText;
            // Rows are rebuilt from scratch, so the buttons, handlers and flyouts made for the
            // previous state are discarded with them.
            _devicesPanel.Children.Clear();
            foreach (var device in state.Devices)
            {
                _devicesPanel.Children.Add(CreateDeviceRow(device));
            }

            // With zero devices only the empty text shows. The removal hint needs one or more
            // devices and CanManageAccountSecurity as well.
            _devicesEmptyTextBlock.Visibility = state.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _currentDeviceRemovalHintTextBlock.Visibility = state.CanManageAccountSecurity && state.Devices.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The security panel and the member access note are mutually exclusive: exactly one of
            // them is visible for either value of CanManageAccountSecurity.
            _securityPanel.Visibility = state.CanManageAccountSecurity ? Visibility.Visible : Visibility.Collapsed;
            _memberAccessNoteTextBlock.Visibility = state.CanManageAccountSecurity ? Visibility.Collapsed : Visibility.Visible;
            _securityEmailValueTextBlock.Text = state.SecurityEmailText;
            _securityRoleValueTextBlock.Text = state.SecurityCurrentRoleText;
            _securityAdminDevicesValueTextBlock.Text = state.SecurityAdminDevicesText;
            _securityTwoFactorValueTextBlock.Text = state.SecurityTwoFactorText;
            _inviteDeviceButton.IsEnabled = state.InviteDeviceEnabled;
            _changeEmailButton.IsEnabled = state.ChangeEmailEnabled;
            _twoFactorButton.Content = state.TwoFactorActionText;
            _twoFactorButton.IsEnabled = state.TwoFactorActionEnabled;

            // This write fires ValueChanged, which the flag set above swallows. The box is
            // disabled whenever RefreshEnabled is false.
            _deviceLimitNumberBox.Value = state.SelectedDeviceLimit;
            _deviceLimitNumberBox.IsEnabled = state.RefreshEnabled;
            // The label is joined to the value here, so the text reads as the localized label, a
            // colon and a space, then CurrentDeviceLimitText.
            _currentDeviceLimitTextBlock.Text = _localization["SubscriptionCurrentDeviceLimitLabel"] + ": " + state.CurrentDeviceLimitText;
            _cardQuoteTextBlock.Text = state.CardQuoteText;
            _cardCheckoutButton.IsEnabled = state.CardCheckoutEnabled;
            _cryptoQuoteTextBlock.Text = state.CryptoQuoteText;
            _cryptoCheckoutButton.IsEnabled = state.CryptoCheckoutEnabled;
        }
        finally
        {
            _isApplyingState = false;
        }
    }

    /// <summary>
    /// Only localization lookups live here. Texts that depend on the state, such as the checkout
    /// and two-factor button captions, are set in ApplyState.
    /// </summary>
    private void ApplyStaticText()
    {
        _statusLabelTextBlock.Text = _localization["SubscriptionStatusLabel"];
        _expiryLabelTextBlock.Text = _localization["AccountSubscriptionLabel"];
        _devicesOverviewLabelTextBlock.Text = _localization["SubscriptionDevicesLabel"];
        _pendingPaymentLink.Content = _localization["ResumePaymentLink"];
        _latestReceiptLink.Content = _localization["LatestReceiptLink"];
        _devicesLabelTextBlock.Text = _localization["SubscriptionDevicesLabel"];
        _devicesEmptyTextBlock.Text = _localization["SubscriptionDevicesEmpty"];
        _currentDeviceRemovalHintTextBlock.Text = _localization["SubscriptionCurrentDeviceRemovalHint"];
        _securityTitleTextBlock.Text = _localization["SubscriptionSecurityTitle"];
        _securityEmailLabelTextBlock.Text = _localization["SubscriptionSecurityEmailLabel"];
        _securityRoleLabelTextBlock.Text = _localization["SubscriptionSecurityCurrentRoleLabel"];
        _securityAdminDevicesLabelTextBlock.Text = _localization["SubscriptionSecurityAdminDevicesLabel"];
        _securityTwoFactorLabelTextBlock.Text = _localization["SubscriptionSecurityTwoFactorLabel"];
        _inviteDeviceButton.Content = _localization["AccountInviteDeviceButton"];
        _changeEmailButton.Content = _localization["AccountChangeEmailButton"];
        _memberAccessNoteTextBlock.Text = _localization["SubscriptionMemberAccessNote"];
        _checkoutHeadlineTextBlock.Text = _localization["SubscriptionCheckoutHeadline"];
        _checkoutDescriptionTextBlock.Text = _localization["SubscriptionCheckoutDescription"];
        _deviceLimitLabelTextBlock.Text = _localization["SubscriptionDeviceLimitLabel"];
        _cardTitleTextBlock.Text = _localization["SubscriptionCardOrSbpTitle"];
        _cardCheckoutButton.Content = _localization["SubscriptionPayByCard"];
        _cryptoTitleTextBlock.Text = _localization["SubscriptionCryptoTitle"];
        _cryptoCheckoutButton.Content = _localization["SubscriptionPayWithCrypto"];
        _backButton.Content = _localization["ButtonBack"];
    }

    /// <summary>
    /// Ignores values written by ApplyState and the NaN the NumberBox reports when its text is
    /// cleared.
    /// </summary>
    private void OnDeviceLimitValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_isApplyingState || double.IsNaN(args.NewValue))
        {
            return;
        }

        // Math.Round uses banker's rounding by default, so a typed 2.5 becomes 2 and 3.5 becomes 4
        // before the cast to int.
        DeviceLimitChanged?.Invoke((int)Math.Round(args.NewValue));
    }

    // One registered device, laid out as the devices' item template did: platform badge (Windows/Android/iOS icon or
    // the unknown-platform text), name with current/role badges, platform and dates, then the role and removal actions.
    private FrameworkElement CreateDeviceRow(SubscriptionWindowDeviceViewState device)
    {
        // The badge stacks all platform icons and the fallback text in one grid cell; the
        // visibility values in the device state decide which of them is seen.
        var badge = new Grid();
        badge.Children.Add(CreatePlatformIcon("\uE7F8", device.WindowsIconVisibility));
        badge.Children.Add(CreatePlatformIcon("\uE8EA", device.AndroidIconVisibility));
        badge.Children.Add(CreatePlatformIcon("\uE8EA", device.IOSIconVisibility));
        badge.Children.Add(new TextBlock
        {
            Text = device.PlatformBadgeText,
            Visibility = device.UnknownIconVisibility,
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // A fixed 36 by 36 square whose background comes from the device state, with white glyphs
        // or text on top.
        var badgeBorder = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = device.PlatformBadgeBackground,
            VerticalAlignment = VerticalAlignment.Top,
            Child = badge
        };

        // Trimmed with an ellipsis so that a long name does not push the tags and action buttons
        // out of the row.
        var nameTextBlock = new TextBlock
        {
            Text = device.NameText,
            Style = TryFindStyle("BodyStrongTextBlockStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The details stack holds the name with its tags, then the platform, then the activity
        // line only when it is not blank. The bound and last-seen lines are always shown.
        var details = CreateStack(
            2,
            CreateHorizontalPanel(
                nameTextBlock,
                CreateTag(device.CurrentBadgeText, device.CurrentBadgeVisibility),
                CreateTag(device.RoleBadgeText, device.RoleBadgeVisibility)),
            CreateDetail(device.PlatformText, device.PlatformVisibility),
            CreateDetail(device.ActivityText, string.IsNullOrWhiteSpace(device.ActivityText) ? Visibility.Collapsed : Visibility.Visible),
            CreateDetail(device.BoundText, Visibility.Visible),
            CreateDetail(device.LastSeenText, Visibility.Visible));

        // Promote and demote raise their request directly on click; each handler captures this
        // device's Id.
        var promoteButton = new Button { Content = device.PromoteButtonText, Visibility = device.PromoteButtonVisibility };
        promoteButton.Click += (_, _) => DevicePromoteRequested?.Invoke(device.Id);
        var demoteButton = new Button { Content = device.DemoteButtonText, Visibility = device.DemoteButtonVisibility };
        demoteButton.Click += (_, _) => DeviceDemoteRequested?.Invoke(device.Id);
        // Removal takes two clicks. The row's remove button opens this flyout, which shows a
        // confirmation built from the device name, and only the flyout's own button raises the
        // request.
        var confirmRemoveButton = new Button { Content = device.RemoveButtonText };
        var removeFlyout = new Flyout
        {
            Content = CreateStack(
                12,
                new TextBlock
                {
                    Text = _localization.Format("SubscriptionRemoveDeviceConfirm", device.NameText),
                    TextWrapping = TextWrapping.WrapWholeWords,
                    MaxWidth = 280
                },
                confirmRemoveButton)
        };
        // Hides the flyout before raising the request, so the confirmation does not stay open
        // while the owner handles the removal.
        confirmRemoveButton.Click += (_, _) =>
        {
            removeFlyout.Hide();
            DeviceRemoveRequested?.Invoke(device.Id);
        };
        var removeButton = new Button
        {
            Content = device.RemoveButtonText,
            Visibility = device.RemoveButtonVisibility,
            Flyout = removeFlyout
        };

        var actions = CreateHorizontalPanel(promoteButton, demoteButton, removeButton);
        actions.VerticalAlignment = VerticalAlignment.Center;

        // Three columns: the badge and the actions take their natural width, and the star column
        // gives the details whatever width remains.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(badgeBorder);
        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);
        return CreateCard(row);
    }

    /// <summary>
    /// Colour and size are fixed so that the glyph shows on the coloured badge background.
    /// </summary>
    private static FontIcon CreatePlatformIcon(string glyph, Visibility visibility)
    {
        return new FontIcon
        {
            Glyph = glyph,
            FontSize = 18,
            Foreground = new SolidColorBrush(Colors.White),
            Visibility = visibility
        };
    }

    /// <summary>
    /// A small outlined tag. Both its text and whether it shows come from the device state.
    /// </summary>
    private static Border CreateTag(string text, Visibility visibility)
    {
        return new Border
        {
            Padding = new Thickness(6, 1, 6, 1),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = TryFindBrush("CardStrokeColorDefaultBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = visibility,
            Child = new TextBlock { Text = text, Style = TryFindStyle("CaptionTextBlockStyle") }
        };
    }

    /// <summary>
    /// Details use the secondary label look, and the caller decides their visibility.
    /// </summary>
    private static TextBlock CreateDetail(string text, Visibility visibility)
    {
        var textBlock = CreateLabel();
        textBlock.Text = text;
        textBlock.Visibility = visibility;
        return textBlock;
    }

    /// <summary>
    /// Uri.TryCreate fails on null, empty and relative input, so such a URL clears NavigateUri and
    /// collapses the link. For example, "pay/123" is not absolute, so its link is hidden.
    /// </summary>
    private static void ApplyLink(HyperlinkButton link, string? url)
    {
        var hasUrl = Uri.TryCreate(url, UriKind.Absolute, out var uri);
        link.NavigateUri = hasUrl ? uri : null;
        link.Visibility = hasUrl ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Two columns: the label goes in the auto-width first column and the value in the star second
    /// column, with one auto-height row per pair. Three pairs fill rows 0, 1 and 2. Labels stay in
    /// column 0 by default.
    /// </summary>
    private static Grid CreateFactsGrid(params (TextBlock Label, TextBlock Value)[] facts)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var index = 0; index < facts.Length; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(facts[index].Label, index);
            Grid.SetRow(facts[index].Value, index);
            Grid.SetColumn(facts[index].Value, 1);
            grid.Children.Add(facts[index].Label);
            grid.Children.Add(facts[index].Value);
        }

        return grid;
    }

    /// <summary>
    /// Adds children in argument order, which is also their top-to-bottom order on screen.
    /// </summary>
    private static StackPanel CreateStack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Uses the same 8-pixel spacing as the vertical stacks, only laid out horizontally.
    /// </summary>
    private static StackPanel CreateHorizontalPanel(params UIElement[] children)
    {
        var panel = CreateStack(8, children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>
    /// Card look from the platform's default card brushes, used for both payment options and for
    /// each device row.
    /// </summary>
    private static Border CreateCard(UIElement child)
    {
        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = TryFindBrush("CardStrokeColorDefaultBrush"),
            Background = TryFindBrush("CardBackgroundFillColorDefaultBrush"),
            Child = child
        };
    }

    /// <summary>
    /// Caption-styled secondary text that wraps at word boundaries, used for labels, hints and
    /// device details.
    /// </summary>
    private static TextBlock CreateLabel()
    {
        return new TextBlock
        {
            Style = TryFindStyle("CaptionTextBlockStyle"),
            Foreground = TryFindBrush("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.WrapWholeWords
        };
    }

    /// <summary>
    /// Body-styled wrapping text for the values that ApplyState fills from the state.
    /// </summary>
    private static TextBlock CreateValue()
    {
        return new TextBlock
        {
            Style = TryFindStyle("BodyTextBlockStyle"),
            TextWrapping = TextWrapping.WrapWholeWords
        };
    }

    /// <summary>
    /// Looks only in the application's resources. A missing key, or a value that is not a Brush,
    /// gives null, and the property is then left without a brush.
    /// </summary>
    private static Brush? TryFindBrush(string resourceKey)
    {
        return Application.Current.Resources.TryGetValue(resourceKey, out var value) ? value as Brush : null;
    }
}
