/*
 * Fills each fixed, language-dependent string of the main window from _localization: window title
 * and reading direction, navigation items, each settings section, account and about panels, legal
 * links, the support page, and the sign-in, registration, verification and password-reset forms.
 * Every value is assigned rather than appended, so running ApplyStaticText again after a language
 * change replaces the text in place. A few values depend on state read at call time (sign-in
 * status, shell section, settings view, diagnostics mode, two-factor state), so they are only as
 * current as the last call. ApplyHeaderStaticText handles the header row, and registered setters
 * plus the auth and update UI refreshes run at the end.
 */
using System;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    private void ApplyStaticText()
    {
        // Read once and passed to the header, so both parts of this pass use the same sign-in
        // state.
        var isAuthenticated = HasAuthenticatedSession();

        // Right-to-left languages mirror the whole layout from the root down, not only the text.
        RootLayout.FlowDirection = _localization.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // The system-level window title and the visible title block get the same text.
        Title = _localization["AppWindowTitle"];
        WindowTitleTextBlock.Text = _localization["AppWindowTitle"];
        WindowTitleTextBlock.Visibility = Visibility.Visible;
        ApplyHeaderStaticText(isAuthenticated);
        // The pane title is cleared and hidden; the window title block above carries the app name
        // instead.
        ShellPaneTitleTextBlock.Text = string.Empty;
        ShellPaneTitleTextBlock.Visibility = Visibility.Collapsed;
        AutoNavigationItem.Content = _localization["ConnectionModeAuto"];
        ManualNavigationItem.Content = _localization["ConnectionModeManual"];
        AccountNavigationItem.Content = _localization["AccountSectionTitle"];
        AppSettingsNavigationItem.Content = _localization["NavigationAppSettings"];
        SupportNavigationItem.Content = _localization["NavigationSupport"];
        ToolTipService.SetToolTip(
            AdvancedRefreshSubscriptionButton,
            _localization["AdvancedRefreshSubscriptionTooltip"]);
        // This tooltip follows DiagnosticsMode as read now; changing that setting leaves the old
        // tooltip until this method runs again.
        ToolTipService.SetToolTip(
            AdvancedPingProfilesButton,
            _settings.DiagnosticsMode ? _localization["AdvancedPingServersTooltip"] : _localization["AvailabilityCheckTooltip"]);

        AppearanceSectionTitleTextBlock.Text = _localization["SettingsAppearanceTitle"];
        AppearanceSectionDescriptionTextBlock.Text = _localization["SettingsAppearanceDescription"];
        ThemeSettingLabelTextBlock.Text = _localization["SettingsThemeLabel"];
        ThemeSettingDescriptionTextBlock.Text = _localization["SettingsThemeDescription"];
        LanguageSettingLabelTextBlock.Text = _localization["SettingsLanguageLabel"];
        LanguageSettingDescriptionTextBlock.Text = _localization["SettingsLanguageDescription"];

        BehaviorSectionTitleTextBlock.Text = _localization["SettingsBehaviorTitle"];
        BehaviorSectionDescriptionTextBlock.Text = _localization["SettingsBehaviorDescription"];
        // Settings rows take Label and Description properties rather than separate text blocks.
        CloseBehaviorSettingRow.Label = _localization["SettingsCloseBehaviorLabel"];
        CloseBehaviorSettingRow.Description = _localization["SettingsCloseBehaviorDescription"];
        LaunchAtStartupSettingRow.Label = _localization["SettingsLaunchAtStartupLabel"];
        LaunchAtStartupSettingRow.Description = _localization["SettingsLaunchAtStartupDescription"];
        ConnectOnStartupSettingRow.Label = _localization["SettingsConnectOnStartupLabel"];
        ConnectOnStartupSettingRow.Description = _localization["SettingsConnectOnStartupDescription"];
        SilentStartupSettingRow.Label = _localization["SettingsSilentStartupLabel"];
        SilentStartupSettingRow.Description = _localization["SettingsSilentStartupDescription"];

        SplitTunnelSectionTitleTextBlock.Text = _localization["SettingsSplitTunnelTitle"];
        SplitTunnelSectionDescriptionTextBlock.Text = _localization["SettingsSplitTunnelDescription"];
        SplitTunnelModeRow.Label = _localization["SplitTunnelModeLabel"];
        KillSwitchModeRow.Label = _localization["KillSwitchModeLabel"];
        RegionalBypassSectionRow.Label = _localization["RegionalBypassTitle"];
        RegionalBypassSectionRow.Description = _localization["RegionalBypassDescription"];
        AccountRegionSectionTitleTextBlock.Text = _localization["AccountRegionTitle"];
        AccountRegionSectionDescriptionTextBlock.Text = _localization["AccountRegionDescription"];
        SplitTunnelAppsLabelTextBlock.Text = _localization["SplitTunnelAppsLabel"];
        SplitTunnelEmptyTextBlock.Text = _localization["SplitTunnelEmpty"];
        SubscriptionWarningInfoBar.Title = _localization["SubscriptionRefreshWarningTitle"];
        SplitTunnelWarningInfoBar.Title = _localization["SplitTunnelOnlyEmptyWarningTitle"];
        // This message key is also the error ConnectGuardedAsync throws when the
        // only-selected-apps split tunnel has no apps, so the warning and the error read alike.
        SplitTunnelWarningInfoBar.Message = _localization["SplitTunnelOnlyEmptyWarningMessage"];
        SplitTunnelSettingsWarningInfoBar.Title = _localization["SplitTunnelOnlyEmptyWarningTitle"];
        SplitTunnelSettingsWarningInfoBar.Message = _localization["SplitTunnelOnlyEmptyWarningMessage"];
        AddSplitTunnelAppButton.Content = _localization["SplitTunnelAddApp"];
        AddRunningSplitTunnelAppButton.Content = _localization["SplitTunnelAddRunningApp"];
        RemoveSplitTunnelAppButton.Content = _localization["SplitTunnelRemoveApp"];

        UpdatesSectionTitleTextBlock.Text = _localization["SettingsUpdatesTitle"];
        UpdatesSectionDescriptionTextBlock.Text = _localization["SettingsUpdatesDescription"];
        CurrentVersionLabelTextBlock.Text = _localization["SettingsCurrentVersionLabel"];
        LatestVersionLabelTextBlock.Text = _localization["SettingsLatestVersionLabel"];
        LastUpdateCheckLabelTextBlock.Text = _localization["SettingsLastUpdateCheckLabel"];
        UpdateStatusLabelTextBlock.Text = _localization["SettingsUpdateStatusLabel"];
        UpdateReleaseNotesLabelTextBlock.Text = _localization["SettingsUpdateReleaseNotesLabel"];
        CheckForUpdatesButton.Content = _localization["SettingsCheckForUpdatesButton"];
        // The settings, footer and auth install buttons share one label key, so one translation
        // covers all three.
        InstallUpdateButton.Content = _localization["ButtonInstallUpdate"];
        UpdateAvailableInfoBar.Title = _localization["UpdateInfoBarTitle"];
        FooterInstallUpdateButton.Content = _localization["ButtonInstallUpdate"];
        AuthUpdateInfoBar.Title = _localization["UpdateInfoBarTitle"];
        AuthInstallUpdateButton.Content = _localization["ButtonInstallUpdate"];

        DiagnosticsSectionTitleTextBlock.Text = _localization["SettingsDiagnosticsTitle"];
        DiagnosticsSectionDescriptionTextBlock.Text = _localization["SettingsDiagnosticsDescription"];
        DiagnosticsModeSettingRow.Label = _localization["SettingsDiagnosticsModeLabel"];
        DiagnosticsModeSettingRow.Description = _localization["SettingsDiagnosticsModeDescription"];
        LogsFolderSettingRow.Label = _localization["SettingsLogsFolderLabel"];
        LogsFolderSettingRow.Description = _localization["SettingsLogsFolderDescription"];
        OpenLogsFolderButton.Content = _localization["SettingsOpenLogsFolder"];

        AccountEmailLabelTextBlock.Text = _localization["AccountEmailLabel"];
        AccountDeviceLabelTextBlock.Text = _localization["AccountDeviceLabel"];
        AccountSubscriptionLabelTextBlock.Text = _localization["AccountSubscriptionLabel"];
        AccountInviteDeviceActionButton.Content = _localization["AccountInviteDeviceButton"];
        AccountChangeEmailActionButton.Content = _localization["AccountChangeEmailButton"];
        // With no session, or with two-factor off, the button offers to enable it; the disable
        // text appears only when the signed-in user has two-factor enabled.
        AccountTwoFactorActionButton.Content = _authSession?.User.TwoFactorEnabled == true
            ? _localization["AccountTwoFactorDisableButton"]
            : _localization["AccountTwoFactorEnableButton"];
        AccountDeleteSectionTitleTextBlock.Text = _localization["AccountDeleteSectionTitle"];
        AccountDeleteSectionDescriptionTextBlock.Text = _localization["AccountDeleteSectionDescription"];
        AccountDeleteActionButton.Content = _localization["AccountDeleteButton"];
        SignOutButton.Content = _localization["AuthSignOutButton"];
        SignOutSectionTitleTextBlock.Text = _localization["SettingsSignOutSectionTitle"];
        SignOutSectionDescriptionTextBlock.Text = _localization["SettingsSignOutSectionDescription"];

        AboutSectionTitleTextBlock.Text = _localization["AboutSectionTitle"];
        AboutSectionDescriptionTextBlock.Text = _localization["AboutSectionDescription"];
        AboutVersionLabelTextBlock.Text = _localization["AboutVersionLabel"];
        // The version number is shown as is, not translated.
        AboutVersionValueTextBlock.Text = ApplicationVersionService.CurrentVersion;
        AboutEmailLabelTextBlock.Text = _localization["AboutEmailLabel"];
        AboutEmailDescriptionTextBlock.Text = _localization["AboutEmailDescription"];
        AboutEmailCopyButton.Content = _localization["AboutEmailCopyButton"];
        AboutEmailButton.Content = _localization["AboutEmailButton"];
        LegalSectionTitleTextBlock.Text = _localization["SettingsLegalTitle"];
        LegalPrivacyRow.Label = _localization["SettingsLegalPrivacyLabel"];
        LegalPrivacyRow.Description = PrivacyPolicyUrl.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase);
        LegalPrivacyButton.Content = _localization["SettingsLegalOpenButton"];
        LegalTermsRow.Label = _localization["SettingsLegalTermsLabel"];
        LegalTermsRow.Description = TermsOfServiceUrl.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase);
        LegalTermsButton.Content = _localization["SettingsLegalOpenButton"];

        SupportPageDescriptionTextBlock.Text = _localization["SupportPageDescription"];
        SupportEmptyStateTitleTextBlock.Text = _localization["SupportDialogTitle"];
        SupportEmptyStateBodyTextBlock.Text = _localization["SupportPageEmpty"];
        SupportComposerTextBox.PlaceholderText = _localization["SupportDialogComposePlaceholder"];
        // Refreshes the composer's state in the same pass, after its placeholder text is in place.
        UpdateSupportComposerState();

        AuthSignInModeButton.Content = _localization["AuthSignInMode"];
        AuthRegisterModeButton.Content = _localization["AuthRegisterMode"];

        // The sign-in screen's language picker reuses the settings label key.
        AuthLanguageLabelTextBlock.Text = _localization["SettingsLanguageLabel"];

        // Sign-in, register and forgot-password forms each have their own email box, so header and
        // placeholder are set for each one.
        AuthSignInEmailTextBox.Header = _localization["AuthEmailLabel"];
        AuthSignInEmailTextBox.PlaceholderText = _localization["AuthEmailPlaceholder"];
        AuthSignInPasswordBox.Header = _localization["AuthPasswordLabel"];
        AuthSignInButton.Content = _localization["AuthSignInButton"];
        AuthForgotPasswordButton.Content = _localization["AuthForgotPasswordButton"];
        AuthMemberJoinButton.Content = _localization["AuthMemberJoinButton"];
        AuthSignInCodeTextBox.Header = _localization["AuthVerificationCodeLabel"];
        AuthSignInCodeTextBox.PlaceholderText = _localization["AuthVerificationCodePlaceholder"];
        AuthSignInCodeButton.Content = _localization["AuthContinueButton"];
        AuthSignInCodeBackButton.Content = _localization["AuthBackButton"];
        AuthSignInTotpHintTextBlock.Text = _localization["AuthSecondFactorHint"];
        AuthSignInTotpCodeTextBox.Header = _localization["AuthSecondFactorCodeLabel"];
        AuthSignInTotpButton.Content = _localization["AuthCompleteSignInButton"];
        AuthSignInTotpBackButton.Content = _localization["AuthBackButton"];

        AuthRegisterEmailTextBox.Header = _localization["AuthEmailLabel"];
        AuthRegisterEmailTextBox.PlaceholderText = _localization["AuthEmailPlaceholder"];
        AuthRegisterPasswordBox.Header = _localization["AuthPasswordLabel"];
        AuthRegisterConfirmPasswordBox.Header = _localization["AuthPasswordConfirmLabel"];
        // Register and password-reset forms show the same password requirements text.
        AuthRegisterPasswordHintTextBlock.Text = _localization["AuthPasswordRequirements"];
        AuthRegisterButton.Content = _localization["AuthRegisterButton"];
        // The consent sentence is split into five runs in reading order so the terms and privacy
        // parts are separate runs; each translation must read correctly when the five are joined
        // in this order.
        AuthRegisterConsentPrefixRun.Text = _localization["AuthRegisterConsentPrefix"];
        AuthRegisterConsentTermsRun.Text = _localization["AuthRegisterConsentTermsLink"];
        AuthRegisterConsentMiddleRun.Text = _localization["AuthRegisterConsentMiddle"];
        AuthRegisterConsentPrivacyRun.Text = _localization["AuthRegisterConsentPrivacyLink"];
        AuthRegisterConsentSuffixRun.Text = _localization["AuthRegisterConsentSuffix"];

        AuthVerifyEmailCaptionTextBlock.Text = _localization["AuthEmailLabel"];
        AuthVerificationCodeTextBox.Header = _localization["AuthVerificationCodeLabel"];
        AuthVerificationCodeTextBox.PlaceholderText = _localization["AuthVerificationCodePlaceholder"];
        AuthVerifyButton.Content = _localization["AuthVerifyButton"];
        AuthResendCodeButton.Content = _localization["AuthResendCodeButton"];
        AuthVerifyBackButton.Content = _localization["AuthBackToSignInButton"];
        AuthMemberJoinActionButton.Content = _localization["AuthPairingNewCode"];
        AuthMemberJoinBackButton.Content = _localization["AuthBackButton"];

        AuthForgotPasswordEmailTextBox.Header = _localization["AuthEmailLabel"];
        AuthForgotPasswordEmailTextBox.PlaceholderText = _localization["AuthEmailPlaceholder"];
        AuthForgotPasswordRequestButton.Content = _localization["AuthSendCodeButton"];
        AuthForgotPasswordRequestBackButton.Content = _localization["AuthBackButton"];
        // The second-factor hint text is shared by the sign-in and password-reset flows.
        AuthForgotPasswordTotpHintTextBlock.Text = _localization["AuthSecondFactorHint"];
        AuthForgotPasswordCodeTextBox.Header = _localization["AuthVerificationCodeLabel"];
        AuthForgotPasswordCodeTextBox.PlaceholderText = _localization["AuthVerificationCodePlaceholder"];
        AuthForgotPasswordPasswordHintTextBlock.Text = _localization["AuthPasswordRequirements"];
        AuthForgotPasswordNewPasswordBox.Header = _localization["AuthNewPasswordLabel"];
        AuthForgotPasswordConfirmPasswordBox.Header = _localization["AuthPasswordConfirmLabel"];
        AuthForgotPasswordTotpCodeTextBox.Header = _localization["AuthSecondFactorCodeLabel"];
        AuthForgotPasswordCompleteButton.Content = _localization["AuthResetPasswordButton"];
        AuthForgotPasswordResendButton.Content = _localization["AuthResendCodeButton"];
        AuthForgotPasswordCompleteBackButton.Content = _localization["AuthBackButton"];
        // Each registered delegate sets text for an element without its own field; they run after
        // the named elements, so an element set in both places ends with the delegate's text.
        _unnamedElementTexts.ForEach(setText => setText());

        // The auth and update refreshes run last, so any text they assign from current state
        // overrides the fixed strings set above.
        UpdateAuthUi();
        UpdateUpdateUi();
    }

    private void ApplyHeaderStaticText(bool isAuthenticated)
    {
        // The title shows only for a signed-in user on the Manual or Auto section; any other case
        // leaves the title empty and the panel collapsed.
        var showManualHeader = isAuthenticated
            && (_currentShellSection == ShellSection.Manual
                || _currentShellSection == ShellSection.Auto);

        WindowTitleTextBlock.Text = _localization["AppWindowTitle"];
        // Example: signed in on Manual gives LabelServers, signed in on Auto gives AutoModeTitle.
        SectionTitleTextBlock.Text = showManualHeader
            ? (!isAuthenticated
                ? _localization["AuthSectionTitle"]
                : _currentShellSection == ShellSection.Manual
                    ? _localization["LabelServers"]
                    : _localization["AutoModeTitle"])
            : string.Empty;
        HeaderTitlePanel.Visibility = showManualHeader ? Visibility.Visible : Visibility.Collapsed;
        // Left-aligned when signed in, centered otherwise.
        HeaderTitlePanel.HorizontalAlignment = isAuthenticated
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Center;
        HeaderActionsPanel.HorizontalAlignment = HorizontalAlignment.Right;

        // The action button is collapsed here, yet its glyph and tooltip still track
        // _isSettingsView: in settings view it offers the way back to servers, otherwise it offers
        // to open settings.
        HeaderActionButton.Visibility = Visibility.Collapsed;
        HeaderActionIcon.Glyph = _isSettingsView ? "\uE72B" : "\uE713";
        ToolTipService.SetToolTip(HeaderActionButton,
            _isSettingsView ? _localization["ButtonBackToServers"] : _localization["ButtonOpenSettings"]);
    }
}
