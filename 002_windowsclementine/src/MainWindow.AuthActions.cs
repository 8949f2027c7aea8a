/*
 * Drives the signed-out account flows of the main window: admin sign-in with an emailed code and
 * an optional second factor, registration with email verification, password reset, code resend and
 * sign-out, plus the refresh of the auth overlay and account section. Each submit method reads its
 * input controls and validates them locally, throwing InvalidOperationException with a localized
 * message on bad input, before it calls _authApiService. On success it records pending state such
 * as challenge ids, emails and two-factor flags, then switches _authScreen and refreshes the UI,
 * or hands a session to ApplyAuthenticatedSessionAsync. UpdateAuthUi derives panel visibility and
 * button enabled state from _authScreen, _isBusy and the session, then calls UpdateAccountUi.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Windows.Storage.Pickers;
using windows_clementine.Models;
using windows_clementine.Services;
using WinRT.Interop;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Requires _pendingAdminLoginChallengeId from an earlier sign-in step. When two factors are
    /// required, the code is not sent yet: the screen moves to SignInTotp and the code stays in
    /// AuthSignInCodeTextBox, where SubmitAdminLoginSecondFactorAsync reads it back. That is why
    /// the inputs are not cleared here.
    /// </summary>
    private async Task SubmitAdminLoginCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(_pendingAdminLoginChallengeId))
        {
            throw new InvalidOperationException(_localization["AuthErrorRequestMissing"]);
        }

        var code = AuthSignInCodeTextBox.Text.Trim();
        // The code must be exactly six characters that each pass char.IsDigit, which accepts any
        // Unicode decimal digit, not only ASCII 0-9. For example, "12345" and "12a456" are both
        // rejected.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            throw new InvalidOperationException(_localization["AuthErrorCodeRequired"]);
        }

        if (_pendingAdminLoginRequiresTwoFactor)
        {
            _authScreen = AuthScreen.SignInTotp;
            // ClearAuthMessage only resets the message fields and does not redraw, so the refresh
            // comes from the following call.
            ClearAuthMessage();
            UpdateUiState();
        }
        else
        {
            await CompletePendingAdminLoginAsync(code, null, null);
        }
    }

    private async Task SubmitAdminLoginSecondFactorAsync()
    {
        if (string.IsNullOrWhiteSpace(_pendingAdminLoginChallengeId))
        {
            throw new InvalidOperationException(_localization["AuthErrorRequestMissing"]);
        }

        var code = AuthSignInCodeTextBox.Text.Trim();
        var secondFactor = AuthSignInTotpCodeTextBox.Text.Trim();
        // In TOTP-only mode the emailed code is neither validated nor sent, and null goes in its
        // place.
        if (!_pendingAdminLoginTotpOnly)
        {
            if (code.Length != 6 || !code.All(char.IsDigit))
            {
                throw new InvalidOperationException(_localization["AuthErrorCodeRequired"]);
            }
        }

        // ResolveSecondFactorInput turns the single entered value into the (totpCode,
        // recoveryCode) pair passed on to the server.
        var (totpCode, recoveryCode) = ResolveSecondFactorInput(secondFactor);
        await CompletePendingAdminLoginAsync(
            _pendingAdminLoginTotpOnly ? null : code,
            totpCode,
            recoveryCode);
    }

    /// <summary>
    /// Sends the pending challenge with whichever factors the caller supplied. An authenticated
    /// response becomes a session, which is applied with a profile refresh. Any other response goes
    /// to HandleAdminLoginLimitResponseAsync.
    /// </summary>
    private async Task CompletePendingAdminLoginAsync(
        string? code,
        string? totpCode,
        string? recoveryCode)
    {
        var response = await _authApiService.CompleteAdminLoginAsync(
            _pendingAdminLoginChallengeId,
            code,
            totpCode,
            recoveryCode);

        if (IsAuthenticatedAdminLoginResponse(response))
        {
            var session = BuildSessionFromAdminLoginResponse(response);
            await ApplyAuthenticatedSessionAsync(session, refreshProfiles: true);
            AppendLog($"Signed in as {session.User.Email}.");
            return;
        }

        await HandleAdminLoginLimitResponseAsync(response);
    }

    /// <summary>
    /// Also serves as the resend for a reset code. The email that is stored and written back to
    /// both email boxes comes from the response, not from the typed text. A new ChallengeId and
    /// RequiresTwoFactor replace any earlier pending reset, and ClearAuthSensitiveInputs wipes any
    /// code or new password already typed on the complete screen.
    /// </summary>
    private async Task StartPasswordResetAsync()
    {
        var email = NormalizeEmailInput(AuthForgotPasswordEmailTextBox.Text);
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException(_localization["AuthErrorEmailRequired"]);
        }

        var response = await _authApiService.StartPasswordResetAsync(email, _localization.GetApiLocale());
        _pendingPasswordResetEmail = response.Email;
        _pendingPasswordResetChallengeId = response.ChallengeId;
        _pendingPasswordResetRequiresTwoFactor = response.RequiresTwoFactor;
        _authScreen = AuthScreen.ForgotPasswordComplete;
        AuthSignInEmailTextBox.Text = response.Email;
        AuthForgotPasswordEmailTextBox.Text = response.Email;
        ClearAuthSensitiveInputs();
        ShowAuthMessage(
            _localization.Format("AuthVerificationSentMessage", response.Email),
            isError: false);
        UpdateUiState();
    }

    /// <summary>
    /// Checks run in a fixed order, so the user sees the first failing rule: code format, new
    /// password present, confirmation present, policy, then match. The match is ordinal, so the two
    /// entries must be identical character by character.
    /// </summary>
    private async Task CompletePasswordResetAsync()
    {
        if (string.IsNullOrWhiteSpace(_pendingPasswordResetChallengeId))
        {
            throw new InvalidOperationException(_localization["AuthErrorRequestMissing"]);
        }

        var code = AuthForgotPasswordCodeTextBox.Text.Trim();
        var newPassword = AuthForgotPasswordNewPasswordBox.Password;
        var confirmPassword = AuthForgotPasswordConfirmPasswordBox.Password;
        var secondFactor = AuthForgotPasswordTotpCodeTextBox.Text.Trim();

        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            throw new InvalidOperationException(_localization["AuthErrorCodeRequired"]);
        }

        if (string.IsNullOrWhiteSpace(newPassword))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordRequired"]);
        }

        if (string.IsNullOrWhiteSpace(confirmPassword))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordConfirmRequired"]);
        }

        if (!MeetsPasswordPolicy(newPassword))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordPolicy"]);
        }

        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordMismatch"]);
        }

        string? totpCode = null;
        string? recoveryCode = null;
        // The second-factor box is read only when the reset challenge requires two-factor.
        // Otherwise its content is ignored and both factors are sent as null.
        if (_pendingPasswordResetRequiresTwoFactor)
        {
            (totpCode, recoveryCode) = ResolveSecondFactorInput(secondFactor);
        }

        await _authApiService.CompletePasswordResetAsync(
            _pendingPasswordResetChallengeId,
            code,
            newPassword,
            totpCode,
            recoveryCode);

        // Every pending-reset field is reset after success, so a later resend or complete needs a
        // new StartPasswordResetAsync first.
        _authScreen = AuthScreen.SignIn;
        _pendingPasswordResetEmail = string.Empty;
        _pendingPasswordResetChallengeId = string.Empty;
        _pendingPasswordResetRequiresTwoFactor = false;
        // The sign-in email box is prefilled from the normalized forgot-password email.
        AuthSignInEmailTextBox.Text = NormalizeEmailInput(AuthForgotPasswordEmailTextBox.Text);
        ClearAuthSensitiveInputs();
        ShowAuthMessage(_localization["AuthPasswordResetSuccessMessage"], isError: false);
        UpdateUiState();
    }

    /// <summary>
    /// Resend is defined only for the VerifyEmail and ForgotPasswordComplete screens. On
    /// ForgotPasswordComplete it starts a whole new reset.
    /// </summary>
    private async Task ResendCurrentAuthCodeAsync()
    {
        switch (_authScreen)
        {
            case AuthScreen.VerifyEmail:
                await ResendVerificationCodeAsync();
                break;
            case AuthScreen.ForgotPasswordComplete:
                await StartPasswordResetAsync();
                break;
            default:
                throw new InvalidOperationException(_localization["AuthErrorResendUnavailable"]);
        }
    }

    /// <summary>
    /// Uses the same validation order as the password reset, and the password is sent only after
    /// all local checks pass. On success the server's email becomes _pendingVerificationEmail,
    /// which SubmitVerifyEmailAsync and ResendVerificationCodeAsync both require.
    /// </summary>
    private async Task SubmitRegisterAsync()
    {
        var email = NormalizeEmailInput(AuthRegisterEmailTextBox.Text);
        var password = AuthRegisterPasswordBox.Password;
        var confirmPassword = AuthRegisterConfirmPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException(_localization["AuthErrorEmailRequired"]);
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordRequired"]);
        }

        if (string.IsNullOrWhiteSpace(confirmPassword))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordConfirmRequired"]);
        }

        if (!MeetsPasswordPolicy(password))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordPolicy"]);
        }

        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordMismatch"]);
        }

        var response = await _authApiService.RegisterAsync(email, password, _localization.GetApiLocale());
        _pendingVerificationEmail = response.Email;
        _authScreen = AuthScreen.VerifyEmail;
        AuthSignInEmailTextBox.Text = response.Email;
        AuthRegisterEmailTextBox.Text = response.Email;
        ClearAuthSensitiveInputs();
        ShowAuthMessage(
            _localization.Format("AuthVerificationSentMessage", response.Email),
            isError: false);
        AppendLog($"Verification code requested for {response.Email}.");
        UpdateUiState();
    }

    private async Task SubmitVerifyEmailAsync()
    {
        if (string.IsNullOrWhiteSpace(_pendingVerificationEmail))
        {
            throw new InvalidOperationException(_localization["AuthErrorVerificationEmailMissing"]);
        }

        var code = AuthVerificationCodeTextBox.Text.Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            throw new InvalidOperationException(_localization["AuthErrorCodeRequired"]);
        }

        // The hardware id and device name are sent with the code. The returned session is applied
        // at once, so a correct code also signs the user in.
        var session = await _authApiService.VerifyEmailAsync(
            _pendingVerificationEmail,
            code,
            GetCurrentHardwareId(),
            GetCurrentDeviceName());

        await ApplyAuthenticatedSessionAsync(session, refreshProfiles: true);
        AppendLog($"Email verified and signed in as {session.User.Email}.");
    }

    private async Task ResendVerificationCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(_pendingVerificationEmail))
        {
            throw new InvalidOperationException(_localization["AuthErrorVerificationEmailMissing"]);
        }

        await _authApiService.ResendVerificationCodeAsync(_pendingVerificationEmail, _localization.GetApiLocale());
        ShowAuthMessage(
            _localization.Format("AuthVerificationSentMessage", _pendingVerificationEmail),
            isError: false);
        AppendLog($"Verification code re-sent to {_pendingVerificationEmail}.");
    }

    /// <summary>
    /// The email and refresh token are captured before ResetSignedOutStateAsync runs, so the logout
    /// call and the final log line use the values of the session being ended. Local state is reset
    /// first, and the server logout follows.
    /// </summary>
    private async Task SignOutAsync()
    {
        var signedInEmail = _authSession?.User.Email;
        var refreshToken = _authSession?.RefreshToken;

        await ResetSignedOutStateAsync(
            signedInEmail,
            _localization["AuthSignedOutMessage"],
            isError: false);

        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            try
            {
                await _authApiService.LogoutAsync(refreshToken);
            }
            catch (AuthApiException ex)
            {
                // Best-effort: the local session has already been cleared, so a revocation
                // failure must not block the user from signing out.
                AppendLog($"Account logout API warning: {ex.Message}");
            }
        }

        if (!string.IsNullOrWhiteSpace(signedInEmail))
        {
            AppendLog($"Signed out {signedInEmail}.");
        }
    }

    /// <summary>
    /// When signed in, the whole overlay is hidden. When signed out, at most one screen panel is
    /// shown, the one matching _authScreen, and the mode selector appears only on SignIn and
    /// Register.
    /// </summary>
    private void UpdateAuthUi()
    {
        var signedIn = HasAuthenticatedSession();
        var showAuthFlow = !signedIn;
        var showModeSelector = showAuthFlow
            && (_authScreen == AuthScreen.SignIn || _authScreen == AuthScreen.Register);

        AuthOverlay.Visibility = showAuthFlow ? Visibility.Visible : Visibility.Collapsed;
        AuthModeSelectorPanel.Visibility = showModeSelector ? Visibility.Visible : Visibility.Collapsed;
        AuthSignInPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.SignIn
            ? Visibility.Visible : Visibility.Collapsed;
        AuthSignInCodePanel.Visibility = showAuthFlow && _authScreen == AuthScreen.SignInCode
            ? Visibility.Visible : Visibility.Collapsed;
        AuthSignInTotpPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.SignInTotp
            ? Visibility.Visible : Visibility.Collapsed;
        AuthRegisterPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.Register
            ? Visibility.Visible : Visibility.Collapsed;
        AuthVerifyPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.VerifyEmail
            ? Visibility.Visible : Visibility.Collapsed;
        AuthMemberJoinPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.MemberJoin
            ? Visibility.Visible : Visibility.Collapsed;
        AuthForgotPasswordRequestPanel.Visibility = showAuthFlow && _authScreen == AuthScreen.ForgotPasswordRequest
            ? Visibility.Visible : Visibility.Collapsed;
        AuthForgotPasswordCompletePanel.Visibility = showAuthFlow && _authScreen == AuthScreen.ForgotPasswordComplete
            ? Visibility.Visible : Visibility.Collapsed;

        // Any screen not listed, including SignIn, falls back to the sign-in title and
        // description.
        AuthTitleTextBlock.Text = _authScreen switch
        {
            AuthScreen.SignInCode => _localization["AuthSignInCodeTitle"],
            AuthScreen.SignInTotp => _localization["AuthSignInTotpTitle"],
            AuthScreen.Register => _localization["AuthRegisterTitle"],
            AuthScreen.VerifyEmail => _localization["AuthVerifyTitle"],
            AuthScreen.MemberJoin => _localization["AuthMemberJoinTitle"],
            AuthScreen.ForgotPasswordRequest => _localization["AuthForgotPasswordTitle"],
            AuthScreen.ForgotPasswordComplete => _localization["AuthResetPasswordTitle"],
            _ => _localization["AuthSignInTitle"]
        };

        // SignInCode, VerifyEmail and ForgotPasswordComplete format their description with the
        // pending email of their own flow.
        AuthDescriptionTextBlock.Text = _authScreen switch
        {
            AuthScreen.SignInCode => _localization.Format("AuthSignInCodeDescription", _pendingAdminLoginEmail),
            AuthScreen.SignInTotp => _localization["AuthSignInTotpDescription"],
            AuthScreen.Register => _localization["AuthRegisterDescription"],
            AuthScreen.VerifyEmail => _localization.Format("AuthVerifyDescription", _pendingVerificationEmail),
            AuthScreen.MemberJoin => _localization["AuthMemberJoinDescription"],
            AuthScreen.ForgotPasswordRequest => _localization["AuthForgotPasswordDescription"],
            AuthScreen.ForgotPasswordComplete => _localization.Format("AuthResetPasswordCodeDescription", _pendingPasswordResetEmail),
            _ => _localization["AuthSignInDescription"]
        };

        ApplySegmentedButtonVisual(AuthSignInModeButton, _authScreen == AuthScreen.SignIn);
        ApplySegmentedButtonVisual(AuthRegisterModeButton, _authScreen == AuthScreen.Register);

        // The info bar shows only while signed out and only with a non-blank message. Its title
        // and severity follow _authStatusIsError.
        var showAuthMessage = showAuthFlow && !string.IsNullOrWhiteSpace(_authStatusMessage);
        AuthInfoBar.Title = _authStatusIsError ? _localization["ErrorTitle"] : _localization["AuthInfoTitle"];
        AuthInfoBar.Message = _authStatusMessage;
        AuthInfoBar.Severity = _authStatusIsError ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
        AuthInfoBar.IsOpen = showAuthMessage;
        AuthInfoBar.Visibility = showAuthMessage ? Visibility.Visible : Visibility.Collapsed;

        AuthVerifyEmailTextBlock.Text = _pendingVerificationEmail;

        // Every auth action is disabled while _isBusy, so no second request can be started
        // mid-call.
        AuthSignInButton.IsEnabled = !_isBusy;
        AuthForgotPasswordButton.IsEnabled = !_isBusy;
        AuthMemberJoinButton.IsEnabled = !_isBusy;
        AuthSignInCodeButton.IsEnabled = !_isBusy;
        AuthSignInCodeBackButton.IsEnabled = !_isBusy;
        AuthSignInTotpButton.IsEnabled = !_isBusy;
        AuthSignInTotpBackButton.IsEnabled = !_isBusy;
        AuthRegisterButton.IsEnabled = !_isBusy;
        AuthVerifyButton.IsEnabled = !_isBusy;
        // Resend on the verify screen also needs a pending email, the same condition that
        // ResendVerificationCodeAsync throws on.
        AuthResendCodeButton.IsEnabled = !_isBusy && _authScreen == AuthScreen.VerifyEmail
            && !string.IsNullOrWhiteSpace(_pendingVerificationEmail);
        AuthVerifyBackButton.IsEnabled = !_isBusy;
        AuthMemberJoinActionButton.IsEnabled = !_isBusy;
        AuthMemberJoinBackButton.IsEnabled = !_isBusy;
        AuthForgotPasswordRequestButton.IsEnabled = !_isBusy;
        AuthForgotPasswordRequestBackButton.IsEnabled = !_isBusy;
        AuthForgotPasswordCompleteButton.IsEnabled = !_isBusy;
        AuthForgotPasswordResendButton.IsEnabled = !_isBusy;
        AuthForgotPasswordCompleteBackButton.IsEnabled = !_isBusy;
        AuthLanguageComboBox.IsEnabled = !_isBusy;
        // The reset second-factor hint and box depend only on the pending reset flag, not on the
        // current screen.
        AuthForgotPasswordTotpHintTextBlock.Visibility = _pendingPasswordResetRequiresTwoFactor
            ? Visibility.Visible : Visibility.Collapsed;
        AuthForgotPasswordTotpCodeTextBox.Visibility = _pendingPasswordResetRequiresTwoFactor
            ? Visibility.Visible : Visibility.Collapsed;

        // Each auth refresh also refreshes the account section.
        UpdateAccountUi();
    }

    /// <summary>
    /// When signed out, this clears the account fields, disables the account actions and forgets
    /// the effective region, so the next sign-in seeds the region again from that user's profile.
    /// </summary>
    private void UpdateAccountUi()
    {
        var signedIn = HasAuthenticatedSession();
        AccountSectionBorder.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        if (!signedIn)
        {
            AccountEmailValueTextBlock.Text = string.Empty;
            AccountDeviceValueTextBlock.Text = string.Empty;
            AccountSubscriptionValueTextBlock.Text = string.Empty;
            AccountAdminActionsPanel.Visibility = Visibility.Collapsed;
            AccountRegionPanel.Visibility = Visibility.Collapsed;
            AccountDangerZonePanel.Visibility = Visibility.Collapsed;
            _effectiveRegion = null;
            _effectiveRegionPinnedUntilUtc = DateTimeOffset.MinValue;
            AccountInviteDeviceActionButton.IsEnabled = false;
            AccountChangeEmailActionButton.IsEnabled = false;
            AccountTwoFactorActionButton.IsEnabled = false;
            AccountDeleteActionButton.IsEnabled = false;
            SignOutButton.IsEnabled = false;
            UpdateSubscriptionManagementUi();
            return;
        }

        var user = _authSession.User;
        AccountEmailValueTextBlock.Text = user.Email;
        // With a device limit the text is connected/limit, so 2 connected with a limit of 5 gives
        // "2/5". Without a limit it is just the connected count, formatted in the current culture.
        AccountDeviceValueTextBlock.Text = user.DeviceLimit is int deviceLimit
            ? $"{user.ConnectedDevicesCount}/{deviceLimit}"
            : user.ConnectedDevicesCount.ToString(CultureInfo.CurrentCulture);
        AccountSubscriptionValueTextBlock.Text = GetSubscriptionExpiryValueText(user);

        // Admin panels and admin actions depend on IsAdminDevice, while sign-out needs only a
        // session.
        var isAdmin = user.IsAdminDevice;
        AccountAdminActionsPanel.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        AccountRegionPanel.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        AccountDangerZonePanel.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        AccountDeleteActionButton.IsEnabled = isAdmin && !_isBusy;

        // ??= seeds the region from the profile only when none is held, so a region set while
        // signed in is not overwritten on later refreshes. A pending selection that has not been
        // applied yet takes precedence in the selector.
        _effectiveRegion ??= user.Region;
        SyncAccountRegionSelection(_pendingRegionSelection ?? _effectiveRegion);

        AccountInviteDeviceActionButton.IsEnabled = isAdmin && !_isBusy;
        AccountChangeEmailActionButton.IsEnabled = isAdmin && !_isBusy;
        AccountTwoFactorActionButton.IsEnabled = isAdmin && !_isBusy;
        AccountTwoFactorActionButton.Content = user.TwoFactorEnabled
            ? _localization["AccountTwoFactorDisableButton"]
            : _localization["AccountTwoFactorEnableButton"];
        SignOutButton.IsEnabled = !_isBusy;

        UpdateSubscriptionManagementUi();
    }

    /// <summary>
    /// With no expiry date this returns the localized no-expiry text. Otherwise it returns the date
    /// in local time with the short "g" pattern, followed by the days-left text from
    /// BuildSubscriptionDaysLeftText.
    /// </summary>
    private string GetSubscriptionExpiryValueText(AuthUserProfile user)
    {
        return user.SubscriptionExpiresAt is null
            ? _localization["AccountSubscriptionNoExpiryValue"]
            : $"{user.SubscriptionExpiresAt.Value.ToLocalTime():g} {BuildSubscriptionDaysLeftText(user.SubscriptionExpiresAt.Value)}";
    }

    /// <summary>
    /// A null message becomes empty, and the error flag is kept only for a non-blank message, so an
    /// empty error never shows as one. Unlike ClearAuthMessage, this method redraws the overlay
    /// itself.
    /// </summary>
    private void ShowAuthMessage(string message, bool isError)
    {
        _authStatusMessage = message?.Trim() ?? string.Empty;
        _authStatusIsError = isError && !string.IsNullOrWhiteSpace(_authStatusMessage);
        UpdateAuthUi();
    }

    private void ClearAuthMessage()
    {
        _authStatusMessage = string.Empty;
        _authStatusIsError = false;
    }

    /// <summary>
    /// Wipes every password / OTP / recovery-code field. Call this the moment any wizard
    /// step that moved past its secret succeeds — otherwise a sensitive value may linger in
    /// the shared input controls after the user has gone forward or back.
    /// </summary>
    private void ClearAuthSensitiveInputs()
    {
        // Email boxes are not touched, so an address typed by the user or returned by the server
        // carries across screens.
        AuthSignInPasswordBox.Password = string.Empty;
        AuthSignInCodeTextBox.Text = string.Empty;
        AuthSignInTotpCodeTextBox.Text = string.Empty;
        AuthRegisterPasswordBox.Password = string.Empty;
        AuthRegisterConfirmPasswordBox.Password = string.Empty;
        AuthVerificationCodeTextBox.Text = string.Empty;
        AuthForgotPasswordCodeTextBox.Text = string.Empty;
        AuthForgotPasswordNewPasswordBox.Password = string.Empty;
        AuthForgotPasswordConfirmPasswordBox.Password = string.Empty;
        AuthForgotPasswordTotpCodeTextBox.Text = string.Empty;
    }
}
