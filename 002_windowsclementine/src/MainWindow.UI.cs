/*
 * Rebuilds the main window's visible state from the window's fields and pushes a matching snapshot
 * to the tray icon. UpdateUiState first settles the shell section, then derives mode flags, and
 * from them sets button text and enablement, busy rings, info bars, the auto-mode connected panel
 * and the diagnostics panel, before handing off to the split-tunnel, auth and update refreshes.
 * Status text comes from a priority chain in which the first non-empty message wins. The auto
 * failover helpers change two fields and then call UpdateUiState, so callers change state first
 * and refresh afterwards.
 */
using System;
using System.Globalization;

using Clementine.Tray;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using AppWindowTitleBar = Microsoft.UI.Windowing.AppWindowTitleBar;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reads all state from fields rather than parameters, so any caller can change fields and then
    /// call it to bring every control and the tray in line.
    /// </summary>
    private void UpdateUiState()
    {
        // A signed-out session is forced back to the default section, so a section chosen before
        // sign-out is not kept.
        if (!HasAuthenticatedSession())
        {
            _currentShellSection = GetDefaultShellSection();
        }

        // Computed before the Account fallback below; this stays correct because Account and
        // AppSettings are both settings sections.
        _isSettingsView = IsSettingsShellSection(_currentShellSection);
        // The restore runs only in manual mode when profiles exist but none is selected; the flag
        // makes any nested UpdateUiState reached from the restore skip this block instead of
        // recursing.
        if (!_isRestoringManualSelectionForUi &&
            HasAuthenticatedSession() &&
            _settings.ConnectionMode == ConnectionMode.Manual &&
            _profiles.Count > 0 &&
            GetSelectedProfile() == null)
        {
            try
            {
                _isRestoringManualSelectionForUi = true;
                EnsureManualSelectionRestoredIfNeeded(false);
            }
            finally
            {
                // Reset in finally so that a throwing restore does not leave later refreshes
                // permanently skipping this block.
                _isRestoringManualSelectionForUi = false;
            }
        }

        // Read again rather than reused, because the restore attempt above ran in between.
        var isAuthenticated = HasAuthenticatedSession();
        var hasMainAccountData = CanShowAccountSection();
        // Account is shown only when account data exists; a user left on Account after the data
        // goes away lands on AppSettings.
        if (_currentShellSection == ShellSection.Account && !hasMainAccountData)
        {
            _currentShellSection = ShellSection.AppSettings;
        }
        ApplyHeaderStaticText(isAuthenticated);
        var selectedProfile = GetSelectedProfile();
        var manualMode = _settings.ConnectionMode == ConnectionMode.Manual;
        // Every section flag requires authentication, so when signed out all of them are false and
        // the section-specific controls below stay hidden.
        var autoMode = isAuthenticated && _currentShellSection == ShellSection.Auto;
        var manualMainMode = isAuthenticated && _currentShellSection == ShellSection.Manual;
        var accountMode = isAuthenticated && hasMainAccountData && _currentShellSection == ShellSection.Account;
        var appSettingsMode = isAuthenticated && _currentShellSection == ShellSection.AppSettings;
        var supportMode = isAuthenticated && _currentShellSection == ShellSection.Support;
        var hasEmptyOnlySelectedAppsRules = HasEmptyOnlySelectedAppsSplitTunnel();
        UpdateShellNavigationSelection();
        EnsureManualSelectionVisualState(selectedProfile, manualMode);
        ApplyShellSectionVisualState(isAuthenticated);
        AccountNavigationItem.Visibility = hasMainAccountData ? Visibility.Visible : Visibility.Collapsed;
        ProfilesListView.IsEnabled = isAuthenticated && !_isBusy;
        // Advanced info needs diagnostics mode plus the Auto or Manual section; the ping button
        // also needs Manual, and the refresh-subscription button uses that same condition for its
        // visibility.
        var showAdvancedActions = isAuthenticated && (autoMode || manualMainMode) && _settings.DiagnosticsMode;
        var showPingProfilesButton = isAuthenticated && manualMainMode && _settings.DiagnosticsMode;
        AdvancedRefreshSubscriptionButton.Visibility = showPingProfilesButton ? Visibility.Visible : Visibility.Collapsed;
        AdvancedRefreshSubscriptionButton.IsEnabled = !_isBusy;
        // Pinging is disabled while busy, while a diagnostics ping is already running, or when
        // there are no profiles to ping.
        AdvancedPingProfilesButton.IsEnabled = !_isBusy && !_isDiagnosticsPingRunning && _profiles.Count > 0;
        ToolTipService.SetToolTip(AdvancedPingProfilesButton, _settings.DiagnosticsMode
            ? _localization["AdvancedPingServersTooltip"]
            : _localization["AvailabilityCheckTooltip"]);
        // Kept in a field because UpdateAdvancedConnectionInfo takes no arguments and reads it.
        _canShowAdvancedConnectionInfo = showAdvancedActions;
        UpdateAdvancedConnectionInfo();
        UpdateServerRowDiagnosticsVisibility();
        // Both busy rings follow _isBusy, and the auto action content is collapsed while busy so
        // the ring takes its place.
        ActionBusyRing.IsActive = _isBusy;
        ActionBusyRing.Visibility = _isBusy ? Visibility.Visible : Visibility.Collapsed;
        AutoActionBusyRing.IsActive = _isBusy;
        AutoActionBusyRing.Visibility = _isBusy ? Visibility.Visible : Visibility.Collapsed;
        AutoActionContentPanel.Visibility = _isBusy ? Visibility.Collapsed : Visibility.Visible;

        var primaryAction = GetPrimaryAction();
        // Disconnect gets the VPN-specific label when the active mode differs from the viewed
        // section, e.g. connected in Auto while viewing Manual; any action kind other than Connect
        // or Disconnect shows Retry.
        var buttonText = primaryAction switch
        {
            PrimaryActionKind.Connect => _localization["ButtonConnect"],
            PrimaryActionKind.Disconnect => IsActiveConnectionModeDifferentFromCurrentView()
                ? _localization["ButtonDisconnectVpn"]
                : _localization["ButtonDisconnect"],
            _ => _localization["ButtonRetry"]
        };
        PrimaryActionButtonTextBlock.Text = buttonText;
        AutoActionButtonTextBlock.Text = buttonText;

        // Only Connect is gated: an expired subscription, manual mode with no selected profile, or
        // the empty only-selected-apps split tunnel blocks it. Disconnect and Retry stay available
        // whenever signed in.
        var canAttemptPrimaryAction =
            isAuthenticated &&
            !(primaryAction == PrimaryActionKind.Connect && (IsSubscriptionExpired() || (selectedProfile == null && manualMode) || hasEmptyOnlySelectedAppsRules));
        PrimaryActionButton.IsEnabled = !_isBusy && canAttemptPrimaryAction;
        AutoActionButton.IsEnabled = PrimaryActionButton.IsEnabled;
        // The network-issue glyph and tooltip apply only while connected and only when the
        // classifier assigns the health state to the device network.
        var showDeviceNetworkIssue = _isConnected && ConnectionHealthClassifier.IsAboutDeviceNetwork(_deviceNetworkHealth);
        AutoActionIcon.Glyph = showDeviceNetworkIssue
            ? "\uE7BA"
            : primaryAction switch
            {
                PrimaryActionKind.Connect => "\uE768",
                PrimaryActionKind.Disconnect => "\uE711",
                _ => "\uE72C"
            };
        // A null tooltip clears any tooltip left over from an earlier refresh.
        var deviceNetworkStatusText = showDeviceNetworkIssue ? GetDeviceNetworkStatusText() : null;
        ToolTipService.SetToolTip(AutoActionButton, deviceNetworkStatusText);
        ToolTipService.SetToolTip(PrimaryActionButton, deviceNetworkStatusText);

        // One status string feeds both text blocks; each is shown only in its own section and only
        // when the text is not blank.
        var statusText = GetStatusText();
        StatusTextBlock.Text = statusText;
        StatusTextBlock.Visibility = manualMainMode && !string.IsNullOrWhiteSpace(statusText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutoStatusTextBlock.Text = statusText;
        AutoStatusTextBlock.Visibility = autoMode && !string.IsNullOrWhiteSpace(statusText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutoModeHintTextBlock.Text = _localization["AutoModeHint"];
        // The auto hint is shown only in the Auto section while idle, meaning neither connected
        // nor busy.
        AutoModeHintTextBlock.Visibility = autoMode && !_isConnected && !_isBusy
            ? Visibility.Visible
            : Visibility.Collapsed;
        var showSplitTunnelWarning = (autoMode || manualMainMode) && hasEmptyOnlySelectedAppsRules;
        SplitTunnelWarningInfoBar.IsOpen = showSplitTunnelWarning;
        SplitTunnelWarningInfoBar.Visibility = showSplitTunnelWarning ? Visibility.Visible : Visibility.Collapsed;
        // An expired subscription takes precedence over refresh warnings for both the message and
        // the title, so the bar never pairs the expired message with the refresh title.
        var subscriptionWarningMessage = IsSubscriptionExpired()
            ? _localization["SubscriptionExpiredConnectBlocked"]
            : GetSubscriptionRefreshWarningMessage();
        var showSubscriptionWarning =
            isAuthenticated &&
            (autoMode || manualMainMode) &&
            !string.IsNullOrWhiteSpace(subscriptionWarningMessage);
        SubscriptionWarningInfoBar.Title = IsSubscriptionExpired()
            ? _localization["SubscriptionExpiredTitle"]
            : _localization["SubscriptionRefreshWarningTitle"];
        SubscriptionWarningInfoBar.Message = subscriptionWarningMessage;
        SubscriptionWarningInfoBar.IsOpen = showSubscriptionWarning;
        SubscriptionWarningInfoBar.Visibility = showSubscriptionWarning ? Visibility.Visible : Visibility.Collapsed;
        var isSubscriptionExpired = IsSubscriptionExpired();
        var showSubscriptionWarningRenewButton = isSubscriptionExpired && HasAuthenticatedSession();
        // Offered only when expired, the kill switch is not Off and there is no connection; in
        // that state Connect is blocked by canAttemptPrimaryAction.
        var showSubscriptionWarningDisableKillSwitchButton =
            isSubscriptionExpired &&
            _settings.KillSwitchMode != KillSwitchMode.Off &&
            !_isConnected;
        SubscriptionWarningRenewButton.Content = _localization["SubscriptionWarningRenewAction"];
        SubscriptionWarningRenewButton.Visibility = showSubscriptionWarningRenewButton
            ? Visibility.Visible
            : Visibility.Collapsed;
        SubscriptionWarningDisableKillSwitchButton.Content = _localization["SubscriptionWarningDisableKillSwitchAction"];
        SubscriptionWarningDisableKillSwitchButton.Visibility = showSubscriptionWarningDisableKillSwitchButton
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The actions row appears only when the bar itself is shown and at least one of its two
        // buttons is visible.
        SubscriptionWarningActionsPanel.Visibility =
            showSubscriptionWarning &&
            (showSubscriptionWarningRenewButton || showSubscriptionWarningDisableKillSwitchButton)
                ? Visibility.Visible
                : Visibility.Collapsed;

        // Requires the Always kill switch mode, no connection, and the service reporting that it
        // is engaged; the bar is then limited to the Auto and Manual sections.
        var showKillSwitchBlocking =
            _settings.KillSwitchMode == KillSwitchMode.Always &&
            !_isConnected &&
            _killSwitchService.IsEngaged;
        var showShellKillSwitchBlocking =
            (autoMode || manualMainMode) &&
            showKillSwitchBlocking;
        KillSwitchBlockingInfoBar.Title = _localization["KillSwitchBlockingTitle"];
        KillSwitchBlockingInfoBar.Message = _localization["KillSwitchBlockingMessage"];
        KillSwitchBlockingSwitchToAutoButton.Content = _localization["KillSwitchBlockingSwitchToAuto"];
        KillSwitchBlockingInfoBar.IsOpen = showShellKillSwitchBlocking;
        KillSwitchBlockingInfoBar.Visibility = showShellKillSwitchBlocking ? Visibility.Visible : Visibility.Collapsed;

        // The active profile is preferred over the list selection, so the panel names the server
        // that is actually in use.
        var connectedProfile = _activeProfile ?? selectedProfile;
        var showAutoConnectedProfile = autoMode && !_isBusy && _isConnected && connectedProfile != null;
        AutoConnectedProfilePanel.Visibility = showAutoConnectedProfile
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutoConnectedProfileTextBlock.Text = showAutoConnectedProfile && connectedProfile is not null
            ? ResolveLocationTitle(connectedProfile)
            : string.Empty;
        // The flag code is set even when the panel is hidden; a null profile passes null.
        AutoConnectedCountryFlag.CountryCode = connectedProfile?.CountryCode;
        var showAutoConnectedProtocol = showAutoConnectedProfile && _settings.DiagnosticsMode;
        // The null-forgiving operator holds because showAutoConnectedProtocol implies
        // showAutoConnectedProfile, which already required connectedProfile to be non-null.
        AutoConnectedProtocolTextBlock.Text = showAutoConnectedProtocol
            ? BuildVariantMenuLabel(connectedProfile!)
            : string.Empty;
        AutoConnectedProtocolTextBlock.Visibility = showAutoConnectedProtocol
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Uses the active mode while connected and the saved setting otherwise, so the tray
        // describes the live connection rather than the section being viewed.
        var connectionModeLabel = GetConnectionModeLabel(GetDisplayedConnectionMode());
        var trayMenuActionText = isAuthenticated
            ? (_isConnected ? _localization["ButtonDisconnectVpn"] : _localization["ButtonConnect"])
            : _localization["AuthSignInButton"];
        var trayCanConnect = isAuthenticated && !hasEmptyOnlySelectedAppsRules;
        // Switching modes from the tray additionally requires a selected profile;
        // isModeSwitchingEnabled just reuses this value.
        var trayCanSelectAuto = isAuthenticated && selectedProfile != null && !hasEmptyOnlySelectedAppsRules;
        // The first matching case wins: signed out, then a missing manual restore while
        // disconnected in manual mode, then connected or disconnected. For example, a user
        // connected in Auto gets the short app name, the connected text and the Auto label joined
        // by " - ".
        var statusSubject = !isAuthenticated
                ? _localization["AppShortName"] + " - " + _localization["TraySignedOut"]
            : _manualSelectionRestoreMissing && manualMode && !_isConnected
                ? $"{_localization["AppShortName"]} - {_localization["TrayManualSelectionUnavailable"]} - {connectionModeLabel}"
            : _isConnected
                ? $"{_localization["AppShortName"]} - {_localization["TrayConnected"]} - {connectionModeLabel}"
                : $"{_localization["AppShortName"]} - {_localization["TrayDisconnected"]} - {connectionModeLabel}";
        var isModeSwitchingEnabled = trayCanSelectAuto;
        // The tray receives a complete snapshot of labels, flags and server items on every refresh
        // rather than individual changes.
        _trayIconService.Update(new TrayIconSnapshot(
            statusSubject,
            _localization.Format("TrayMode", connectionModeLabel),
            trayMenuActionText,
            _localization["TrayServers"],
            _localization["TrayAutoConnect"],
            _localization["TrayManualConnect"],
            _localization["TrayShow"],
            _localization["TrayExit"],
            _localization["TrayMinimizedTitle"],
            _localization["TrayMinimizedMessage"],
            _localization["VariantAutoLabel"],
            _isBusy,
            trayCanConnect,
            isModeSwitchingEnabled,
            _isConnected,
            _isConnected,
            BuildTrayServerItems(selectedProfile)));
        // These three refreshes run only after the shared state above has been applied.
        UpdateSplitTunnelUi();
        UpdateAuthUi();
        UpdateUpdateUi();
    }

    /// <summary>
    /// Returns the first non-empty message in priority order; for example, busy text is hidden
    /// whenever the device network reports NoInternet, because the network message is checked
    /// first.
    /// </summary>
    private string GetStatusText()
    {
        if (!HasAuthenticatedSession())
        {
            return string.Empty;
        }

        var deviceNetworkStatusText = GetDeviceNetworkStatusText();
        if (!string.IsNullOrWhiteSpace(deviceNetworkStatusText))
        {
            return deviceNetworkStatusText;
        }

        if (_isBusy && !string.IsNullOrWhiteSpace(_busyStatusText))
        {
            return _busyStatusText;
        }

        var autoFailoverStatusText = GetAutoFailoverStatusText();
        if (!string.IsNullOrWhiteSpace(autoFailoverStatusText))
        {
            return autoFailoverStatusText;
        }

        // While connected, text appears only when the active mode differs from the viewed section;
        // otherwise the connected state yields an empty string.
        if (_isConnected)
        {
            return IsActiveConnectionModeDifferentFromCurrentView()
                ? _localization.Format("StatusConnectedInMode", GetConnectionModeLabel(_activeConnectionMode!.Value))
                : string.Empty;
        }

        // An empty profile list reads as a failure only when the last load failed; otherwise it is
        // treated as still initializing.
        if (_profiles.Count == 0)
        {
            return _lastLoadFailed
                ? _localization["StatusNoServers"]
                : _localization["StatusInitializing"];
        }

        // A pending reconnect after resume shows a waiting message unless network text is
        // available.
        if (_resumeReconnectPending)
        {
            var resumeNetworkText = GetDeviceNetworkStatusText();
            return string.IsNullOrWhiteSpace(resumeNetworkText)
                ? _localization["StatusWaitingForReconnect"]
                : resumeNetworkText;
        }

        // The missing-selection message is shown only when the saved mode is Manual.
        return _manualSelectionRestoreMissing && _settings.ConnectionMode == ConnectionMode.Manual
            ? _localization["StatusManualSelectionUnavailable"]
            : string.Empty;
    }

    private string GetDeviceNetworkStatusText()
    {
        // Any health value other than these four yields an empty string, which callers treat as no
        // device network issue.
        return _deviceNetworkHealth switch
        {
            ConnectionHealth.NoNetwork => _localization["HealthNoNetworkMessage"],
            ConnectionHealth.NoInternet => _localization["HealthNoInternetMessage"],
            ConnectionHealth.CaptivePortal => _localization["HealthCaptivePortalMessage"],
            ConnectionHealth.RestrictedNetwork => _localization["HealthRestrictedNetworkMessage"],
            _ => string.Empty
        };
    }

    private string GetAutoFailoverStatusText()
    {
        // Failover text applies only when Auto is either the saved mode or the active connection's
        // mode, and never while the stage is Idle.
        if ((_settings.ConnectionMode != ConnectionMode.Auto && _activeConnectionMode != ConnectionMode.Auto) ||
            _autoFailoverUiStage == AutoFailoverUiStage.Idle)
        {
            return string.Empty;
        }

        // Only the Switching stage produces text, naming the target when one is known and using
        // the generic message otherwise; any other non-Idle stage yields an empty string.
        return _autoFailoverUiStage == AutoFailoverUiStage.Switching
            ? !string.IsNullOrWhiteSpace(_autoFailoverTargetDisplayName)
                ? _localization.Format("AutoFailoverSwitchingMessage", _autoFailoverTargetDisplayName!)
                : _localization["AutoFailoverSwitchingGenericMessage"]
            : string.Empty;
    }

    private void SetAutoFailoverSwitchingState(string? targetDisplayName)
    {
        _autoFailoverUiStage = AutoFailoverUiStage.Switching;
        // Trimmed, with a blank name stored as null so that GetAutoFailoverStatusText falls back
        // to the generic message.
        _autoFailoverTargetDisplayName = string.IsNullOrWhiteSpace(targetDisplayName)
            ? null
            : targetDisplayName.Trim();
        UpdateUiState();
    }

    private void ClearAutoFailoverUiState()
    {
        // The refresh runs only when a stage or target was actually set, so clearing an already
        // idle state does not redraw the window.
        var hadState = _autoFailoverUiStage != AutoFailoverUiStage.Idle || !string.IsNullOrWhiteSpace(_autoFailoverTargetDisplayName);
        _autoFailoverUiStage = AutoFailoverUiStage.Idle;
        _autoFailoverTargetDisplayName = null;
        if (hadState)
        {
            UpdateUiState();
        }
    }

    private string GetSubscriptionRefreshWarningMessage()
    {
        return _subscriptionRefreshWarningKind switch
        {
            SubscriptionRefreshWarningKind.UsingLastKnownList => _localization["SubscriptionRefreshCachedWarningMessage"],
            SubscriptionRefreshWarningKind.NoSavedList => _localization["SubscriptionRefreshUnavailableWarningMessage"],
            _ => string.Empty
        };
    }

    private ConnectionMode GetDisplayedConnectionMode()
    {
        return _isConnected && _activeConnectionMode.HasValue
            ? _activeConnectionMode.Value
            : _settings.ConnectionMode;
    }

    /// <summary>
    /// Any mode other than Manual is labelled Auto.
    /// </summary>
    private string GetConnectionModeLabel(ConnectionMode mode)
    {
        return mode == ConnectionMode.Manual
            ? _localization["ConnectionModeManual"]
            : _localization["ConnectionModeAuto"];
    }

    private void ApplyShellSectionVisualState(bool isAuthenticated)
    {
        // The signed-out state overrides the section, and any section not listed maps to the Auto
        // layout.
        var visualState = !isAuthenticated
            ? ShellVisualState.NotAuthenticated
            : _currentShellSection switch
            {
                ShellSection.Manual => ShellVisualState.Manual,
                ShellSection.Account => ShellVisualState.Account,
                ShellSection.AppSettings => ShellVisualState.AppSettings,
                ShellSection.Support => ShellVisualState.Support,
                _ => ShellVisualState.Auto
            };
        // Each visual state needs an entry in ShellSectionLayouts, which supplies every visibility
        // and the header spacer height applied below.
        var layout = ShellSectionLayouts[visualState];

        ShellNavigationView.Visibility = layout.Navigation;
        SectionHeaderGrid.Visibility = layout.SectionHeader;
        HeaderSpacerRow.Height = new GridLength(layout.HeaderSpacerHeight);
        HeaderActionsPanel.Visibility = layout.HeaderActions;
        AutoConnectPanel.Visibility = layout.AutoPanel;
        ManualActionPanel.Visibility = layout.ManualPanel;
        ProfilesListView.Visibility = layout.ProfilesList;
        SettingsScrollViewer.Visibility = layout.SettingsScroll;
        AccountSettingsStackPanel.Visibility = layout.AccountPanel;
        AppSettingsStackPanel.Visibility = layout.AppSettingsPanel;
        SupportPagePanel.Visibility = layout.SupportPanel;
        FooterActionsPanel.Visibility = layout.FooterActions;
        AdvancedPingProfilesButton.Visibility = layout.PingProfilesButton;
    }

    /// <summary>
    /// The settings sections have no mode of their own, so they fall back to the saved mode.
    /// </summary>
    private ConnectionMode GetViewedConnectionMode()
    {
        return _currentShellSection switch
        {
            ShellSection.Auto => ConnectionMode.Auto,
            ShellSection.Manual => ConnectionMode.Manual,
            _ => _settings.ConnectionMode
        };
    }

    private bool IsActiveConnectionModeDifferentFromCurrentView()
    {
        return _isConnected &&
            _activeConnectionMode.HasValue &&
            _activeConnectionMode.Value != GetViewedConnectionMode();
    }

    private void UpdateAdvancedConnectionInfo()
    {
        // When hidden, UpdateTrafficRatioBar gets null, which gives a zero total and collapses the
        // bar.
        if (!_canShowAdvancedConnectionInfo ||
            _isSettingsView ||
            (!_isConnected || _connectionStartedUtc is null))
        {
            AdvancedConnectionInfoPanel.Visibility = Visibility.Collapsed;
            UpdateTrafficRatioBar(null);
            return;
        }

        AdvancedConnectionInfoPanel.Visibility = Visibility.Visible;

        // Uptime is measured from the stored UTC start; FormatDuration clamps a negative result to
        // zero.
        var uptime = DateTimeOffset.UtcNow - _connectionStartedUtc.Value;
        SetAdvancedValue(
            AdvancedUptimeTextBlock,
            _localization.Format("AdvancedConnectionUptime", FormatDuration(uptime)));

        SetAdvancedValue(
            AdvancedPublicIpTextBlock,
            string.IsNullOrWhiteSpace(_activePublicIpAddress)
                ? _localization["AdvancedConnectionIpLoading"]
                : _localization.Format("AdvancedConnectionIp", _activePublicIpAddress));

        // Latency is shown as whole milliseconds, with the "0" format rounding, e.g. 42.6 ms
        // becomes "43".
        SetAdvancedValue(
            AdvancedProfilePingTextBlock,
            _activeProfileProbeLatency is null
                ? _localization["AdvancedConnectionProfilePingUnknown"]
                : _localization.Format(
                    "AdvancedConnectionProfilePing",
                    _activeProfileProbeLatency.Value.TotalMilliseconds.ToString(
                        "0",
                        CultureInfo.CurrentCulture)));

        // A null text hides the row, so unknown memory use is omitted instead of shown as zero.
        SetAdvancedValue(
            AdvancedCoreMemoryTextBlock,
            _coreWorkingSetBytes is long coreMemoryBytes
                ? _localization.Format("AdvancedConnectionCoreMemory", FormatBytes(coreMemoryBytes))
                : null);

        var traffic = _coreTrafficStats;
        SetAdvancedRow(
            AdvancedTunnelTrafficRow,
            AdvancedTunnelTrafficTextBlock,
            traffic is null
                ? null
                : _localization.Format("AdvancedConnectionTunnelTraffic", FormatBytes(traffic.ProxyTotalBytes)));
        SetAdvancedRow(
            AdvancedDirectTrafficRow,
            AdvancedDirectTrafficTextBlock,
            traffic is null
                ? null
                : _localization.Format("AdvancedConnectionDirectTraffic", FormatBytes(traffic.DirectTotalBytes)));
        // Called after the panel's visibility is set, because UpdateTrafficRatioBar checks that
        // visibility.
        UpdateTrafficRatioBar(traffic);
    }

    private static void SetAdvancedValue(TextBlock target, string? text)
    {
        target.Text = text ?? string.Empty;
        target.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Unlike SetAdvancedValue, this hides the whole containing row instead of only the text block.
    /// </summary>
    private static void SetAdvancedRow(FrameworkElement row, TextBlock target, string? text)
    {
        target.Text = text ?? string.Empty;
        row.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateTrafficRatioBar(XrayTrafficStats? traffic)
    {
        var tunnelBytes = traffic?.ProxyTotalBytes ?? 0;
        var directBytes = traffic?.DirectTotalBytes ?? 0;
        var trafficTotal = tunnelBytes + directBytes;

        // A zero total would leave no star widths to split, so the bar is hidden instead.
        if (trafficTotal <= 0 || AdvancedConnectionInfoPanel.Visibility != Visibility.Visible)
        {
            TrafficRatioBarBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // Star widths make the columns proportional to the byte counts, e.g. 300 tunnel and 100
        // direct bytes give 3* and 1*, a 75/25 split.
        TrafficRatioTunnelColumn.Width = new GridLength(tunnelBytes, GridUnitType.Star);
        TrafficRatioDirectColumn.Width = new GridLength(directBytes, GridUnitType.Star);

        // Only the tunnel share is rounded, and direct is derived from it so the pair always sums
        // to 100, e.g. 1 of 8 bytes gives 12.5, which rounds to 13 and leaves 87.
        var tunnelPercent = (int)Math.Round(tunnelBytes * 100.0 / trafficTotal, MidpointRounding.AwayFromZero);
        AutomationProperties.SetName(
            TrafficRatioBarBorder,
            _localization.Format(
                "AdvancedConnectionTrafficRatioNarration",
                tunnelPercent,
                100 - tunnelPercent));
        TrafficRatioBarBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hours are not wrapped at 24, e.g. 26h 5m 9s gives "26:05:09", while under an hour 5m 9s
    /// gives "05:09".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours:0}:{duration.Minutes:00}:{duration.Seconds:00}"
            : $"{duration.Minutes:00}:{duration.Seconds:00}";
    }

    private bool IsManualLocationModeActive()
    {
        return GetDisplayedConnectionMode() == ConnectionMode.Manual;
    }

    private void UpdateServerRowDiagnosticsVisibility()
    {
        // Every row gets the diagnostics flag, the manual-location flag and whether it is the
        // active location, with the last matched case-insensitively against the active profile's
        // EffectiveLocationKey.
        foreach (var row in _serverRows)
        {
            row.SetDiagnosticsEnabled(_settings.DiagnosticsMode);
            row.SetManualLocationMode(IsManualLocationModeActive());
            row.SetActiveConnection(
                _isConnected &&
                _activeProfile is not null &&
                string.Equals(row.LocationKey, _activeProfile.EffectiveLocationKey, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// If the style key is missing or is not a Style, the button keeps its current style.
    /// </summary>
    private static void ApplySegmentedButtonVisual(Button button, bool isSelected)
    {
        var styleKey = isSelected ? "SegmentedModeButtonActiveStyle" : "SegmentedModeButtonStyle";
        if (Application.Current.Resources.TryGetValue(styleKey, out var resource) &&
            resource is Style style)
        {
            button.Style = style;
        }
    }

    /// <summary>
    /// The default section follows the saved connection mode.
    /// </summary>
    private ShellSection GetDefaultShellSection()
    {
        return _settings.ConnectionMode == ConnectionMode.Manual
            ? ShellSection.Manual
            : ShellSection.Auto;
    }

    private static bool IsSettingsShellSection(ShellSection section)
    {
        return section is ShellSection.Account or ShellSection.AppSettings or ShellSection.Support;
    }

    /// <summary>
    /// While the flag is set, re-entrant calls return early, so assigning SelectedItem below cannot
    /// start a nested update.
    /// </summary>
    private void UpdateShellNavigationSelection()
    {
        if (_isApplyingShellNavigationUi)
        {
            return;
        }

        _isApplyingShellNavigationUi = true;
        try
        {
            // Account is selected only when it can be shown; otherwise the match falls through to
            // the Auto item.
            var selectedItem = _currentShellSection switch
            {
                ShellSection.Manual => ManualNavigationItem,
                ShellSection.Account when CanShowAccountSection() => AccountNavigationItem,
                ShellSection.AppSettings => AppSettingsNavigationItem,
                ShellSection.Support => SupportNavigationItem,
                _ => AutoNavigationItem
            };
            ShellNavigationView.SelectedItem = selectedItem;
        }
        finally
        {
            _isApplyingShellNavigationUi = false;
        }
    }
}
