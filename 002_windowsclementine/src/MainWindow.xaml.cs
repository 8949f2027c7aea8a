/*
 * Sets up the main window and handles account actions: deleting the account, approving another
 * device by pairing code, changing email and turning two-factor on or off. The constructor builds
 * the services, subscribes to system, tray and core-process events, starts the background timers
 * and then launches asynchronous start-up. Account updates from the server go through
 * ApplyUpdatedUserProfileAsync and PersistUpdatedUserAsync, which store the new user on the
 * session manager, save it, align the regional bypass settings and redraw the UI. When the region
 * changes, the cached subscription payload is dropped and the server list is fetched again, with
 * retries while the old list is still shown. A region pinned recently by the client wins for a
 * while over a different region reported later.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using QRCoder;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;
using ClientSettings = windows_clementine.Services.ClientSettings;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using XamlApplication = Microsoft.UI.Xaml.Application;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    public event EventHandler? AppClosed;

    private readonly ObservableCollection<VlessProfile> _profiles = [];
    private readonly ObservableCollection<ServerListItem> _serverRows = [];
    private readonly ObservableCollection<SplitTunnelAppItem> _splitTunnelApps = [];
    private readonly LocalizationService _localization = LocalizationService.Current;
    private readonly AuthApiService _authApiService = new();
    private readonly AuthSessionManager _authSessionManager;
    private readonly LiveEventsClient _liveEventsClient;
    private readonly AuthSessionStore _authSessionStore = new();
    private readonly DeviceIdentityService _deviceIdentityService = new();
    private readonly Microsoft.UI.System.ThemeSettings? _themeSettings;
    private readonly SettingsStore _settingsStore = new();
    private readonly SubscriptionService _subscriptionService;
    private readonly SmartConnectService _smartConnectService = new();
    private readonly GeoCountryResolver _geoCountryResolver = new();
    private readonly SystemProxyService _systemProxyService = new();
    private readonly UpdateService _updateService = new();
    private readonly TrayIconService _trayIconService;
    private readonly TunRoutingService _tunRoutingService = new();
    private readonly KillSwitchService _killSwitchService = new();
    private readonly DispatcherTimer _subscriptionRefreshTimer = new();
    private readonly DispatcherTimer _connectionHealthTimer = new();
    private readonly DispatcherTimer _connectionDurationTimer = new();
    private readonly DispatcherTimer _supportSendCooldownTimer = new();
    private readonly AutoStartService _autoStartService = new();
    private readonly NetworkChangeWatcher _networkChangeWatcher = new();
    /// <summary>
    /// Each of these gates admits one holder at a time, so the work guarded by one gate never
    /// overlaps itself.
    /// </summary>
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly SemaphoreSlim _settingsSaveLock = new(1, 1);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly object _logLock = new();
    /// <summary>
    /// Keys compare ordinally, so links that differ only in case are separate entries; the map is
    /// emptied whenever the region changes, because timings for the old servers no longer apply.
    /// </summary>
    private readonly Dictionary<string, TimeSpan?> _profileProbeLatencyByOriginalLink = new(StringComparer.Ordinal);
    private ClientSettings _settings = new();
    private bool _isConnected;
    private bool _isBusy;
    private string _busyStatusText = string.Empty;
    private DateTimeOffset _busySinceUtc = DateTimeOffset.MinValue;
    private int? _busyGlobalProgressValue;
    private int? _busyGlobalProgressMaximum;
    private bool _startupCompleted;
    private bool _launchedFromStartup;
    private bool _isRecoveryLoginVisible;
    private bool _isAppClosing;
    private string _connectionErrorMessage;
    private string _authStatusMessage = string.Empty;
    private string _pendingVerificationEmail = string.Empty;
    private string _pendingAdminLoginEmail = string.Empty;
    private string _pendingAdminLoginChallengeId = string.Empty;
    private bool _pendingAdminLoginRemember;
    private string _pendingPasswordResetEmail = string.Empty;
    private string _pendingPasswordResetChallengeId = string.Empty;
    private bool _updateIsChecking;
    private bool _updateIsReady;
    private bool _updateIsInstalling;
    private string _updateStateText;
    private string _updateStatusErrorMessage = string.Empty;
    private string _availableUpdateVersion;
    private string _availableUpdateDownloadUrl;
    private DateTimeOffset _lastDeviceNetworkProbeUtc = DateTimeOffset.MinValue;
    private readonly DispatcherTimer _killSwitchHeartbeatTimer = new();
    private int _updateDownloadPercent = -1;
    private bool _isTrayReconnectInProgress;
    private DateTimeOffset _connectionWarmupGuardUntilUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPublicIpRefreshAttemptUtc = DateTimeOffset.MinValue;
    private long _connectionGeneration;
    private object? _settingsSnapshotSignature;
    private int _pendingSettingsSaveObservers;
    private DateTimeOffset _lastConnectionMutationUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReconnectAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastInterfaceSwitchAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastUplinkChangeUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAutoFailoverRequestUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _supportSendCooldownUntilUtc = DateTimeOffset.MinValue;
    private int _minimumWindowWidth = MinimumWindowBaseWidth;
    private int _minimumWindowHeight = MinimumWindowBaseHeight;
    private IReadOnlyList<VlessProfile> _coreBalancerCandidates = Array.Empty<VlessProfile>();
    private IReadOnlyList<VlessProfile> _runningTunnelPool = Array.Empty<VlessProfile>();
    private string _coreSelectedServerId;
    private bool _coreMalfunction;
    private string _perServerRiskLabel;
    private string _clusterRiskSummary;
    private string _burstRiskSummary;
    private DateTimeOffset _lastCoreSelectionPollUtc = DateTimeOffset.MinValue;
    private readonly ConnectionTelemetryService _connectionTelemetryService = new();
    private string? _connectionAttemptId;
    private string? _connectionAttemptTriggerOverride;
    private int _connectionAttemptSmartWinnerIndex;
    private int _connectionAttemptSmartPoolSize;
    private bool _connectionAttemptOutcomeRecorded = true;
    private DateTimeOffset _lastConnectionTelemetryFlushUtc = DateTimeOffset.MinValue;
    private long _logBytesWritten = -1;
    private readonly SemaphoreSlim _dialogGate = new(1, 1);
    private readonly SemaphoreSlim _notificationPollLock = new(1, 1);
    private readonly HashSet<string> _shownNotificationIds = new(StringComparer.Ordinal);
    private NotificationChannelOption[] _otherChannelOptions = Array.Empty<NotificationChannelOption>();
    private SupportNotificationMode _supportNotificationMode = SupportNotificationMode.Both;
    private readonly SemaphoreSlim _subscriptionActionLock = new(1, 1);
    private int _subscriptionSelectedDeviceLimit = 1;
    private DateTimeOffset _lastSubscriptionSummarySyncUtc = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _supportPollLock = new(1, 1);
    private readonly HashSet<string> _shownSupportMessageIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _supportAttachmentBytesCache = new(StringComparer.Ordinal);
    private DateTimeOffset _lastTelemetryPollUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Until this moment a region pinned by PersistUpdatedUserAsync is kept even when the server
    /// reports a different one; MinValue means no pin is in force.
    /// </summary>
    private DateTimeOffset _effectiveRegionPinnedUntilUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// No separate field backs this property, so every read and write goes to the session manager
    /// and always sees its current session.
    /// </summary>
    private AuthSessionSnapshot? _authSession
    {
        get => _authSessionManager.CurrentSession;
        set => _authSessionManager.SetCurrentSession(value);
    }

    public MainWindow(bool launchedFromStartup = false)
    {
        _launchedFromStartup = launchedFromStartup;
        // The server list is fetched with the session's token, renewed first when it is about to expire.
        _subscriptionService = new SubscriptionService(_ => EnsureValidAccountSessionAsync(), AuthApiService.ConfiguredBaseAddress);
        // The subscription service is created before the XAML loads; its token callback only runs
        // later, when a list is actually fetched.
        InitializeComponent();

        _authSessionManager = new AuthSessionManager(_authApiService, _authSessionStore, _deviceIdentityService);
        _liveEventsClient = new LiveEventsClient(
            _authApiService,
            async _ =>
            {
                // Asked from the live channel's thread; the session belongs to the UI thread.
                string? accessToken = null;
                await EnqueueOnUiAsync(async () => accessToken = await EnsureValidAccountSessionAsync());
                return accessToken;
            },
            HandleLiveAuthorizationFailureAsync,
            HandleLiveEventAsync,
            AppendLog,
            () => EnqueueOnUiAsync(BootstrapLiveAccountStateAsync));

        RootLayout.ActualThemeChanged += OnRootLayoutActualThemeChanged;
        _appWindow = GetAppWindow();
        _themeSettings = CreateThemeSettings();
        // Theme settings may not be available; change notifications are only subscribed to when an
        // instance was created.
        if (_themeSettings is not null)
        {
            _themeSettings.Changed += OnThemeSettingsChanged;
        }

        ConfigureMinimumWindowSizeHook();

        _trayIconService = new TrayIconService(_localization["AppShortName"], AppPaths.AppIconPath);
        // The core process logs through the window's own log, and its exit and uplink events come
        // back to handlers on this window.
        _xrayService = new XrayService(AppendLog);
        _xrayService.ProcessExited += OnXrayProcessExited;
        _xrayService.UplinkBindingDegraded += OnUplinkBindingDegraded;

        SystemBackdrop = new MicaBackdrop { Kind = MicaKind.BaseAlt };
        // The list shows display rows built from the profiles, not the _profiles collection
        // itself.
        ProfilesListView.ItemsSource = _serverRows;
        SplitTunnelAppsListView.ItemsSource = _splitTunnelApps;
        InitializeSubscriptionManagementControls();

        // These are process-wide static events, so the handlers keep a reference to this window
        // until they are removed.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        _networkChangeWatcher.NetworkChanged += OnWatchedNetworkChanged;
        _networkChangeWatcher.Start();
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        _trayIconService.DisconnectRequested += OnTrayDisconnectRequested;
        _trayIconService.AutoConnectRequested += OnTrayAutoConnectRequested;
        _trayIconService.ManualConnectRequested += OnTrayManualConnectRequested;
        _trayIconService.ShowRequested += ShowFromTray;
        _trayIconService.ExitRequested += ExitFromTray;
        _trayIconService.ServerRequested += OnTrayServerRequested;

        _subscriptionRefreshTimer.Interval = BackgroundSubscriptionRefreshInterval;
        _subscriptionRefreshTimer.Tick += OnSubscriptionRefreshTimerTick;
        _subscriptionRefreshTimer.Start();

        _connectionHealthTimer.Interval = ConnectionHealthCheckInterval;
        _connectionHealthTimer.Tick += OnConnectionHealthTimerTick;
        _connectionHealthTimer.Start();

        _killSwitchHeartbeatTimer.Interval = KillSwitchHeartbeatInterval;
        // Neither call is awaited, so the tick handler returns at once and does not wait for the
        // kill switch checks.
        _killSwitchHeartbeatTimer.Tick += (_, _) =>
        {
            EnsureKillSwitchStateAsync();
            _killSwitchService.RescanIfEngagedAsync(CancellationToken.None);
        };
        _killSwitchHeartbeatTimer.Start();

        // Ticks once a second; every step below runs on every tick, in this order.
        _connectionDurationTimer.Interval = TimeSpan.FromSeconds(1);
        _connectionDurationTimer.Tick += (_, _) =>
        {
            UpdateAdvancedConnectionInfo();
            RetryActivePublicIpIfNeeded();
            RefreshCoreTelemetryIfNeeded();
            FollowCoreBalancerIfNeeded();
            FlushPendingEpisodeOutcomeIfDue();
            ClearStuckBusyStateIfNeeded();
            ExpireStuckRecoveryEpisodeIfNeeded();
        };
        _connectionDurationTimer.Start();

        // Only configured here; this timer is not started in the constructor.
        _supportSendCooldownTimer.Interval = TimeSpan.FromSeconds(1);
        _supportSendCooldownTimer.Tick += OnSupportSendCooldownTimerTick;

        ConfigureWindowChrome();
        ConfigureKeyboardShortcuts();
        ApplyStaticText();
        // The locale is set on the API client before InitializeAsync starts.
        _authApiService.SetPreferredLocale(_localization.GetApiLocale());
        PopulateSettingsControls();
        ApplyRequestedTheme();
        UpdateUiState();

        Closed += OnWindowClosed;
        // A constructor cannot await, so asynchronous start-up is launched here and the
        // constructor returns before it finishes.
        InitializeAsync();
    }

    private void OnDeleteAccountButtonClicked(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns while the dialog flow goes on
        // without it.
        _ = ShowDeleteAccountDialogAsync();
    }

    private async Task ShowDeleteAccountDialogAsync()
    {
        var user = _authSession?.User;
        // With no signed-in user, no admin device session, or work already in progress, the flow
        // ends silently with no dialog.
        if (user is null || !HasAdminDeviceSession() || _isBusy)
        {
            return;
        }

        var passwordBox = new PasswordBox { Header = _localization["SecurityCurrentPasswordLabel"] };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = _localization.Format("AccountDeleteDialogMessage", user.Email),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(passwordBox);

        TextBox? secondFactorBox = null;
        // The second-factor field is only added when two-factor is on for the account, so for
        // other accounts it stays null.
        if (user.TwoFactorEnabled)
        {
            secondFactorBox = new TextBox { Header = _localization["SecuritySecondFactorCodeLabel"] };
            panel.Children.Add(secondFactorBox);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["AccountDeleteDialogTitle"],
            Content = panel,
            PrimaryButtonText = _localization["AccountDeleteConfirmButton"],
            CloseButtonText = _localization["DialogCancel"],
            DefaultButton = ContentDialogButton.Close
        };

        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // The token is requested only after the user confirms, so any renewal happens right before
        // the API call; a blank result ends the flow with no message.
        var accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        string? twoFactorCode = null;
        string? recoveryCode = null;
        if (user.TwoFactorEnabled)
        {
            try
            {
                (twoFactorCode, recoveryCode) = ResolveSecondFactorInput(secondFactorBox?.Text ?? string.Empty);
            }
            catch (InvalidOperationException exception)
            {
                await ShowMessageAsync(_localization["AccountDeleteDialogTitle"], exception.Message);
                return;
            }
        }

        // The busy state covers only the API call; the finally block clears it on success, on a
        // refused request and on any other exception.
        SetBusy(true, _localization["AccountDeletingStatus"]);
        try
        {
            await _authApiService.DeleteAccountAsync(accessToken, passwordBox.Password, twoFactorCode, recoveryCode, CancellationToken.None);
        }
        catch (AuthApiException ex)
        {
            AppendLog("Account deletion refused: " + ex.Message);
            // Only AuthApiException is handled here; any other exception leaves the method after
            // the busy state is cleared.
            await HandleSubscriptionApiExceptionAsync(ex, true, null);
            return;
        }
        finally
        {
            SetBusy(false, null);
        }

        AppendLog("The account was deleted at the user's request.");
        // The local signed-out reset runs only after the server has accepted the deletion.
        await ResetSignedOutStateAsync(null, null, false);
        await ShowMessageAsync(_localization["AccountDeleteSectionTitle"], _localization["AccountDeletedMessage"], null, null);
    }

    private async void OnInviteDeviceButtonClicked(object sender, RoutedEventArgs e)
    {
        // These async void handlers check the same guards as the dialog flows, so a click while
        // busy or from a non-admin device does nothing.
        if (_isBusy || !HasAdminDeviceSession())
        {
            return;
        }

        await ShowInviteDeviceDialogAsync();
    }

    private async void OnChangeEmailButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || !HasAdminDeviceSession())
        {
            return;
        }

        await ShowChangeEmailDialogAsync();
    }

    private async void OnTwoFactorButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || !HasAdminDeviceSession())
        {
            return;
        }

        // The choice follows the flag stored in the current session, so a session that is out of
        // date opens the wrong dialog.
        if (_authSession?.User.TwoFactorEnabled == true)
        {
            await ShowDisableTwoFactorDialogAsync();
        }
        else
        {
            await ShowEnableTwoFactorDialogAsync();
        }
    }

    /// <summary>
    /// Returns null for non-admin devices without asking for a token; callers treat a null or blank
    /// result as a reason to stop.
    /// </summary>
    private async Task<string?> EnsureValidAdminAccessTokenAsync()
    {
        if (!HasAdminDeviceSession())
        {
            return null;
        }

        return await EnsureValidAccountSessionAsync();
    }

    private async Task<bool> PersistUpdatedUserAsync(AuthUserProfile updatedUser, bool pinEffectiveRegion = false)
    {
        if (_authSession is null)
        {
            return false;
        }

        // A blank region counts as "ru" on both sides, and the comparison ignores case; for
        // example, a stored "" and an incoming "RU" are treated as the same, so no change is
        // reported.
        var previousRegion = string.IsNullOrWhiteSpace(_authSession.User.Region) ? "ru" : _authSession.User.Region;
        var nextRegion = string.IsNullOrWhiteSpace(updatedUser.Region) ? "ru" : updatedUser.Region;
        var regionChanged = !string.Equals(previousRegion, nextRegion, StringComparison.OrdinalIgnoreCase);
        if (regionChanged)
        {
            _effectiveRegion = nextRegion;
        }

        // Pinning sets the effective region and starts the pin window even when the region did not
        // change.
        if (pinEffectiveRegion)
        {
            _effectiveRegion = nextRegion;
            _effectiveRegionPinnedUntilUtc = DateTimeOffset.UtcNow + EffectiveRegionPinDuration;
        }

        // A with-expression makes a new snapshot with the updated user and a fresh save time,
        // instead of changing the old one in place.
        _authSession = _authSession with { User = updatedUser, SavedAtUtc = DateTimeOffset.UtcNow };
        _authSessionManager.SetCurrentSession(_authSession);
        await _authSessionManager.PersistCurrentSessionAsync(CancellationToken.None);
        // The bypass settings are aligned only after the session is saved, and before the UI is
        // redrawn.
        await SyncRegionalBypassFromRegionAsync(updatedUser);
        UpdateUiState();
        return regionChanged;
    }

    private async Task<bool> ApplyUpdatedUserProfileAsync(
        AuthUserProfile updatedUser,
        bool refreshProfilesOnRegionChange,
        bool showReconnectNoticeOnRegionChange,
        string? authoritativeRegion = null)
    {
        var pinnedEffectiveRegionApplied = false;
        // The pin flag is set by reference only when a pinned region replaced a stale incoming
        // one; either that or an authoritative region causes the stored region to be pinned again.
        var resolvedUser = ResolveIncomingUserProfile(updatedUser, authoritativeRegion, ref pinnedEffectiveRegionApplied);
        var regionChanged = await PersistUpdatedUserAsync(
            resolvedUser,
            !string.IsNullOrWhiteSpace(authoritativeRegion) || pinnedEffectiveRegionApplied);

        // The expiry check runs on every update, whether or not the region changed.
        if (IsSubscriptionExpired())
        {
            await DisconnectBecauseSubscriptionExpiredAsync();
        }

        if (!regionChanged || !refreshProfilesOnRegionChange)
        {
            return regionChanged;
        }

        // The signature is taken before the selection is reset and the list is refetched, so the
        // retry loop can tell whether the refetch really changed the list.
        var previousProfileSignature = BuildCurrentProfileSignature();
        PrepareServerSelectionForRegionChange();
        await RefreshProfilesForRegionChangeAsync(previousProfileSignature);

        if (showReconnectNoticeOnRegionChange)
        {
            // While the window is visible, the notice is a dialog shown only when connected; while
            // it is hidden, a toast is shown whether or not a connection is up.
            if (IsMainWindowActivelyVisible())
            {
                if (_isConnected)
                {
                    await ShowMessageAsync(_localization["AccountRegionTitle"], _localization["RegionReconnectNotice"], null, null);
                }
            }
            else
            {
                ShowLocalToast(_localization["AccountRegionTitle"], _localization["RegionReconnectNotice"], true);
            }
        }

        return true;
    }

    /// <summary>
    /// Forgets the last server that worked and all measured latencies, because both refer to the
    /// previous region's servers.
    /// </summary>
    private void PrepareServerSelectionForRegionChange()
    {
        _settings.LastSuccessfulProfileOriginalLink = string.Empty;
        _profileProbeLatencyByOriginalLink.Clear();
    }

    private string BuildCurrentProfileSignature()
    {
        // Blank links are dropped and the rest sorted ordinally, so order does not matter; for
        // example, links "b", "a" and "" give "a\nb".
        return string.Join(
            "\n",
            _profiles
                .Select(profile => profile.OriginalLink)
                .Where(link => !string.IsNullOrWhiteSpace(link))
                .OrderBy(link => link, StringComparer.Ordinal));
    }

    /// <summary>
    /// Clears the cached payload before each fetch so the list is requested again instead of
    /// reused, then retries once for each delay in RegionChangeRefreshRetryDelays while the old
    /// list is still shown.
    /// </summary>
    private async Task RefreshProfilesForRegionChangeAsync(string previousProfileSignature)
    {
        await _subscriptionService.ClearCachedPayloadAsync(CancellationToken.None);
        await RefreshProfilesAsync(false);
        if (!IsPreviousServerListStillApplied(previousProfileSignature))
        {
            return;
        }

        foreach (var delay in RegionChangeRefreshRetryDelays)
        {
            AppendLog($"Region change refresh still returned the previous server list. Retrying in {delay.TotalSeconds:0}s.");
            // The await yields the UI thread during the wait, so the window stays responsive
            // between retries.
            await Task.Delay(delay);
            await _subscriptionService.ClearCachedPayloadAsync(CancellationToken.None);
            await RefreshProfilesAsync(false);
            if (!IsPreviousServerListStillApplied(previousProfileSignature))
            {
                return;
            }
        }

        // After the last retry the old list stays in place, and only this log entry records it.
        AppendLog("Region change refresh kept the previous server list after retries. Clementine will retry on the next refresh.");
    }

    private bool IsPreviousServerListStillApplied(string previousProfileSignature)
    {
        // An empty previous signature or an empty current list counts as changed, so the retry
        // loop stops instead of comparing two empty lists.
        if (string.IsNullOrWhiteSpace(previousProfileSignature) || _profiles.Count == 0)
        {
            return false;
        }

        return string.Equals(BuildCurrentProfileSignature(), previousProfileSignature, StringComparison.Ordinal);
    }

    private AuthUserProfile ResolveIncomingUserProfile(
        AuthUserProfile updatedUser,
        string? authoritativeRegion,
        ref bool pinnedEffectiveRegionApplied)
    {
        // Precedence: a region given by the caller wins, then an active pin that differs from the
        // incoming region, otherwise the incoming profile is used unchanged.
        if (!string.IsNullOrWhiteSpace(authoritativeRegion))
        {
            return ApplyAuthoritativeRegionToProfile(updatedUser, authoritativeRegion);
        }

        if (ShouldPreferPinnedEffectiveRegion(updatedUser.Region, out var pinnedRegion))
        {
            pinnedEffectiveRegionApplied = true;
            AppendLog($"Region sync ignored stale profile region '{NormalizeRegionKey(updatedUser.Region)}' and kept '{pinnedRegion}'.");
            return ApplyAuthoritativeRegionToProfile(updatedUser, pinnedRegion);
        }

        return updatedUser;
    }

    private bool ShouldPreferPinnedEffectiveRegion(string? incomingRegion, out string pinnedRegion)
    {
        // The out value is set before the checks, so callers receive the normalized pinned region
        // even when the method returns false.
        pinnedRegion = NormalizeRegionKey(_effectiveRegion);
        if (string.IsNullOrWhiteSpace(_effectiveRegion) || DateTimeOffset.UtcNow >= _effectiveRegionPinnedUntilUtc)
        {
            return false;
        }

        // Normalizing both sides means formatting alone never counts as a difference; for example,
        // a pinned "cn" against an incoming " CN " returns false.
        return !string.Equals(pinnedRegion, NormalizeRegionKey(incomingRegion), StringComparison.Ordinal);
    }

    private static AuthUserProfile ApplyAuthoritativeRegionToProfile(AuthUserProfile user, string region)
    {
        var normalizedRegion = NormalizeRegionKey(region);
        // Every other field is copied from the incoming user; Region, Currency and RegionalBypass
        // are all derived from the normalized region, so "world" gives currency "USD" and bypass
        // "off".
        return new AuthUserProfile
        {
            Id = user.Id,
            Email = user.Email,
            CreatedAt = user.CreatedAt,
            EmailVerifiedAt = user.EmailVerifiedAt,
            VpnUserId = user.VpnUserId,
            VpnUsername = user.VpnUsername,
            SubscriptionExpiresAt = user.SubscriptionExpiresAt,
            SubscriptionStatus = user.SubscriptionStatus,
            Region = normalizedRegion,
            Currency = CurrencyForRegion(normalizedRegion),
            RegionalBypass = RegionalBypassForRegion(normalizedRegion),
            CurrentDeviceId = user.CurrentDeviceId,
            CurrentDeviceRole = user.CurrentDeviceRole,
            IsAdminDevice = user.IsAdminDevice,
            TwoFactorEnabled = user.TwoFactorEnabled,
            ConnectedDevicesCount = user.ConnectedDevicesCount,
            DeviceLimit = user.DeviceLimit,
            ConnectedDevices = user.ConnectedDevices,
            ClientHwidBoundAt = user.ClientHwidBoundAt,
            ClientDeviceName = user.ClientDeviceName
        };
    }

    private static string NormalizeRegionKey(string? region)
    {
        // Null, blank and unknown values all fall through to "ru"; for example " IR " becomes "ir"
        // and "de" becomes "ru".
        return region?.Trim().ToLowerInvariant() switch
        {
            "cn" => "cn",
            "ir" => "ir",
            "world" => "world",
            _ => "ru"
        };
    }

    private static string CurrencyForRegion(string region)
    {
        // Only the "ru" region, which also covers unknown values after normalizing, pays in RUB;
        // all other regions use USD.
        return NormalizeRegionKey(region) == "ru" ? "RUB" : "USD";
    }

    private static string RegionalBypassForRegion(string region)
    {
        return NormalizeRegionKey(region) switch
        {
            "cn" => "cn",
            "ir" => "ir",
            "world" => "off",
            _ => "ru"
        };
    }

    private async Task SyncRegionalBypassFromRegionAsync(AuthUserProfile user)
    {
        // Once the user has chosen bypass settings themselves, region changes no longer overwrite
        // them.
        if (_settings.RegionalBypassChosenByUser)
        {
            return;
        }

        // At most one of the three flags ends up true; a bypass of "off" or any other value clears
        // all three.
        var bypassRussian = user.RegionalBypass == "ru";
        var bypassIranian = user.RegionalBypass == "ir";
        var bypassChinese = user.RegionalBypass == "cn";
        // Settings are saved only when at least one flag actually changes.
        if (_settings.BypassRussianSites == bypassRussian
            && _settings.BypassIranianSites == bypassIranian
            && _settings.BypassChineseSites == bypassChinese)
        {
            return;
        }

        _settings.BypassRussianSites = bypassRussian;
        _settings.BypassIranianSites = bypassIranian;
        _settings.BypassChineseSites = bypassChinese;
        await PersistSettingsAsync();
    }

    private async Task ShowInviteDeviceDialogAsync()
    {
        // The token is fetched once before the dialog opens and is used for both the lookup and
        // the approval.
        var accessToken = await EnsureValidAdminAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        var codeTextBox = new TextBox
        {
            PlaceholderText = _localization["SecurityPairingCodeLabel"],
            MaxLength = 6
        };
        var previewText = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed),
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = _localization["SecurityPairingEnterCodeDescription"],
            TextWrapping = TextWrapping.WrapWholeWords
        });
        panel.Children.Add(codeTextBox);
        panel.Children.Add(previewText);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SecurityInviteTitle"],
            Content = panel,
            PrimaryButtonText = _localization["AuthContinueButton"],
            CloseButtonText = _localization["DialogCancel"]
        };

        var previewShown = false;
        var approved = false;
        // Any edit sends the dialog back to the lookup step, so an approval always follows a
        // preview of the exact code being sent.
        codeTextBox.TextChanged += (_, _) =>
        {
            previewShown = false;
            previewText.Visibility = Visibility.Collapsed;
            dialog.PrimaryButtonText = _localization["AuthContinueButton"];
        };
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral keeps the dialog waiting while the async handler runs; the finally
            // block completes it on every path.
            var deferral = args.GetDeferral();
            try
            {
                // Trimmed and uppercased before the length check, so " ab12cd " is sent as
                // "AB12CD".
                var code = codeTextBox.Text.Trim().ToUpperInvariant();
                if (code.Length != 6)
                {
                    errorText.Text = _localization["SecurityPairingCodeInvalid"];
                    errorText.Visibility = Visibility.Visible;
                    // Setting Cancel keeps the dialog open so the user can correct the code.
                    args.Cancel = true;
                    return;
                }

                // First press: look up the code, show the device name and, if known, its OS,
                // change the button to the add label and keep the dialog open.
                if (!previewShown)
                {
                    try
                    {
                        var lookup = await _authApiService.LookupDevicePairingAsync(accessToken, code, CancellationToken.None);
                        var deviceName = string.IsNullOrWhiteSpace(lookup.DeviceName)
                            ? _localization["AccountUnknownValue"]
                            : lookup.DeviceName;
                        previewText.Text = string.IsNullOrWhiteSpace(lookup.DeviceOs)
                            ? deviceName
                            : deviceName + " • " + lookup.DeviceOs;
                        previewText.Visibility = Visibility.Visible;
                        errorText.Visibility = Visibility.Collapsed;
                        previewShown = true;
                        sender.PrimaryButtonText = _localization["SecurityPairingAddButton"];
                        args.Cancel = true;
                    }
                    catch (AuthApiException ex)
                    {
                        errorText.Text = _localization.TranslateServerError(ex);
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                    }

                    return;
                }

                try
                {
                    // Second press: approve the pairing; on success Cancel is not set, so the
                    // dialog closes.
                    await _authApiService.ApproveDevicePairingAsync(accessToken, code, CancellationToken.None);
                    approved = true;
                }
                catch (AuthApiException ex)
                {
                    errorText.Text = _localization.TranslateServerError(ex);
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };

        await ShowDialogAsync(dialog);
        // The subscription data is refreshed only when the approval succeeded, not when the dialog
        // was cancelled.
        if (approved)
        {
            AppendLog("Device pairing approved.");
            await RefreshSubscriptionManagementAsync(false);
        }
    }
}
