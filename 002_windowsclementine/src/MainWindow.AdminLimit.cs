/*
 * Handles the server's report that the account already has too many admin devices, both during
 * admin sign-in and during subscription device promotion. In each case the user picks an existing
 * admin device and chooses to demote it or kick it. Both paths build the same combo box dialog and
 * show it through ShowDialogAsync, which uses a shared gate so only one dialog is shown at a time.
 * The chosen device id and action then go to the auth API. PersistSubscriptionAdminStateAsync
 * folds a subscription summary into the in-memory session and saves it, and the rest of the file
 * declares enums, native structs and a window procedure delegate for the partial class.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using windows_clementine.Models;
using windows_clementine.Services;
using WinRT;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace windows_clementine
{
    public sealed partial class MainWindow : Window
    {
        private enum AutoFailoverUiStage
        {
            Idle,
            Switching
        }

        /// <summary>
        /// Resolves the admin sign-in limit. The response must carry status "admin_limit_reached"
        /// (case-insensitive) and at least one admin device, otherwise this throws the localized
        /// unexpected-API error. Choosing Later shows an error message and returns without any API
        /// call, so the user stays signed out.
        /// </summary>
        private async Task HandleAdminLoginLimitResponseAsync(AdminLoginCompleteResponse response)
        {
            if (!string.Equals(response.Status, "admin_limit_reached", StringComparison.OrdinalIgnoreCase) ||
                response.AdminDevices.Count == 0)
            {
                throw new InvalidOperationException(_localization["AuthErrorApiUnexpected"]);
            }

            // SelectedIndex 0 is always valid here because the guard above rejects an empty device
            // list.
            var comboBox = new ComboBox
            {
                ItemsSource = response.AdminDevices.Select(CreateAdminLimitDeviceComboItem).ToList(),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var dialog = new ContentDialog
            {
                XamlRoot = RootLayout.XamlRoot,
                Title = _localization["AuthAdminLimitTitle"],
                Content = comboBox,
                PrimaryButtonText = _localization["AuthDemoteButton"],
                SecondaryButtonText = _localization["AuthKickButton"],
                CloseButtonText = _localization["ButtonLater"],
                DefaultButton = ContentDialogButton.Primary
            };
            // Both action buttons are enabled only while the selected item has a non-blank string
            // Tag. The direct call below sets the initial state, because the handler is attached
            // after SelectedIndex was already set.
            void ApplyAdminLimitDeviceSelection() => dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled =
                !string.IsNullOrWhiteSpace((comboBox.SelectedItem as ComboBoxItem)?.Tag as string);
            comboBox.SelectionChanged += (_, _) => ApplyAdminLimitDeviceSelection();
            ApplyAdminLimitDeviceSelection();

            var result = await ShowDialogAsync(dialog);
            // None means the close button (Later) or any other dismissal, not a demote or kick
            // choice.
            if (result == ContentDialogResult.None)
            {
                ShowAuthMessage(_localization["AuthAdminLimitMessage"], isError: true);
                return;
            }

            // The selection is read again after the dialog closes. A blank tag throws rather than
            // sending an empty device id to the server.
            var selectedTag = (comboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(selectedTag))
            {
                throw new InvalidOperationException(_localization["AuthErrorApiUnexpected"]);
            }

            // Primary maps to "demote". The only other result that reaches this line is Secondary,
            // which maps to "kick".
            var action = result == ContentDialogResult.Primary ? "demote" : "kick";
            // The challenge id from this response takes precedence, and the pending challenge id
            // stored on the window is the fallback when the response has none.
            var finalResponse = await _authApiService.ResolveAdminLoginLimitAsync(
                response.ChallengeId ?? _pendingAdminLoginChallengeId,
                selectedTag,
                action);
            // Only an authenticated response is accepted. Success builds a session, applies it
            // with a profile refresh, then logs the email.
            if (!IsAuthenticatedAdminLoginResponse(finalResponse))
            {
                throw new InvalidOperationException(_localization["AuthErrorApiUnexpected"]);
            }

            var resolvedSession = BuildSessionFromAdminLoginResponse(finalResponse);
            await ApplyAuthenticatedSessionAsync(resolvedSession, refreshProfiles: true);
            AppendLog($"Signed in as {resolvedSession.User.Email}.");
        }

        /// <summary>
        /// Subscription-side version of the same choice, but it never throws on its own. It returns
        /// the original response unchanged when no admin devices are listed, when Later is chosen
        /// (after showing a message), or when the selection has no tag. Otherwise it returns the
        /// API result of promoting deviceId with the chosen admin device and action.
        /// </summary>
        private async Task<DeviceAdminActionResponse> HandleSubscriptionAdminLimitResponseAsync(string accessToken, string deviceId, DeviceAdminActionResponse response)
        {
            if (response.AdminDevices.Count == 0)
            {
                return response;
            }

            var comboBox = new ComboBox
            {
                ItemsSource = response.AdminDevices.Select(CreateAdminLimitDeviceComboItem).ToList(),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var dialog = new ContentDialog
            {
                XamlRoot = RootLayout.XamlRoot,
                Title = _localization["AuthAdminLimitTitle"],
                Content = comboBox,
                PrimaryButtonText = _localization["AuthDemoteButton"],
                SecondaryButtonText = _localization["AuthKickButton"],
                CloseButtonText = _localization["ButtonLater"],
                DefaultButton = ContentDialogButton.Primary
            };
            void ApplyAdminLimitDeviceSelection() => dialog.IsPrimaryButtonEnabled = dialog.IsSecondaryButtonEnabled =
                !string.IsNullOrWhiteSpace((comboBox.SelectedItem as ComboBoxItem)?.Tag as string);
            comboBox.SelectionChanged += (_, _) => ApplyAdminLimitDeviceSelection();
            ApplyAdminLimitDeviceSelection();

            var result = await ShowDialogAsync(dialog);
            if (result == ContentDialogResult.None)
            {
                ShowSubscriptionMessage(_localization["AuthAdminLimitMessage"], isError: true);
                return response;
            }

            var selectedAdminDeviceId = (comboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(selectedAdminDeviceId))
            {
                return response;
            }

            return await _authApiService.PromoteManagedDeviceAsync(
                accessToken,
                deviceId,
                selectedAdminDeviceId,
                result == ContentDialogResult.Primary ? "demote" : "kick");
        }

        /// <summary>
        /// The gate makes callers wait their turn, so a second ContentDialog is never opened while
        /// another is showing. Releasing in finally keeps the gate usable even if ShowAsync throws.
        /// </summary>
        private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
        {
            // ConfigureAwait(true) resumes on the UI context, which ShowAsync needs.
            await _dialogGate.WaitAsync().ConfigureAwait(true);

            try
            {
                return await dialog.ShowAsync();
            }
            finally
            {
                _dialogGate.Release();
            }
        }

        /// <summary>
        /// Does nothing when there is no current session.
        /// </summary>
        private async Task PersistSubscriptionAdminStateAsync(SubscriptionSummaryResponse summary)
        {
            if (_authSession is not null)
            {
                // The current device is the one flagged IsCurrent, otherwise the first listed
                // device, otherwise null. With no devices, every device-derived field below keeps
                // its previous session value.
                var currentDevice = summary.Devices.FirstOrDefault(device => device.IsCurrent) ?? summary.Devices.FirstOrDefault();
                // Identity and security fields are copied from the existing user, and subscription
                // fields come from the summary. For example, if the current device has Role null,
                // IsAdminDevice keeps the old value even though the device's own IsAdmin exists.
                var updatedUser = new AuthUserProfile
                {
                    Id = _authSession.User.Id,
                    Email = _authSession.User.Email,
                    CreatedAt = _authSession.User.CreatedAt,
                    EmailVerifiedAt = _authSession.User.EmailVerifiedAt,
                    VpnUserId = _authSession.User.VpnUserId,
                    VpnUsername = _authSession.User.VpnUsername,
                    SubscriptionExpiresAt = summary.CurrentPeriodEnd,
                    SubscriptionStatus = summary.Status,
                    CurrentDeviceId = summary.CurrentDeviceId,
                    CurrentDeviceRole = currentDevice?.Role ?? _authSession.User.CurrentDeviceRole,
                    IsAdminDevice = currentDevice?.Role is null ? _authSession.User.IsAdminDevice : currentDevice.IsAdmin,
                    TwoFactorEnabled = _authSession.User.TwoFactorEnabled,
                    ConnectedDevicesCount = summary.ConnectedDevicesCount,
                    DeviceLimit = summary.CurrentDeviceLimit,
                    ConnectedDevices = summary.Devices,
                    ClientHwidBoundAt = currentDevice?.BoundAt ?? _authSession.User.ClientHwidBoundAt,
                    ClientDeviceName = currentDevice?.DeviceName ?? _authSession.User.ClientDeviceName
                };

                // The record copy replaces the stored session and stamps SavedAtUtc, and this
                // happens before persisting.
                _authSession = _authSession with
                {
                    User = updatedUser,
                    SavedAtUtc = DateTimeOffset.UtcNow
                };

                await _authSessionManager.PersistCurrentSessionAsync();
            }
        }

        private enum AuthScreen
        {
            SignIn,
            SignInCode,
            SignInTotp,
            Register,
            VerifyEmail,
            MemberJoin,
            ForgotPasswordRequest,
            ForgotPasswordComplete
        }

        /// <summary>
        /// The fields are in the order of the Win32 MINMAXINFO structure so the layout matches when
        /// marshaled; reordering them breaks that match.
        /// </summary>
        private struct MinMaxInfo
        {
            public NativePoint ptReserved;
            public NativePoint ptMaxSize;
            public NativePoint ptMaxPosition;
            public NativePoint ptMinTrackSize;
            public NativePoint ptMaxTrackSize;
        }

        /// <summary>
        /// Two 32-bit integers, matching the Win32 POINT layout used by MinMaxInfo.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private enum PrimaryActionKind
        {
            Connect,
            Disconnect,
            Retry
        }

        private enum ShellSection
        {
            Auto,
            Manual,
            Account,
            AppSettings,
            Support
        }

        private enum SubscriptionDevicePlatformKind
        {
            Unknown,
            Windows,
            Android,
            IOS
        }

        /// <summary>
        /// Records whether the subscription device list shown after a refresh problem is the last
        /// known copy or whether no saved list exists.
        /// </summary>
        private enum SubscriptionRefreshWarningKind
        {
            None,
            UsingLastKnownList,
            NoSavedList
        }

        /// <summary>
        /// Pointer-sized nint parameters and return value match the native window procedure
        /// signature on both 32-bit and 64-bit processes.
        /// </summary>
        private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
    }
}
