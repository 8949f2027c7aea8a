/*
 * Drives the account security and session lifecycle of the main window: changing the sign-in
 * email, turning two-factor authentication on and off, restoring a saved session at startup,
 * applying a newly issued session and resetting to a signed-out state. The dialog flows share one
 * pattern: collect input in a ContentDialog, get an access token through
 * EnsureValidAdminAccessTokenAsync, call _authApiService while SetBusy is on, then persist the
 * returned user with PersistUpdatedUserAsync. State lives in _authSession plus a set of _pending*
 * fields that describe a sign-in or password reset in progress. ApplyAuthenticatedSessionAsync and
 * ResetSignedOutStateAsync both clear those fields, so a stale challenge does not outlive a
 * session change. API failures inside dialogs go to HandleSubscriptionApiExceptionAsync, while
 * RunAuthActionAsync reports failures of the actions it runs in the auth panel.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// The email change has two steps. The first dialog sends the new address, the current password
    /// and, for two-factor accounts, a second-factor code; the server answers with a challenge id
    /// and the pending address. A second dialog then collects the emailed code that completes the
    /// change. Cancelling either dialog returns without calling the completion endpoint.
    /// </summary>
    private async Task ShowChangeEmailDialogAsync()
    {
        AuthUserProfile? currentUser = _authSession?.User;
        // Without a signed-in user there is no TwoFactorEnabled flag to decide the form layout, so
        // the flow exits silently.
        if (currentUser is null)
        {
            return;
        }

        TextBox newEmailBox = new()
        {
            Header = _localization["SecurityNewEmailLabel"],
            PlaceholderText = "you@example.com"
        };

        PasswordBox passwordBox = new()
        {
            Header = _localization["SecurityCurrentPasswordLabel"]
        };

        StackPanel dialogPanel = new()
        {
            Spacing = 10
        };
        dialogPanel.Children.Add(newEmailBox);
        dialogPanel.Children.Add(passwordBox);

        // The second-factor box exists only for two-factor accounts and stays null otherwise,
        // which is why its text is read through ?. further down.
        TextBox? secondFactorBox = null;
        if (currentUser.TwoFactorEnabled)
        {
            secondFactorBox = new TextBox
            {
                Header = _localization["SecuritySecondFactorCodeLabel"]
            };
            dialogPanel.Children.Add(secondFactorBox);
        }

        ContentDialog dialog = new()
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SecurityChangeEmailTitle"],
            Content = dialogPanel,
            PrimaryButtonText = _localization["SecuritySendCodeButton"],
            CloseButtonText = _localization["ButtonLater"],
            DefaultButton = ContentDialogButton.Primary
        };

        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // The token is requested only after the user confirms, so cancelling costs no network
        // call. A null or blank token ends the flow without a message here.
        string? accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        (string? TotpCode, string? RecoveryCode) secondFactorInputCurrent;
        // ResolveSecondFactorInput throws InvalidOperationException on input it rejects; that
        // message is shown as-is and nothing is sent. Accounts without two-factor send (null,
        // null).
        try
        {
            secondFactorInputCurrent = currentUser.TwoFactorEnabled
                ? ResolveSecondFactorInput(secondFactorBox?.Text ?? string.Empty)
                : (null, null);
        }
        catch (InvalidOperationException exception)
        {
            await ShowMessageAsync(_localization["SecurityChangeEmailTitle"], exception.Message);
            return;
        }

        // The finally below turns the busy state off on every exit, including exceptions other
        // than AuthApiException that propagate out of this method.
        SetBusy(true, _localization["SecuritySendingEmailChangeCodeStatus"]);
        PendingEmailChangeResponse pendingResponse;
        try
        {
            // The email is trimmed but the password is passed exactly as typed, so leading or
            // trailing spaces stay part of it.
            pendingResponse = await _authApiService.StartEmailChangeAsync(
                accessToken,
                newEmailBox.Text.Trim(),
                passwordBox.Password,
                secondFactorInputCurrent.TotpCode,
                secondFactorInputCurrent.RecoveryCode,
                CancellationToken.None);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, true);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        TextBox codeBox = new()
        {
            Header = _localization["AuthVerificationCodeLabel"],
            PlaceholderText = _localization["AuthVerificationCodePlaceholder"]
        };

        StackPanel verificationPanel = new()
        {
            Spacing = 10
        };
        // The message shows the server's NextEmail value rather than the raw text typed into the
        // box.
        verificationPanel.Children.Add(new TextBlock
        {
            Text = _localization.Format("SecurityEmailChangeCodeMessage", pendingResponse.NextEmail),
            TextWrapping = TextWrapping.WrapWholeWords
        });
        verificationPanel.Children.Add(codeBox);

        ContentDialog verificationDialog = new()
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SecurityEmailChangeCodeTitle"],
            Content = verificationPanel,
            PrimaryButtonText = _localization["AuthVerifyButton"],
            CloseButtonText = _localization["ButtonLater"],
            DefaultButton = ContentDialogButton.Primary
        };

        if (await ShowDialogAsync(verificationDialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // The token is fetched again because the user may spend a long time waiting for the email
        // before confirming. A token taken in the first step could no longer be current by then.
        accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        SetBusy(true, _localization["SecurityCompletingEmailChangeStatus"]);
        AuthUserEnvelopeResponse completedResponse;
        try
        {
            // ChallengeId ties the code to the pending request from the first step. Persisting
            // sits inside the same try, so an AuthApiException from either call is handled the
            // same way and the local user only changes after the server accepts the code.
            completedResponse = await _authApiService.CompleteEmailChangeAsync(
                accessToken,
                pendingResponse.ChallengeId,
                codeBox.Text.Trim(),
                CancellationToken.None);
            await PersistUpdatedUserAsync(completedResponse.User, false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, true);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        // This line is reached only on success, because every catch path returns.
        await ShowMessageAsync(
            _localization["SecurityChangeEmailTitle"],
            _localization.Format("SecurityEmailChangedMessage", completedResponse.User.Email));
    }

    /// <summary>
    /// Enabling two-factor runs in three stages. The server issues a secret and an otpauth URI. The
    /// user scans the QR image or copies the secret, then enters a generated code. After
    /// confirmation, the server's recovery codes are shown in a final dialog.
    /// </summary>
    private async Task ShowEnableTwoFactorDialogAsync()
    {
        string? accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        SetBusy(true, _localization["SecurityStartingTwoFactorStatus"]);
        TwoFactorSetupResponse setupResponse;
        try
        {
            setupResponse = await _authApiService.StartTwoFactorSetupAsync(accessToken, CancellationToken.None);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, true);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        TextBox codeBox = new()
        {
            Header = _localization["SecurityTotpCodeLabel"],
            PlaceholderText = "123456"
        };

        // CreateQrCodeImageAsync can return null. The dialog then offers only the text secret and
        // its copy button.
        ImageSource? qrCodeImage = await CreateQrCodeImageAsync(setupResponse.OtpAuthUri);
        StackPanel dialogPanel = new()
        {
            Spacing = 10
        };
        dialogPanel.Children.Add(new TextBlock
        {
            Text = _localization["SecurityTwoFactorSetupMessage"],
            TextWrapping = TextWrapping.WrapWholeWords
        });

        if (qrCodeImage is not null)
        {
            // The padded white border gives the QR image a fixed white background whatever the app
            // theme.
            dialogPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(14),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image
                {
                    Source = qrCodeImage,
                    Width = 180,
                    Height = 180
                }
            });
        }

        dialogPanel.Children.Add(new TextBox
        {
            Text = setupResponse.Secret,
            IsReadOnly = true,
            Header = _localization["SecurityTwoFactorSecretLabel"]
        });
        // Add "Copy key" button for the TOTP secret so users can paste it into an authenticator app
        dialogPanel.Children.Add(CreateClipboardCopyButton(
            _localization["AboutEmailCopyButton"], setupResponse.Secret));
        dialogPanel.Children.Add(codeBox);

        ContentDialog setupDialog = new()
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SecurityTwoFactorSetupTitle"],
            Content = dialogPanel,
            PrimaryButtonText = _localization["SecurityConfirmButton"],
            CloseButtonText = _localization["ButtonLater"],
            DefaultButton = ContentDialogButton.Primary
        };

        if (await ShowDialogAsync(setupDialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // Refreshed for the same reason as in the email change flow: time passes while the user
        // sets up the authenticator app.
        accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        // The confirm step reuses the status text of the starting step.
        SetBusy(true, _localization["SecurityStartingTwoFactorStatus"]);
        TwoFactorConfirmResponse confirmResponse;
        try
        {
            // The user is persisted inside the try, so the local profile changes only once the
            // server accepts the code.
            confirmResponse = await _authApiService.ConfirmTwoFactorSetupAsync(
                accessToken,
                codeBox.Text.Trim(),
                CancellationToken.None);
            await PersistUpdatedUserAsync(confirmResponse.User, false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, true);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        // Codes are joined one per line, so three codes become three lines both in the read-only
        // box and in the copied text.
        string recoveryCodesText = string.Join(Environment.NewLine, confirmResponse.RecoveryCodes);
        StackPanel recoveryPanel = new()
        {
            Spacing = 10
        };
        recoveryPanel.Children.Add(new TextBlock
        {
            Text = _localization["SecurityRecoveryCodesMessage"],
            TextWrapping = TextWrapping.WrapWholeWords
        });
        recoveryPanel.Children.Add(new TextBox
        {
            Text = recoveryCodesText,
            IsReadOnly = true,
            AcceptsReturn = true,
            MinHeight = 180,
            TextWrapping = TextWrapping.Wrap
        });
        // Add "Copy codes" button for recovery codes so users can save them without manual selection
        recoveryPanel.Children.Add(CreateClipboardCopyButton(
            _localization["AccountCopyAllCodesButton"], recoveryCodesText));

        ContentDialog recoveryDialog = new()
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SecurityRecoveryCodesTitle"],
            Content = recoveryPanel,
            CloseButtonText = _localization["DialogOk"]
        };

        // The recovery dialog has only a close button, so its result is ignored and the success
        // message follows however it is closed.
        await ShowDialogAsync(recoveryDialog);
        await ShowMessageAsync(
            _localization["SecurityTwoFactorSetupTitle"],
            _localization["SecurityTwoFactorEnabledMessage"]);
    }

    /// <summary>
    /// Builds a button that copies fixed text to the clipboard. After a copy it shows a
    /// confirmation label and stays disabled for 1.5 seconds, then restores the original label.
    /// </summary>
    private Button CreateClipboardCopyButton(string label, string textToCopy)
    {
        Button copyButton = new()
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        copyButton.Click += async (_, _) =>
        {
            DataPackage package = new();
            package.SetText(textToCopy);
            // Setting IsAllowedInHistory and IsRoamable to false keeps values such as TOTP secrets
            // and recovery codes out of Windows clipboard history and cross-device clipboard sync.
            Clipboard.SetContentWithOptions(package, new ClipboardContentOptions
            {
                IsAllowedInHistory = false,
                IsRoamable = false
            });
            // Flush keeps the data on the clipboard after the application closes.
            Clipboard.Flush();

            copyButton.Content = _localization["AccountCopiedConfirmation"];
            copyButton.IsEnabled = false;

            // The finally restores the label and re-enables the button even if the delay ends with
            // an exception, so the button cannot stay stuck in the copied state.
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(1500));
            }
            finally
            {
                copyButton.Content = label;
                copyButton.IsEnabled = true;
            }
        };

        return copyButton;
    }

    /// <summary>
    /// Disabling two-factor always asks for the current password and a second-factor code. The
    /// email change flow asks for the code only when two-factor is on.
    /// </summary>
    private async Task ShowDisableTwoFactorDialogAsync()
    {
        PasswordBox passwordBox = new()
        {
            Header = _localization["SecurityCurrentPasswordLabel"]
        };

        TextBox secondFactorBox = new()
        {
            Header = _localization["SecuritySecondFactorCodeLabel"]
        };

        StackPanel disablePanel = new()
        {
            Spacing = 10
        };
        disablePanel.Children.Add(passwordBox);
        disablePanel.Children.Add(secondFactorBox);

        ContentDialog disableDialog = new()
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["AccountTwoFactorDisableButton"],
            Content = disablePanel,
            PrimaryButtonText = _localization["SecurityConfirmButton"],
            CloseButtonText = _localization["ButtonLater"],
            DefaultButton = ContentDialogButton.Primary
        };

        if (await ShowDialogAsync(disableDialog) != ContentDialogResult.Primary)
        {
            return;
        }

        string? accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        (string? TotpCode, string? RecoveryCode) secondFactorInput;
        try
        {
            // Invalid second-factor text is reported before SetBusy, so no busy state needs
            // undoing on that path.
            secondFactorInput = ResolveSecondFactorInput(secondFactorBox.Text);
        }
        catch (InvalidOperationException exception)
        {
            await ShowMessageAsync(_localization["AccountTwoFactorDisableButton"], exception.Message);
            return;
        }
        SetBusy(true, _localization["SecurityDisablingTwoFactorStatus"]);
        try
        {
            AuthUserEnvelopeResponse disableResponse = await _authApiService.DisableTwoFactorAsync(
                accessToken,
                passwordBox.Password,
                secondFactorInput.TotpCode,
                secondFactorInput.RecoveryCode,
                CancellationToken.None);
            await PersistUpdatedUserAsync(disableResponse.User, false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, true);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        await ShowMessageAsync(
            _localization["AccountTwoFactorDisableButton"],
            _localization["SecurityTwoFactorDisabledMessage"]);
    }

    /// <summary>
    /// Trims text and maps null, empty or whitespace-only input to null. For example, "  a@b "
    /// becomes "a@b" and "   " becomes null.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
    {
        string? normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// A session counts only once the email is verified. A stored session whose EmailVerifiedAt is
    /// null is treated as not signed in.
    /// </summary>
    private bool HasAuthenticatedSession()
    {
        return _authSession is not null && _authSession.User.EmailVerifiedAt is not null;
    }

    /// <summary>
    /// Admin-device access also needs IsAdminDevice to be true. The == true comparison turns a null
    /// session into false.
    /// </summary>
    private bool HasAdminDeviceSession()
    {
        return HasAuthenticatedSession() && _authSession?.User.IsAdminDevice == true;
    }

    /// <summary>
    /// The status comparison ignores case, so "Expired" and "EXPIRED" both match, while a null
    /// status or a missing session yields false.
    /// </summary>
    private bool IsSubscriptionExpired()
    {
        return _authSession is not null &&
               string.Equals(_authSession.User.SubscriptionStatus, "expired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The account section is shown exactly when the session is a verified admin-device session.
    /// </summary>
    private bool CanShowAccountSection()
    {
        return HasAdminDeviceSession();
    }

    /// <summary>
    /// Returns true when the app ends up keeping a session. The saved snapshot is applied to the UI
    /// at once and then checked against the server. A usable access token is tested by fetching the
    /// current user. Otherwise, or when that fetch fails with a non-transient error, a token
    /// refresh is tried. Errors accepted by ShouldKeepSavedSessionOnRestoreFailure keep the saved
    /// session as it is.
    /// </summary>
    private async Task<bool> TryRestoreAuthSessionAsync()
    {
        AuthSessionSnapshot? storedSession;
        try
        {
            storedSession = await _authSessionManager.LoadStoredSessionAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            // An unreadable store is cleared, so the next start does not hit the same error.
            // Unlike the null case, this path does not run the full signed-out reset.
            AppendLog("Saved account session could not be read: " + exception.Message);
            await _authSessionManager.ClearSessionAsync(CancellationToken.None);
            ShowInitialWindowIfNeeded();
            return false;
        }

        if (storedSession is null)
        {
            await ResetSignedOutStateAsync();
            ShowInitialWindowIfNeeded();
            return false;
        }

        // The snapshot is set before any network call so the window can show the signed-in state
        // immediately, even if validation later signs the user out.
        _authSession = storedSession;
        AppendLog("Loaded saved account session for " + storedSession.User.Email + ".");
        ApplyStaticText();
        UpdateUiState();
        ShowInitialWindowIfNeeded();

        if (HasUsableAccessToken(storedSession))
        {
            try
            {
                AuthUserEnvelopeResponse currentUser = await _authApiService.GetCurrentUserAsync(
                    storedSession.AccessToken,
                    CancellationToken.None);
                await ApplyUpdatedUserProfileAsync(currentUser.User, true, _isConnected);
                AppendLog("Saved account session is still valid. Clementine synced current device access for " + currentUser.User.Email + ".");
                await BootstrapLiveAccountStateAsync();
                StartLiveEventsDelivery();
                return true;
            }
            catch (AuthApiException exception) when (ShouldKeepSavedSessionOnRestoreFailure(exception))
            {
                // A kept session still starts live event delivery but skips
                // BootstrapLiveAccountStateAsync.
                AppendLog("Account API is temporarily unavailable. Clementine kept the saved account session.");
                StartLiveEventsDelivery();
                return true;
            }
            catch (AuthApiException exception)
            {
                // This failure is not final: control falls through to the refresh attempt below.
                AppendLog(
                    "Saved account access token could not sync the current profile: " + exception.Message +
                    ". Clementine will try a token refresh.");
            }
        }

        try
        {
            AuthSessionSnapshot? refreshedSession = await _authSessionManager.RefreshCurrentSessionAsync(CancellationToken.None);
            // A null refresh result is treated as signed out, with no error message shown.
            if (refreshedSession is null)
            {
                await ResetSignedOutStateAsync();
                return false;
            }

            ApplyStaticText();
            UpdateUiState();
            AppendLog("Account session restored from the API for " + refreshedSession.User.Email + ".");
            await BootstrapLiveAccountStateAsync();
            StartLiveEventsDelivery();
            return true;
        }
        catch (AuthApiException exception) when (ShouldKeepSavedSessionOnRestoreFailure(exception))
        {
            AppendLog("Account API is temporarily unavailable. Clementine kept the saved account session.");
            StartLiveEventsDelivery();
            return true;
        }
        catch (AuthApiException exception)
        {
            AppendLog("Saved account session is no longer valid: " + exception.Message);
            // A 401 shows the generic session-expired text, and any other status shows the
            // translated server error. The saved email is passed on so the sign-in fields are
            // prefilled.
            string signedOutMessage = exception.StatusCode == HttpStatusCode.Unauthorized
                ? _localization["AuthSessionExpiredMessage"]
                : _localization.TranslateServerError(exception);
            await ResetSignedOutStateAsync(
                storedSession.User.Email,
                signedOutMessage,
                true);
            return false;
        }
    }

    /// <summary>
    /// Installs a session returned by sign-in. An account switch is detected by comparing user ids.
    /// For example, previous "u1" and new "u2" give isDifferentAccount true. No previous user (null
    /// or empty id) gives false, so a first sign-in does not wipe cached profiles.
    /// </summary>
    private async Task ApplyAuthenticatedSessionAsync(AuthSessionResponse session, bool refreshProfiles)
    {
        string? previousUserId = _authSession?.User.Id;
        bool isDifferentAccount = !string.IsNullOrWhiteSpace(previousUserId) &&
                                  !string.Equals(previousUserId, session.User.Id, StringComparison.Ordinal);

        // The session is stored first. The _pending* fields after it belong to the finished
        // sign-in or reset challenge and are cleared so the auth screens start fresh.
        await _authSessionManager.ApplyAuthenticatedSessionAsync(session, CancellationToken.None);
        ResetSubscriptionManagementState();
        ClearAuthMessage();
        _pendingVerificationEmail = string.Empty;
        _pendingAdminLoginEmail = string.Empty;
        _pendingAdminLoginChallengeId = string.Empty;
        _pendingAdminLoginRequiresTwoFactor = false;
        _pendingAdminLoginTotpOnly = false;
        _pendingPasswordResetEmail = string.Empty;
        _pendingPasswordResetChallengeId = string.Empty;
        _pendingPasswordResetRequiresTwoFactor = false;
        _authScreen = AuthScreen.SignIn;

        if (isDifferentAccount)
        {
            // Another account's profiles, cached subscription payload and last-used profile links
            // must not carry over to the new user.
            ClearProfilesInMemory();
            await _subscriptionService.ClearCachedPayloadAsync(CancellationToken.None);
            _settings.LastSelectedProfileOriginalLink = string.Empty;
            _settings.LastSuccessfulProfileOriginalLink = string.Empty;
            _settings.LastSubscriptionRefreshUtc = null;
            ClearManualSelectionSnapshot();
        }
        else
        {
            // The same account keeps its profiles, but its last refresh time is cleared just as on
            // a switch.
            _settings.LastSubscriptionRefreshUtc = null;
        }

        // Settings are written before the optional profile refresh runs.
        await PersistSettingsSilentlyAsync();

        if (refreshProfiles)
        {
            await RefreshProfilesAsync(false);
        }

        ClearAuthSensitiveInputs();
        SetCurrentView(false);
        UpdateUiState();
        LogSessionUsability("after applying a session");
        await BootstrapLiveAccountStateAsync();
        StartLiveEventsDelivery();
    }

    /// <summary>
    /// Logs whether the current session is usable, together with the email verification state,
    /// subscription status, device role and admin flag of the signed-in user.
    /// </summary>
    private void LogSessionUsability(string context)
    {
        AuthUserProfile? user = _authSession?.User;
        if (user is null)
        {
            AppendLog("Session usability " + context + ": no session at all.");
            return;
        }

        // A user exists at this point, so usable and emailVerified always print the same value.
        AppendLog(
            "Session usability " + context + ": " +
            "usable=" + HasAuthenticatedSession() +
            ", emailVerified=" + user.EmailVerifiedAt.HasValue +
            ", subscriptionStatus='" + user.SubscriptionStatus + "'" +
            ", role='" + user.CurrentDeviceRole + "'" +
            ", admin=" + user.IsAdminDevice + ".");
    }

    /// <summary>
    /// Returns the window to the sign-in screen. An active connection is stopped first with a
    /// sign-out reason. Then pending challenge state, profile selection, startup flags and
    /// notification tracking are reset, and the stored session and cached payload are cleared
    /// before the settings are saved. preserveEmail prefills both the sign-in and registration
    /// email boxes, and message and isError go to ShowAuthMessage.
    /// </summary>
    private async Task ResetSignedOutStateAsync(
        string? preserveEmail = null,
        string? message = null,
        bool isError = false)
    {
        if (_isConnected)
        {
            await StopConnectionInfrastructureAsync(true, _localization["AuthDisconnectedOnSignOut"]);
        }

        _authScreen = AuthScreen.SignIn;
        _pendingVerificationEmail = string.Empty;
        _pendingAdminLoginEmail = string.Empty;
        _pendingAdminLoginChallengeId = string.Empty;
        _pendingAdminLoginRequiresTwoFactor = false;
        _pendingAdminLoginTotpOnly = false;
        _pendingPasswordResetEmail = string.Empty;
        _pendingPasswordResetChallengeId = string.Empty;
        _pendingPasswordResetRequiresTwoFactor = false;
        _settings.LastSelectedProfileOriginalLink = string.Empty;
        _settings.LastSuccessfulProfileOriginalLink = string.Empty;
        _settings.LastSubscriptionRefreshUtc = null;
        ClearManualSelectionSnapshot();
        _lastLoadFailed = false;
        _lastLoadFailureWasOffline = false;
        _startupConnectPendingForNetwork = false;
        _startupConnectFailed = false;
        _startupOfflineNotificationShown = false;
        _startupVpnConflictNotificationShown = false;
        _subscriptionRefreshWarningKind = SubscriptionRefreshWarningKind.None;
        // Clearing the shown-id sets and the baseline flag means ids recorded during this session
        // do not suppress notifications or support messages later.
        _shownNotificationIds.Clear();
        _notificationsBaselined = false;
        _notificationPreferences = null;
        ApplyNotificationPreferencesToUi();
        _shownSupportMessageIds.Clear();
        ResetSubscriptionManagementState();
        ClearProfilesInMemory();
        StopLiveEventsDeliveryAsync();

        await _authSessionManager.ClearSessionAsync(CancellationToken.None);
        await _subscriptionService.ClearCachedPayloadAsync(CancellationToken.None);
        await PersistSettingsSilentlyAsync();

        if (!string.IsNullOrWhiteSpace(preserveEmail))
        {
            AuthSignInEmailTextBox.Text = preserveEmail;
            AuthRegisterEmailTextBox.Text = preserveEmail;
        }

        ClearAuthSensitiveInputs();
        SetCurrentView(false);
        ShowAuthMessage(message, isError);
        UpdateUiState();
    }

    /// <summary>
    /// Serializes auth actions through _actionLock and turns every exception into a log line plus
    /// an error in the auth panel, so no exception escapes to the caller. The finally clears the
    /// busy state and releases the lock on every path, including a validation throw before any API
    /// call.
    /// </summary>
    private async Task RunAuthActionAsync(string busyText, Func<Task> action)
    {
        // A second action waits here until the running one finishes instead of running alongside
        // it.
        await _actionLock.WaitAsync();
        try
        {
            ClearAuthMessage();
            SetBusy(true, busyText);
            await action();
        }
        catch (AuthApiException exception)
        {
            AppendLog("Account API error: " + exception.Message);
            ShowAuthMessage(_localization.TranslateServerError(exception), true);
        }
        catch (InvalidOperationException exception)
        {
            // Validation failures, such as the empty-field checks in SubmitSignInAsync, arrive as
            // InvalidOperationException.
            AppendLog("Account validation error: " + exception.Message);
            ShowAuthMessage(_localization.TranslateServerError(exception), true);
        }
        catch (Exception exception)
        {
            AppendLog("Account flow error: " + exception.Message);
            ShowAuthMessage(_localization.TranslateServerError(exception), true);
        }
        finally
        {
            SetBusy(false);
            _actionLock.Release();
            UpdateUiState();
        }
    }

    /// <summary>
    /// Starts an admin sign-in challenge for this device. An empty email or password throws
    /// InvalidOperationException with a localized message before any request is made.
    /// </summary>
    private async Task SubmitSignInAsync()
    {
        string email = NormalizeEmailInput(AuthSignInEmailTextBox.Text);
        string password = AuthSignInPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException(_localization["AuthErrorEmailRequired"]);
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException(_localization["AuthErrorPasswordRequired"]);
        }

        try
        {
            // The hardware id and device name are sent along with the credentials to identify this
            // machine.
            PendingAdminLoginResponse pendingAdminLogin = await _authApiService.StartAdminLoginAsync(
                email,
                password,
                GetCurrentHardwareId(),
                GetCurrentDeviceName(),
                CancellationToken.None);
            _pendingAdminLoginEmail = pendingAdminLogin.Email;
            _pendingAdminLoginChallengeId = pendingAdminLogin.ChallengeId;
            _pendingAdminLoginRequiresTwoFactor = pendingAdminLogin.RequiresTwoFactor;
            // A verification method of exactly "totp" (case-sensitive) routes to the
            // authenticator-code screen with no message. Any other value routes to the
            // emailed-code screen and says where the code was sent.
            _pendingAdminLoginTotpOnly = pendingAdminLogin.VerificationMethod == "totp";
            _authScreen = _pendingAdminLoginTotpOnly ? AuthScreen.SignInTotp : AuthScreen.SignInCode;
            // The email returned by the server replaces the typed one in both the sign-in and
            // forgot-password boxes.
            AuthSignInEmailTextBox.Text = pendingAdminLogin.Email;
            AuthForgotPasswordEmailTextBox.Text = pendingAdminLogin.Email;
            ClearAuthSensitiveInputs();
            if (_pendingAdminLoginTotpOnly)
            {
                ClearAuthMessage();
            }
            else
            {
                ShowAuthMessage(
                    _localization.Format("AuthVerificationSentMessage", pendingAdminLogin.Email),
                    false);
            }
            UpdateUiState();
        }
        catch (AuthApiException exception)
            when (exception.StatusCode == HttpStatusCode.Forbidden &&
                  exception.Message.Contains("not verified", StringComparison.OrdinalIgnoreCase))
        {
            // A 403 whose message contains "not verified" sends the user to email verification
            // instead of showing an error, and the typed email is remembered for that screen.
            _pendingVerificationEmail = email;
            _authScreen = AuthScreen.VerifyEmail;
            ClearAuthSensitiveInputs();
            ShowAuthMessage(_localization["AuthVerificationPendingMessage"], false);
            UpdateUiState();
        }
    }
}
