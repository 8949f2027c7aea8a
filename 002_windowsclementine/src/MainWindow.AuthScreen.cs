/*
 * Runs the authentication screens and the pool of tunnel nodes handed to the core balancer, and
 * sizes the window at startup. Each button handler returns at once while `_isBusy` is set, then
 * either switches screens through SetAuthScreen or runs a submit method through RunAuthActionAsync
 * with a localized status text. SetAuthScreen decides which pending sign-in, reset and
 * verification state survives a screen change. After a connect, the candidate pool is recorded in
 * `_coreBalancerCandidates`. Polling and failover then read the core's balancer tag, map "proxy-N"
 * back to that pool, and adopt the chosen node into the UI and settings without reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.Win32;
using QRCoder;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Quic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows.Forms;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT.Interop;
using Clementine.Tray;
using windows_clementine.Controls;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;
using UiWindow = Microsoft.UI.Xaml.Window;

namespace windows_clementine;

public sealed partial class MainWindow : UiWindow
{
    /// <summary>
    /// Splits one input box into a TOTP code or a recovery code. The value is trimmed, and a blank
    /// value throws. All-digit input shorter than 6 throws the TOTP error. Exactly 6 digits is a
    /// TOTP code, while longer digit strings and anything with a non-digit are recovery codes. For
    /// example, "123456" gives (123456, null), "12345678" gives (null, "12345678") and "ab12-cd34"
    /// gives (null, "ab12-cd34").
    /// </summary>
    private (string? TotpCode, string? RecoveryCode) ResolveSecondFactorInput(string rawValue)
    {
        var value = rawValue.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(_localization["AuthErrorSecondFactorRequired"]);
        }

        if (value.All(char.IsDigit))
        {
            if (value.Length < 6)
            {
                throw new InvalidOperationException(_localization["AuthErrorTotpRequired"]);
            }

            return value.Length == 6
                ? (value, null)
                : (null, value);
        }

        return (null, value);
    }

    private void ClearProfilesInMemory()
    {
        // The generation counter is bumped before the collections are emptied, and then the
        // selection is cleared through SelectProfile with both flags false.
        _profilesGeneration++;
        _profiles.Clear();
        _serverRows.Clear();
        SelectProfile(null, false, false);
    }

    private string GetCurrentHardwareId()
    {
        return _deviceIdentityService.GetHardwareId();
    }

    private string GetCurrentDeviceName()
    {
        return _deviceIdentityService.GetDeviceName();
    }

    private static string NormalizeEmailInput(string value)
    {
        return value.Trim();
    }

    private static bool MeetsPasswordPolicy(string password)
    {
        // Only the length is checked, within 8 to 128 inclusive: 7 characters fail and 128 pass.
        // There are no character-class rules.
        return password.Length is >= 8 and <= 128;
    }

    /// <summary>
    /// Returns true only when a session exists and the failure is a connectivity failure or an HTTP
    /// 5xx status. A 401 or other 4xx status returns false, and so does a null StatusCode on a
    /// non-connectivity failure, because the relational pattern does not match null.
    /// </summary>
    private bool ShouldKeepSavedSessionOnRestoreFailure(AuthApiException exception)
    {
        if (!HasAuthenticatedSession())
        {
            return false;
        }

        if (exception.IsConnectivityFailure)
        {
            return true;
        }

        return (int?)exception.StatusCode is >= 500 and <= 599;
    }

    private static bool HasUsableAccessToken(AuthSessionSnapshot session)
    {
        return AuthSessionManager.HasUsableAccessToken(session);
    }

    private static bool IsAuthenticatedAdminLoginResponse(AdminLoginCompleteResponse response)
    {
        // The status must equal "authenticated", ignoring case, and both User and Tokens must be
        // non-null. Any other status, such as a challenge, fails this check.
        return string.Equals(response.Status, "authenticated", StringComparison.OrdinalIgnoreCase)
            && response.User != null
            && response.Tokens != null;
    }

    private static AuthSessionResponse BuildSessionFromAdminLoginResponse(AdminLoginCompleteResponse response)
    {
        // Throws rather than returning a partial session, so callers only ever receive a response
        // with both User and Tokens set.
        if (!IsAuthenticatedAdminLoginResponse(response))
        {
            throw new InvalidOperationException("Admin login response does not contain a session.");
        }

        return new AuthSessionResponse
        {
            User = response.User,
            Tokens = response.Tokens
        };
    }

    /// <summary>
    /// The name falls back from DeviceName to DeviceModel to the localized unknown value. The
    /// details part joins only the non-blank OS name and version with a space. For example,
    /// "Laptop", "Windows" and "11" give "Laptop (Windows 11)", and with no OS data the result is
    /// just "Laptop".
    /// </summary>
    private string BuildAdminDeviceLabel(AuthConnectedDevice device)
    {
        var name = !string.IsNullOrWhiteSpace(device.DeviceName)
            ? device.DeviceName
            : !string.IsNullOrWhiteSpace(device.DeviceModel)
                ? device.DeviceModel
                : _localization["AccountUnknownValue"];
        var details = string.Join(" ", new[] { device.DeviceOs, device.OsVersion }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

        return string.IsNullOrWhiteSpace(details)
            ? name
            : $"{name} ({details})";
    }

    /// <summary>
    /// Leaving MemberJoin cancels device pairing. The verification email survives only on
    /// VerifyEmail, the admin login challenge only on SignInCode and SignInTotp, and the
    /// password-reset challenge only on ForgotPasswordComplete. Messages and sensitive inputs are
    /// cleared and the UI refreshed before a MemberJoin pairing claimant is started
    /// fire-and-forget, so pairing starts on an already updated screen.
    /// </summary>
    private void SetAuthScreen(AuthScreen screen)
    {
        if (screen != AuthScreen.MemberJoin)
        {
            CancelDevicePairing();
        }
        _authScreen = screen;
        _pendingVerificationEmail = screen == AuthScreen.VerifyEmail ? _pendingVerificationEmail : string.Empty;
        if (screen is not (AuthScreen.SignInCode or AuthScreen.SignInTotp))
        {
            _pendingAdminLoginEmail = string.Empty;
            _pendingAdminLoginChallengeId = string.Empty;
            _pendingAdminLoginRequiresTwoFactor = false;
            _pendingAdminLoginTotpOnly = false;
        }
        if (screen != AuthScreen.ForgotPasswordComplete)
        {
            _pendingPasswordResetEmail = string.Empty;
            _pendingPasswordResetChallengeId = string.Empty;
            _pendingPasswordResetRequiresTwoFactor = false;
        }

        ClearAuthMessage();
        ClearAuthSensitiveInputs();
        UpdateUiState();

        if (screen == AuthScreen.MemberJoin)
        {
            _ = StartDevicePairingClaimantAsync();
        }
    }

    /// <summary>
    /// Every auth handler follows this pattern: it returns while `_isBusy` is set so that actions
    /// cannot overlap, then passes a localized status text and the submit delegate to
    /// RunAuthActionAsync.
    /// </summary>
    private async void OnAuthSignInClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthSigningInStatus"], SubmitSignInAsync);
    }

    private async void OnAuthRegisterClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthRegisteringStatus"], SubmitRegisterAsync);
    }

    private async void OnAuthVerifyClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthVerifyingStatus"], SubmitVerifyEmailAsync);
    }

    private async void OnAuthResendCodeClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // This resend button and the one on the password-reset completion screen share
        // ResendCurrentAuthCodeAsync.
        await RunAuthActionAsync(_localization["AuthSendingCodeStatus"], ResendCurrentAuthCodeAsync);
    }

    private void OnAuthVerifyBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.SignIn);
    }

    private async void OnAuthSignInCodeClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthVerifyingStatus"], SubmitAdminLoginCodeAsync);
    }

    private void OnAuthSignInCodeBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.SignIn);
    }

    private async void OnAuthSignInTotpClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthSigningInStatus"], SubmitAdminLoginSecondFactorAsync);
    }

    private void OnAuthSignInTotpBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // A TOTP-only flow came straight from SignIn, so it returns there. Otherwise it returns to
        // SignInCode, which is one of the screens where SetAuthScreen keeps the pending admin
        // login challenge.
        SetAuthScreen(_pendingAdminLoginTotpOnly ? AuthScreen.SignIn : AuthScreen.SignInCode);
    }

    private void OnAuthForgotPasswordClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Prefills the reset form with the trimmed sign-in email, so the address does not have to
        // be typed again.
        AuthForgotPasswordEmailTextBox.Text = NormalizeEmailInput(AuthSignInEmailTextBox.Text);
        SetAuthScreen(AuthScreen.ForgotPasswordRequest);
    }

    private void OnAuthMemberJoinClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.MemberJoin);
    }

    private void OnAuthSignInModeButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.SignIn);
    }

    private void OnAuthRegisterModeButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.Register);
    }

    private void OnAuthMemberJoinActionClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Restarts the pairing claimant without changing screens, and the task is discarded.
        _ = StartDevicePairingClaimantAsync();
    }

    private void OnAuthMemberJoinBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.SignIn);
    }

    private async void OnAuthForgotPasswordRequestClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthSendingCodeStatus"], StartPasswordResetAsync);
    }

    private void OnAuthForgotPasswordRequestBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.SignIn);
    }

    private async void OnAuthForgotPasswordCompleteClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthResettingPasswordStatus"], CompletePasswordResetAsync);
    }

    private async void OnAuthForgotPasswordResendClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthSendingCodeStatus"], ResendCurrentAuthCodeAsync);
    }

    private void OnAuthForgotPasswordCompleteBackClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetAuthScreen(AuthScreen.ForgotPasswordRequest);
    }

    private async void OnSignOutButtonClicked(object sender, RoutedEventArgs e)
    {
        // Sign-out is ignored when there is no authenticated session.
        if (_isBusy || !HasAuthenticatedSession())
        {
            return;
        }

        await RunAuthActionAsync(_localization["AuthSigningOutStatus"], SignOutAsync);
    }

    /// <summary>
    /// In Auto mode, all profiles are ordered by the smart-connect service using the last
    /// successful link and the resolved user country code, then capped at MaxCandidates around the
    /// selected profile. Every other mode builds a pool limited to the selected location. Both
    /// paths are logged through LogPool.
    /// </summary>
    private async Task<IReadOnlyList<VlessProfile>> BuildAutoModeCandidatesAsync(VlessProfile selectedProfile, ConnectionMode connectionMode)
    {
        if (connectionMode == ConnectionMode.Auto)
        {
            var ordered = _smartConnectService.OrderProfiles(_profiles, _settings.LastSuccessfulProfileOriginalLink, await TryResolveUserCountryCodeForAutoAsync());
            return LogPool("Auto mode", AutoModeCandidates.Build(selectedProfile, ordered, AutoModeCandidates.MaxCandidates));
        }

        return LogPool($"Location '{selectedProfile.EffectiveLocationKey}'", BuildManualModeCandidates(selectedProfile));
    }

    private IReadOnlyList<VlessProfile> BuildManualModeCandidates(VlessProfile selectedProfile)
    {
        // A specific server chosen manually gives a single-node pool. An automatic pick within a
        // location collects every profile whose location key matches, ignoring case, then orders
        // and caps them.
        if (!IsAutomaticLocationSelection(_settings.ManualSelectionSnapshot))
        {
            return new[] { selectedProfile };
        }

        var locationProfiles = _profiles
            .Where(profile => string.Equals(profile.EffectiveLocationKey, selectedProfile.EffectiveLocationKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return AutoModeCandidates.BuildForLocation(selectedProfile, OrderLocationVariants(locationProfiles), AutoModeCandidates.MaxCandidates);
    }

    private bool IsRunningTunnelPoolSameAs(IReadOnlyList<VlessProfile> pool)
    {
        return LiveTunnelPool.SameNodes(_runningTunnelPool, pool);
    }

    /// <summary>
    /// Logs only pools with more than one node. The "proxy-N" indexes follow list order, which is
    /// the same index ParseProxyTagIndex later maps back, for example "proxy-1=Node B" for the
    /// second entry.
    /// </summary>
    private IReadOnlyList<VlessProfile> LogPool(string what, IReadOnlyList<VlessProfile> candidates)
    {
        if (candidates.Count > 1)
        {
            AppendLog($"{what} hands {candidates.Count} node(s) to the core balancer: {string.Join(", ", candidates.Select((profile, index) => $"proxy-{index}={profile.DisplayName}"))}");
        }

        return candidates;
    }

    private void TrackCoreBalancerCandidates(IReadOnlyList<VlessProfile> candidates)
    {
        // Single-node pools store an empty candidate list, so polling,
        // ReadCoreSelectedProfileAsync and WaitForCoreFailoverAsync all treat them as having no
        // balancer. The running pool is copied with ToArray for later comparison by
        // IsRunningTunnelPoolSameAs.
        _coreBalancerCandidates = candidates.Count > 1 ? candidates : Array.Empty<VlessProfile>();
        _runningTunnelPool = candidates.ToArray();
        _isTunnelActive = true;
    }

    private void ClearCoreBalancerState()
    {
        _coreBalancerCandidates = Array.Empty<VlessProfile>();
        _runningTunnelPool = Array.Empty<VlessProfile>();
        _isTunnelActive = false;
    }

    private void FollowCoreBalancerIfNeeded()
    {
        // Throttles polling: it runs only while connected, with a multi-node pool, with no poll in
        // flight, and after CoreSelectionPollInterval has passed since the last start.
        if (!_isConnected || _coreBalancerCandidates.Count <= 1 || _coreSelectionPollRunning ||
            DateTimeOffset.UtcNow - _lastCoreSelectionPollUtc < CoreSelectionPollInterval)
        {
            return;
        }

        // The timestamp and in-flight flag are set before the task starts. The continuation clears
        // the flag on the default scheduler whether the poll completes or faults.
        _lastCoreSelectionPollUtc = DateTimeOffset.UtcNow;
        _coreSelectionPollRunning = true;
        _ = FollowCoreBalancerSelectionAsync().ContinueWith(_ => _coreSelectionPollRunning = false, TaskScheduler.Default);
    }

    private async Task FollowCoreBalancerSelectionAsync()
    {
        var coreProfile = await ReadCoreSelectedProfileAsync();
        if (coreProfile != null)
        {
            await AdoptCoreSelectedProfileAsync(coreProfile);
        }
    }

    private async Task<VlessProfile?> ReadCoreSelectedProfileAsync()
    {
        // Maps the core's effective balancer tag back to a candidate. A blank tag, an unparsable
        // tag or an out-of-range index gives null. For example, "proxy-2" with three candidates
        // gives the third one, but with two candidates it gives null.
        if (_coreBalancerCandidates.Count <= 1 || !_isConnected)
        {
            return null;
        }

        var selection = await _xrayService!.QueryBalancerSelectionAsync();
        var tag = selection?.EffectiveTag;
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        var index = ParseProxyTagIndex(tag);
        return index >= 0 && index < _coreBalancerCandidates.Count
            ? _coreBalancerCandidates[index]
            : null;
    }

    private async Task AdoptCoreSelectedProfileAsync(VlessProfile profile)
    {
        // Returns without action when the core's node is already the active one, so repeated polls
        // do not re-announce it.
        if (NodeLinkIdentity.SameNode(profile.OriginalLink, _activeProfile?.OriginalLink))
        {
            return;
        }

        AppendLog($"The core moved the tunnel to {profile.DisplayName} without touching the connection.");
        _activeProfile = profile;
        SelectProfile(profile, true, false);
        // The new node becomes the last successful link and is persisted before the banner and
        // recovery bookkeeping run. Connectivity confirmation is reset because the new node has
        // not been verified yet.
        _settings.LastSuccessfulProfileOriginalLink = profile.OriginalLink;
        await PersistSettingsSilentlyAsync();
        RememberAutoConnectedProfile(profile);
        ShowAutoServerSwitchBanner(profile);
        CompleteRecoveryEpisodeRestored(profile);
        InvalidateActivePublicIp();
        _connectionConnectivityConfirmed = false;
        UpdateUiState();
    }

    private void ShowAutoServerSwitchBanner(VlessProfile profile)
    {
        if (AutoServerSwitchInfoBar == null)
        {
            return;
        }

        // The first adopted node only records its location without showing anything. Later, the
        // banner appears only when the location key changes, ignoring case, so a switch within the
        // same location stays silent.
        if (_announcedCoreLocationKey == null)
        {
            _announcedCoreLocationKey = profile.EffectiveLocationKey;
            return;
        }

        if (string.Equals(_announcedCoreLocationKey, profile.EffectiveLocationKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _announcedCoreLocationKey = profile.EffectiveLocationKey;
        AutoServerSwitchCountryFlag.CountryCode = profile.CountryCode;
        AutoServerSwitchTextBlock.Text = _localization.Format("AutoServerSwitchedBanner", ResolveLocationTitle(profile));
        AutoServerSwitchInfoBar.Visibility = Visibility.Visible;
        AutoServerSwitchInfoBar.IsOpen = true;

        // Any earlier timer is stopped before a new one is created, so an old tick cannot hide the
        // new banner early. The tick handler stops and clears its own timer before hiding.
        _autoServerSwitchBannerTimer?.Stop();
        _autoServerSwitchBannerTimer = new DispatcherTimer { Interval = AutoServerSwitchBannerLifetime };
        _autoServerSwitchBannerTimer.Tick += (_, _) =>
        {
            _autoServerSwitchBannerTimer?.Stop();
            _autoServerSwitchBannerTimer = null;
            HideAutoServerSwitchBanner();
        };
        _autoServerSwitchBannerTimer.Start();
    }

    private void HideAutoServerSwitchBanner()
    {
        if (AutoServerSwitchInfoBar == null)
        {
            return;
        }

        AutoServerSwitchInfoBar.IsOpen = false;
        AutoServerSwitchInfoBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns true only when the core moves to a different node within CoreFailoverWaitTimeout. It
    /// returns false for a single-node pool, for a failure within UplinkChangeBlamesTransportWindow
    /// of an uplink change, on disconnect or a disconnect request, and on timeout.
    /// </summary>
    private async Task<bool> WaitForCoreFailoverAsync(VlessProfile failedProfile)
    {
        if (_coreBalancerCandidates.Count <= 1)
        {
            return false;
        }

        if (DateTimeOffset.UtcNow - _lastUplinkChangeUtc < UplinkChangeBlamesTransportWindow)
        {
            AppendLog($"{failedProfile.DisplayName} stopped answering right after an uplink change, so the core's node switch cannot help: the broken part is the transport, not the node. Rebuilding instead of waiting for the core.");
            return false;
        }

        AppendLog($"{failedProfile.DisplayName} is in the pool handed to the core, so the core switches nodes itself. Waiting for it instead of reconnecting.");
        var deadline = DateTimeOffset.UtcNow + CoreFailoverWaitTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            // Each round waits first and then checks the connection state, so a disconnect during
            // the delay ends the wait before the core is queried.
            await Task.Delay(CoreFailoverPollInterval);
            if (!_isConnected || _disconnectRequested)
            {
                return false;
            }

            var coreProfile = await ReadCoreSelectedProfileAsync();
            if (coreProfile != null && !NodeLinkIdentity.SameNode(coreProfile.OriginalLink, failedProfile.OriginalLink))
            {
                await AdoptCoreSelectedProfileAsync(coreProfile);
                return true;
            }
        }

        AppendLog("The core stayed on the failed node past the wait window. Falling back to reconnecting with a new server.");
        return false;
    }

    /// <summary>
    /// Requires a "proxy-" prefix, ignoring case, followed by a non-negative integer. For example,
    /// "proxy-3" gives 3, while "proxy-x", "proxy--1" and "direct" give -1.
    /// </summary>
    private static int ParseProxyTagIndex(string tag)
    {
        if (!tag.StartsWith("proxy-", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        return int.TryParse(tag.Substring("proxy-".Length), out var index) && index >= 0
            ? index
            : -1;
    }

    private void ConfigureWindowChrome()
    {
        Title = _localization["AppWindowTitle"];
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarHost);
        _appWindow!.Closing += OnAppWindowClosing;

        // The work area of the window's display, or of the primary display as a fallback, sets the
        // minimum size first, because the clamps below read `_minimumWindowWidth` and
        // `_minimumWindowHeight`.
        var workArea = DisplayArea.GetFromWindowId(_appWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary)
            .WorkArea;
        UpdateMinimumWindowSize(workArea);

        // Each dimension is a ratio of the work area, raised to the minimum and lowered to the
        // cap. Math.Max keeps the cap from falling below the minimum, since Math.Clamp throws when
        // its minimum exceeds its maximum.
        var width = Math.Clamp(
            (int)(workArea.Width * DefaultWindowWidthRatio),
            _minimumWindowWidth,
            Math.Max(_minimumWindowWidth, DefaultWindowMaxWidth));
        var height = Math.Clamp(
            (int)(workArea.Height * DefaultWindowHeightRatio),
            _minimumWindowHeight,
            Math.Max(_minimumWindowHeight, DefaultWindowMaxHeight));

        _appWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));

        if (_appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = true;
            presenter.IsResizable = true;
        }

        // The icon is set only when its file exists on disk.
        if (File.Exists(AppPaths.AppIconPath))
        {
            _appWindow.SetIcon(AppPaths.AppIconPath);
        }

        // Window theme styling is applied only where title bar customization is supported, and it
        // runs last, after sizing and presenter setup.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        ApplyWindowThemeSafely("window chrome setup");
    }
}
