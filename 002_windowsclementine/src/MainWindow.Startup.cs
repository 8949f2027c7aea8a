/*
 * Runs the window's startup and its handling of the server list. On launch it clears network state
 * left by an earlier run, loads settings and the saved session, shows the saved server list,
 * forces a subscription refresh, and then handles a Windows-startup launch by connecting
 * automatically or by queuing timed retries until the network returns. Every fetched list goes
 * through ApplyProfiles, which replaces the profile collection, picks the selection from stored
 * hints, and points the live connection's nodes at the new instances. When connected,
 * RefreshProfilesAsync also rebuilds the running core config in place and may schedule one tunnel
 * rebuild under _actionLock. Shared flags such as _isBusy, _lastLoadFailed,
 * _lastLoadFailureWasOffline, _startupConnectPendingForNetwork and _profilesGeneration tie these
 * paths together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using QRCoder;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the shortcut help from ShortcutHelp as a two-column grid with one row per entry,
    /// followed by a caption hint, and shows it as a modal dialog with a single close button.
    /// </summary>
    private async Task ShowShortcutsDialogAsync()
    {
        // A repeated shortcut press while the dialog is open does nothing, so dialogs do not
        // stack, and nothing is shown once shutdown has begun.
        if (_shutdownStarted || _isShortcutsDialogOpen)
        {
            return;
        }

        // The flag is set before anything is built so the finally block clears it even if building
        // or showing the dialog throws. Without that, the dialog could never be opened again.
        _isShortcutsDialogOpen = true;
        try
        {
            var grid = new Grid
            {
                ColumnSpacing = 24,
                RowSpacing = 8
            };
            // Column 0 takes the width of the widest key spec. Column 1 takes the rest, so long
            // descriptions wrap instead of widening the dialog.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Entry i goes to row i. For example, three entries give rows 0, 1 and 2, each holding
            // a key cell in column 0 and a localized description in column 1.
            for (var i = 0; i < ShortcutHelp.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var keyText = new TextBlock
                {
                    Text = ShortcutHelp[i].KeySpec,
                    FontFamily = new FontFamily("Consolas"),
                    Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
                };
                Grid.SetRow(keyText, i);
                Grid.SetColumn(keyText, 0);
                grid.Children.Add(keyText);

                var descriptionText = new TextBlock
                {
                    Text = _localization[ShortcutHelp[i].LocKey],
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                };
                Grid.SetRow(descriptionText, i);
                Grid.SetColumn(descriptionText, 1);
                grid.Children.Add(descriptionText);
            }

            var hint = new TextBlock
            {
                Text = _localization["ShortcutsDialogHint"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            };

            var content = new StackPanel();
            content.Children.Add(grid);
            content.Children.Add(hint);

            // The XamlRoot is taken from the window's root layout, which a WinUI ContentDialog
            // needs in order to appear in this window.
            var dialog = new ContentDialog
            {
                XamlRoot = RootLayout.XamlRoot,
                Title = _localization["ShortcutsDialogTitle"],
                Content = content,
                CloseButtonText = _localization["DialogOk"],
                DefaultButton = ContentDialogButton.Close
            };

            await ShowDialogAsync(dialog);
        }
        finally
        {
            _isShortcutsDialogOpen = false;
        }
    }

    /// <summary>
    /// Does nothing while another action runs, during shutdown, or when not connected. Otherwise
    /// the disconnect runs through RunBusyActionAsync with the disconnecting status text.
    /// </summary>
    private async Task DisconnectFromShortcutAsync()
    {
        if (_isBusy || _shutdownStarted || !_isConnected)
        {
            return;
        }

        await RunBusyActionAsync(
            _localization["StatusDisconnecting"],
            DisconnectAsync);
    }


    /// <summary>
    /// A normal launch activates the window once. A launch from Windows startup stays hidden here
    /// and is shown only through RestoreWindow.
    /// </summary>
    private void ShowInitialWindowIfNeeded()
    {
        if (_launchedFromStartup || _initialWindowShown)
        {
            return;
        }

        _initialWindowShown = true;
        Activate();
    }

    /// <summary>
    /// The steps run in a fixed order: folders and log sinks, cleanup of the stale core and proxy,
    /// recovery of routes and the kill switch, settings and UI, session restore, the cached list
    /// and then a fresh list, and finally the startup-launch handling. A failure at any step jumps
    /// to the catch block, which decides whether to wait for the network or show an error.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            AppPaths.EnsureDirectories();
            AppendLog($"Runtime folder: {AppPaths.RootDirectory}");
            AppendLog($"Windows version: {Environment.OSVersion.Version}");
            if (!string.IsNullOrEmpty(AppPaths.DirectoryHardeningLog))
            {
                AppendLog(AppPaths.DirectoryHardeningLog!);
            }
            // Each service's log output goes to the app log before any of the cleanup below runs,
            // so its messages are recorded.
            _killSwitchService.Log = AppendLog;
            _tunRoutingService.Log = AppendLog;
            _connectionTelemetryService.Log = AppendLog;
            _updateService.Log = AppendLog;
            // Failures that NotificationIdentity has collected are drained into the log here.
            foreach (var line in NotificationIdentity.DrainFailures())
            {
                AppendLog(line);
            }

            // A leftover core process and a proxy setting that is still active are handled before
            // settings load, so the UI starts from the state the system is really in.
            await _xrayService.CleanupStaleProcessAsync();
            await _systemProxyService.RestoreIfManagedProxyIsStillActiveAsync();

            // SAFETY: a managed kill switch left behind by a crashed run must be removed before
            // anything else, otherwise the user is left with no internet at all.
            if (_tunRoutingService.IsElevated)
            {
                // Route restore runs first and its exceptions go to the outer catch. A kill-switch
                // cleanup failure is only logged, so startup continues.
                await _tunRoutingService.RestoreManagedRouteIfPresentAsync();
                try
                {
                    await _killSwitchService.RestoreIfPresentAsync();
                }
                catch (Exception ex)
                {
                    AppendLog($"Kill switch crash-recovery cleanup failed: {ex.Message}");
                }
            }
            else if (File.Exists(AppPaths.TunRouteStatePath)
                     || File.Exists(AppPaths.ServerRouteStatePath)
                     || File.Exists(AppPaths.KillSwitchStatePath))
            {
                // Without elevation the recorded state files are only reported and left in place
                // for a later run as Administrator.
                AppendLog("A previous managed route state exists. Run this app as Administrator so it can be cleaned up safely.");
            }

            _settings = await _settingsStore.LoadAsync();
            // This call is not awaited. The Windows autostart check runs alongside the rest of
            // startup and may later flip the toggle and save the settings.
            _ = SyncAutoStartStateFromWindowsAsync();
            _localization.SetLanguage(_settings.Language);
            // The API locale follows the language just applied, so requests use the same language
            // as the UI.
            _authApiService.SetPreferredLocale(_localization.GetApiLocale());
            ApplyStaticText();
            PopulateSettingsControls();
            ApplyRequestedTheme();
            UpdateUiState();
            // The update check is called without awaiting it, so startup does not wait for it.
            CheckForUpdatesAsync(userInitiated: false);

            // Without a restored session no account servers are loaded. A startup launch then
            // shows its window instead of staying hidden, because nothing can connect.
            if (!await TryRestoreAuthSessionAsync())
            {
                AppendLog("Authentication is required before Clementine can load account servers.");

                if (_launchedFromStartup)
                {
                    RestoreWindow();
                }

                return;
            }

            // The telemetry flush is scheduled only once a session exists.
            ScheduleConnectionTelemetryFlush();
            // The cached list is applied first so servers appear at once. The forced refresh then
            // replaces it, and the manual selection is checked again only after both have run.
            await TryRestoreCachedProfilesAsync(GetSubscriptionSelectionHint(), logWhenMissing: false);
            await EnsureSubscriptionFreshAsync(
                force: true,
                maxAge: LaunchSubscriptionMaxAge,
                showErrors: false);
            EnsureManualSelectionRestoredIfNeeded(false);

            await HandleStartupLaunchAsync();
        }
        catch (Exception ex)
        {
            AppendLog($"Initialization error: {ex.Message}");

            // A silent startup that failed only because the device looks offline stays in the tray
            // and waits for the network, without an error dialog.
            if (_launchedFromStartup && _settings.SilentStartup && IsNetworkRelatedException(ex))
            {
                QueueStartupConnectWhenNetworkReturns("Initialization failed because the device appears to be offline.");
                return;
            }

            if (_launchedFromStartup)
            {
                RestoreWindow();
            }

            // In every other case the window is made visible before the error message, so the
            // dialog has a window to appear in.
            ShowInitialWindowIfNeeded();
            await ShowMessageAsync(_localization["ErrorInitTitle"], _localization.DescribeException(ex));
        }
        finally
        {
            // Runs on success and on failure, so controls always reflect the final busy and
            // connection state.
            UpdateUiState();
        }
    }

    /// <summary>
    /// The autostart toggle in settings is rendered from the saved settings.json value, but Windows'
    /// Startup state can change outside the app (Task Manager's "Startup apps" tab). Follow Windows,
    /// which already enforced the real state, instead of overwriting it with a stale saved flag.
    /// </summary>
    private async Task SyncAutoStartStateFromWindowsAsync()
    {
        bool enabled;
        try
        {
            // The check runs on the thread pool. If it fails, the saved flag is kept and nothing
            // is written.
            enabled = await Task.Run(_autoStartService.IsEnabled);
        }
        catch (Exception ex)
        {
            AppendLog($"Autostart state could not be read: {ex.Message}");
            return;
        }

        // Settings are saved only when Windows and the saved flag disagree.
        if (_settings.LaunchAtStartup == enabled)
        {
            return;
        }

        AppendLog($"Autostart was changed outside the app; following Windows: {enabled}.");
        _settings.LaunchAtStartup = enabled;

        // The flag is raised only around the programmatic toggle change, so the change can be told
        // apart from a user edit.
        _isApplyingSettingsUi = true;
        LaunchAtStartupToggle.IsOn = enabled;
        _isApplyingSettingsUi = false;
        UpdateSettingsInteractiveState();
        await PersistSettingsAsync();
    }

    /// <summary>
    /// Runs only for a Windows-startup launch. It shows the window unless silent startup is on,
    /// connects when connect-on-startup is set and the last load succeeded, and then decides
    /// whether a silent launch must show the window after all.
    /// </summary>
    private async Task HandleStartupLaunchAsync()
    {
        if (!_launchedFromStartup)
        {
            return;
        }

        var useSilentStartup = _settings.SilentStartup;
        if (!useSilentStartup)
        {
            RestoreWindow();
        }

        if (_launchedFromStartup &&
            _settings.ConnectOnStartup &&
            !_lastLoadFailed)
        {
            // In manual mode with nothing selected, no connect is tried. If a saved choice exists
            // but is missing from the list, it is marked unavailable and counted as a startup
            // failure.
            if (_settings.ConnectionMode == ConnectionMode.Manual && GetSelectedProfile() == null)
            {
                if (HasSavedManualSelection())
                {
                    _startupConnectFailed = true;
                    MarkManualSelectionUnavailable();
                }
            }
            else
            {
                try
                {
                    SetBusy(true, _localization["StatusConnecting"]);
                    // Errors reach the user only when the window is visible, that is, when silent
                    // startup is off.
                    await ConnectAsync(skipSubscriptionRefresh: false, showUserErrors: !useSilentStartup);
                }
                catch (Exception ex)
                {
                    AppendLog($"Startup connect error: {ex.Message}");

                    // VPN conflicts and network errors queue a background retry, which also clears
                    // _startupConnectFailed. Any other error counts as a failure, which can bring
                    // up the window below.
                    if (ex is VpnConflictException)
                    {
                        ShowStartupVpnConflictNotification();
                        QueueStartupConnectRetry("Startup connect was blocked: another VPN currently owns internet egress.");
                    }
                    else if (IsNetworkRelatedException(ex))
                    {
                        QueueStartupConnectRetry("Startup connect hit a transient network problem.");
                    }
                    else
                    {
                        _startupConnectFailed = true;
                    }
                }
                finally
                {
                    SetBusy(false);
                }
            }
        }

        // When the subscription load failed while offline, the connect above was skipped, so the
        // network retry is queued here instead.
        if (_launchedFromStartup &&
            _settings.ConnectOnStartup &&
            _lastLoadFailed &&
            _lastLoadFailureWasOffline)
        {
            QueueStartupConnectWhenNetworkReturns("Startup subscription refresh failed while the device appears to be offline.");
        }

        // A failed silent startup shows the window, except while a network retry is pending, in
        // which case the app stays in the tray.
        if (useSilentStartup &&
            (_startupConnectFailed || _lastLoadFailed))
        {
            if (_startupConnectPendingForNetwork)
            {
                AppendLog("Silent startup remains in the tray while waiting for network connectivity.");
                return;
            }

            RestoreWindow();
        }
    }

    /// <summary>
    /// Shows the offline balloon once, then queues the retry with a reason that says the app will
    /// connect when the network returns.
    /// </summary>
    private void QueueStartupConnectWhenNetworkReturns(string reason)
    {
        if (!_launchedFromStartup || !_settings.ConnectOnStartup || _shutdownStarted)
        {
            return;
        }

        ShowStartupOfflineNotification();
        QueueStartupConnectRetry(reason + " Clementine will stay in the tray and connect automatically when the network is available.");
    }

    /// <summary>
    /// Marks the connect as pending rather than failed, which keeps a silent launch in the tray. It
    /// then schedules the first attempt after StartupConnectRetryDelay and refreshes the UI.
    /// </summary>
    private void QueueStartupConnectRetry(string reason)
    {
        if (!_launchedFromStartup || !_settings.ConnectOnStartup || _shutdownStarted)
        {
            return;
        }

        _startupConnectPendingForNetwork = true;
        _startupConnectFailed = false;
        AppendLog($"{reason} Clementine will stay in the tray and retry automatically.");
        ScheduleStartupConnectAttempt("Startup auto-connect is retrying in the background.", StartupConnectRetryDelay);
        UpdateUiState();
    }

    /// <summary>
    /// The flag limits the balloon to one showing while it stays set, so later retries do not
    /// repeat it.
    /// </summary>
    private void ShowStartupOfflineNotification()
    {
        if (_startupOfflineNotificationShown)
        {
            return;
        }

        _startupOfflineNotificationShown = true;
        ShowOtherWarningBalloon(
            _localization["StartupOfflineTitle"],
            _localization["StartupOfflineMessage"]);
    }

    /// <summary>
    /// Follows the same once-only rule as the offline balloon, with its own flag.
    /// </summary>
    private void ShowStartupVpnConflictNotification()
    {
        if (_startupVpnConflictNotificationShown)
        {
            return;
        }

        _startupVpnConflictNotificationShown = true;
        ShowOtherWarningBalloon(
            _localization["StartupVpnConflictTitle"],
            _localization["StartupVpnConflictMessage"]);
    }

    /// <summary>
    /// Rescheduling cancels and disposes the previous token source before creating a new one, so an
    /// earlier delay ends rather than firing a second attempt.
    /// </summary>
    private void ScheduleStartupConnectAttempt(string reason, TimeSpan delay)
    {
        // Does nothing unless a startup connect is pending, so clearing that flag stops the retry
        // chain.
        if (!_startupConnectPendingForNetwork || _shutdownStarted)
        {
            return;
        }

        _startupConnectCts?.Cancel();
        _startupConnectCts?.Dispose();
        _startupConnectCts = new CancellationTokenSource();
        var cancellationToken = _startupConnectCts.Token;
        AppendLog($"{reason} Scheduling silent startup auto-connect.");

        // The delay runs on the thread pool and the attempt is handed to EnqueueOnUiAsync. A
        // cancellation during the delay ends the task quietly.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
                await EnqueueOnUiAsync(() => TryStartupConnectAfterNetworkAsync(cancellationToken));
            }
            catch (OperationCanceledException)
            {
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Each attempt connects, stops, or reschedules itself, which makes the retry loop. Being busy,
    /// still offline, an unreachable subscription, a VPN conflict or a network error each lead to
    /// another try after StartupConnectRetryDelay.
    /// </summary>
    private async Task TryStartupConnectAfterNetworkAsync(CancellationToken cancellationToken)
    {
        // The loop stops once connected, on shutdown, when connect-on-startup is turned off, or
        // when no connect is pending.
        if (!_startupConnectPendingForNetwork || _shutdownStarted || _isConnected || !_settings.ConnectOnStartup)
        {
            return;
        }

        // While another action runs, the attempt is postponed rather than run alongside it.
        if (_isBusy)
        {
            ScheduleStartupConnectAttempt("Startup auto-connect delayed because Clementine is busy.", StartupConnectRetryDelay);
            return;
        }

        try
        {
            SetBusy(true, _localization["StatusConnecting"]);
            if (!await IsDeviceOnlineAsync())
            {
                AppendLog("Silent startup auto-connect delayed: device is still offline.");
                ScheduleStartupConnectAttempt("Network is still unavailable.", StartupConnectRetryDelay);
                return;
            }

            await RefreshProfilesAsync(showErrors: false);

            // Checked after the refresh, so an attempt that a newer schedule replaced stops before
            // connecting. The empty catch below absorbs the cancellation.
            cancellationToken.ThrowIfCancellationRequested();

            // A failed load that is not offline-related ends the loop without another retry.
            if (_lastLoadFailed)
            {
                if (_lastLoadFailureWasOffline)
                {
                    AppendLog("Silent startup auto-connect delayed: subscription is still unreachable.");
                    ScheduleStartupConnectAttempt("Subscription is still unreachable.", StartupConnectRetryDelay);
                }

                return;
            }

            await ConnectAsync(skipSubscriptionRefresh: false, showUserErrors: false);
            if (_isConnected)
            {
                AppendLog("Silent startup auto-connect completed after network became available.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Set first so that any error other than a VPN conflict or an offline condition stays
            // recorded as a failure. Each retry branch below clears it again.
            _startupConnectFailed = true;
            AppendLog($"Silent startup auto-connect error: {ex.Message}");

            if (ex is VpnConflictException)
            {
                _startupConnectFailed = false;
                ShowStartupVpnConflictNotification();
                ScheduleStartupConnectAttempt("Another VPN still owns internet egress.", StartupConnectRetryDelay);
            }
            else if (IsNetworkRelatedException(ex) || !await IsDeviceOnlineAsync())
            {
                _startupConnectFailed = false;
                ScheduleStartupConnectAttempt("Startup auto-connect is still waiting for network connectivity.", StartupConnectRetryDelay);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The manual refresh works only in diagnostics mode, with a session, and while nothing else
    /// runs. Errors and the server count are shown to the user.
    /// </summary>
    private async void OnRefreshSubscriptionButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || !_settings.DiagnosticsMode || !HasAuthenticatedSession())
        {
            return;
        }

        await RunBusyActionAsync(
            _localization["StatusRefreshingSubscription"],
            () => RefreshProfilesAsync(showErrors: true));
    }

    /// <summary>
    /// Picks the link used to keep the selection across a list reload, in this order: the current
    /// selection, then in manual mode a saved snapshot that is not automatic, then the last
    /// selected link, then the last successful one. The result can be null or blank when nothing is
    /// stored.
    /// </summary>
    private string? GetSubscriptionSelectionHint()
    {
        var selectedProfileLink = GetSelectedProfile()?.OriginalLink;
        if (!string.IsNullOrWhiteSpace(selectedProfileLink))
        {
            return selectedProfileLink;
        }

        if (_settings.ConnectionMode == ConnectionMode.Manual &&
            !IsAutomaticLocationSelection(_settings.ManualSelectionSnapshot) &&
            !string.IsNullOrWhiteSpace(_settings.ManualSelectionSnapshot?.OriginalLink))
        {
            return _settings.ManualSelectionSnapshot.OriginalLink;
        }

        return string.IsNullOrWhiteSpace(_settings.LastSelectedProfileOriginalLink)
            ? _settings.LastSuccessfulProfileOriginalLink
            : _settings.LastSelectedProfileOriginalLink;
    }

    /// <summary>
    /// The active link is read before ApplyProfilesCore runs, because that method clears
    /// _activeProfile when the new list is empty and the app is disconnected.
    /// </summary>
    private void ApplyProfiles(IReadOnlyList<VlessProfile> profiles, string? selectionHint)
    {
        var activeProfileLink = _activeProfile?.OriginalLink;
        ApplyProfilesCore(profiles, selectionHint);
        RebindLiveConnectionToRefreshedProfiles(profiles, activeProfileLink);
    }

    /// <summary>
    /// Re-points the running tunnel's nodes (active server, core balancer candidates) at the
    /// freshly fetched instances, so a parameter update (say a new Reality key) made on the
    /// server is applied to the next reconnect. The tunnel itself is left untouched: its
    /// per-node listeners and the core config are exactly what the running cores serve.
    /// </summary>
    private void RebindLiveConnectionToRefreshedProfiles(IReadOnlyList<VlessProfile> profiles, string? activeProfileLink)
    {
        // The active profile is replaced by its match in the new list. When there is no match, the
        // old instance is kept.
        if (!string.IsNullOrWhiteSpace(activeProfileLink))
        {
            var refreshedActive = FindEquivalentProfile(profiles, activeProfileLink);
            if (refreshedActive is not null)
            {
                _activeProfile = refreshedActive;
            }
            else if (_isConnected)
            {
                AppendLog("The active server disappeared from the refreshed subscription. Keeping the connection as is: the core still runs the previous config, and forgetting the server would disable health checks and failover.");
            }
        }

        // Each candidate is swapped for its refreshed match, or kept when none exists, so the
        // array keeps its length and order. For example, candidates [A, B] with only A' in the new
        // list become [A', B].
        if (_coreBalancerCandidates.Count > 0)
        {
            var rebound = new VlessProfile[_coreBalancerCandidates.Count];
            for (var i = 0; i < _coreBalancerCandidates.Count; i++)
            {
                var candidate = _coreBalancerCandidates[i];
                rebound[i] = FindEquivalentProfile(profiles, candidate.OriginalLink) ?? candidate;
            }

            _coreBalancerCandidates = rebound;
        }
    }

    /// <summary>
    /// Increments _profilesGeneration so a cached read already in progress can tell that a newer
    /// list has landed. The collection is then replaced and the server rows rebuilt before the
    /// selection is resolved.
    /// </summary>
    private void ApplyProfilesCore(IReadOnlyList<VlessProfile> profiles, string? selectionHint)
    {
        _profilesGeneration++;
        _profiles.Clear();
        foreach (var profile in profiles)
        {
            _profiles.Add(profile);
        }

        RebuildServerRows();

        // An empty list clears the selection, but a connected session keeps its active profile.
        if (_profiles.Count == 0)
        {
            _manualSelectionRestoreMissing = false;
            if (!_isConnected)
            {
                _activeProfile = null;
            }

            SelectProfile(null);
            return;
        }

        // A resolved profile is saved per mode: manual mode stores it through the manual-selection
        // state, and other modes store it as the last selected link.
        var selectedProfile = ResolveSelectedProfile(profiles, selectionHint);
        if (selectedProfile is not null)
        {
            if (_settings.ConnectionMode == ConnectionMode.Manual)
            {
                SaveManualSelectionStateForCurrentMode(selectedProfile);
            }
            else
            {
                _settings.LastSelectedProfileOriginalLink = selectedProfile.OriginalLink;
                _manualSelectionRestoreMissing = false;
            }

            SelectProfile(selectedProfile);
            return;
        }

        // Outside manual mode the first profile in the list is the fallback. In manual mode
        // nothing is picked silently, and the saved choice is marked unavailable instead.
        if (_settings.ConnectionMode != ConnectionMode.Manual)
        {
            var fallbackProfile = _profiles[0];
            SelectProfile(fallbackProfile);
            _settings.LastSelectedProfileOriginalLink = fallbackProfile.OriginalLink;
            _manualSelectionRestoreMissing = false;
            return;
        }

        SelectProfile(null);
        MarkManualSelectionUnavailable();
    }

    private VlessProfile? ResolveSelectedProfile(
        IReadOnlyList<VlessProfile> profiles,
        string? selectionHint)
    {
        if (profiles.Count == 0)
        {
            return null;
        }

        if (_settings.ConnectionMode == ConnectionMode.Manual)
        {
            return ResolveManualSelectedProfile(profiles, selectionHint);
        }

        // Automatic selection ignores profiles that have a Gaming value.
        profiles = profiles.Where(p => p.Gaming is null).ToArray();
        // The hints are tried in this order, with blanks dropped and ordinal duplicates removed.
        // For example, a hint equal to the last selected link is tried only once.
        var candidates = new[]
        {
            selectionHint,
            _settings.LastSelectedProfileOriginalLink,
            _settings.LastSuccessfulProfileOriginalLink
        }
            .Where(hint => !string.IsNullOrWhiteSpace(hint))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // The first pass looks for an identity match for every hint before any looser matching, so
        // an exact match on a later hint beats a loose match on an earlier one.
        foreach (var candidate in candidates)
        {
            var exactMatch = NodeLinkIdentity.FindInList(profiles, candidate);
            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        // The second pass parses each hint as a link and matches on protocol, host, port and
        // network type, comparing the id only when the hint has one. If that fails, it matches on
        // server group key plus endpoint.
        foreach (var candidate in candidates)
        {
            var parsedHintProfile = TryParseSelectionHintProfile(candidate);
            if (parsedHintProfile is null)
            {
                continue;
            }

            var inferredMatch = profiles.FirstOrDefault(profile =>
                string.Equals(profile.Protocol, parsedHintProfile.Protocol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(profile.Host, parsedHintProfile.Host, StringComparison.OrdinalIgnoreCase) &&
                profile.Port == parsedHintProfile.Port &&
                string.Equals(profile.NormalizedNetworkType, parsedHintProfile.NormalizedNetworkType, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(parsedHintProfile.Id) ||
                 string.Equals(profile.Id, parsedHintProfile.Id, StringComparison.OrdinalIgnoreCase)));

            if (inferredMatch is not null)
            {
                return inferredMatch;
            }

            var endpointMatch = profiles.FirstOrDefault(profile =>
                string.Equals(profile.ServerGroupKey, parsedHintProfile.ServerGroupKey, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(profile.Endpoint, parsedHintProfile.Endpoint, StringComparison.OrdinalIgnoreCase));
            if (endpointMatch is not null)
            {
                return endpointMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same two-stage matching as the automatic path above, but for a single link and over
    /// the whole list, Gaming profiles included. A blank link or an unparsable one yields null.
    /// </summary>
    private VlessProfile? FindEquivalentProfile(
        IReadOnlyList<VlessProfile> profiles,
        string? link)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return null;
        }

        var exactMatch = NodeLinkIdentity.FindInList(profiles, link);
        if (exactMatch is not null)
        {
            return exactMatch;
        }

        var parsedProfile = TryParseSelectionHintProfile(link);
        if (parsedProfile is null)
        {
            return null;
        }

        return profiles.FirstOrDefault(profile =>
                   string.Equals(profile.Protocol, parsedProfile.Protocol, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(profile.Host, parsedProfile.Host, StringComparison.OrdinalIgnoreCase) &&
                   profile.Port == parsedProfile.Port &&
                   string.Equals(profile.NormalizedNetworkType, parsedProfile.NormalizedNetworkType, StringComparison.OrdinalIgnoreCase) &&
                   (string.IsNullOrWhiteSpace(parsedProfile.Id) ||
                    string.Equals(profile.Id, parsedProfile.Id, StringComparison.OrdinalIgnoreCase))) ??
               profiles.FirstOrDefault(profile =>
                   string.Equals(profile.ServerGroupKey, parsedProfile.ServerGroupKey, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(profile.Endpoint, parsedProfile.Endpoint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The hint is parsed with the subscription parser and only its first profile is kept. Any
    /// parse exception yields null, so callers just skip that hint.
    /// </summary>
    private VlessProfile? TryParseSelectionHintProfile(string? selectionHint)
    {
        if (string.IsNullOrWhiteSpace(selectionHint))
        {
            return null;
        }

        try
        {
            return _subscriptionService.ParseProfiles(selectionHint).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the list already in memory when there is one, otherwise the cache on disk. Returns
    /// whether a list is available afterwards.
    /// </summary>
    private async Task<bool> TryRestoreCachedProfilesAsync(string? selectionHint, bool logWhenMissing = true)
    {
        if (_profiles.Count > 0)
        {
            EnsureManualSelectionRestoredIfNeeded(false);
            return true;
        }

        try
        {
            // The generation is captured before the await. If a fresh list was applied in the
            // meantime, for example the counter moved from 3 to 4, the older cached list is
            // discarded.
            var generationBeforeRead = _profilesGeneration;
            var cachedProfiles = await _subscriptionService.LoadCachedProfilesAsync();
            if (generationBeforeRead != _profilesGeneration)
            {
                AppendLog("Saved server list was not applied: a newer list arrived while it was being read.");
                return _profiles.Count > 0;
            }

            if (cachedProfiles.Count == 0)
            {
                if (logWhenMissing)
                {
                    AppendLog("No saved server list is available yet.");
                }

                return false;
            }

            ApplyProfiles(cachedProfiles, selectionHint);
            _lastLoadFailed = false;
            _lastLoadFailureWasOffline = false;
            AppendLog($"Loaded saved server list: {cachedProfiles.Count} servers.");
            // This call is not awaited. It is given a snapshot array, so later changes to
            // _profiles do not affect it.
            RefreshProfileAddressCacheAsync(_profiles.ToArray());
            return true;
        }
        catch (Exception ex)
        {
            AppendLog($"Saved server list could not be loaded: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Fetches the subscription, applies it and, when connected, pushes it into the running core.
    /// On failure it records whether the network was the cause, which the startup retries and the
    /// warnings depend on.
    /// </summary>
    private async Task RefreshProfilesAsync(bool showErrors)
    {
        // Snapshot what the current node list is based on BEFORE the awaits:
        // the connection may be restored while the subscription is being
        // fetched, and overwriting its nodes would strand the running core.
        var connectedBeforeRefresh = _isConnected;
        // Reset up front so a successful refresh clears an earlier failure.
        _lastLoadFailed = false;
        _lastLoadFailureWasOffline = false;

        try
        {
            AppendLog(_isConnected ? "Refreshing servers in the background..." : "Refreshing saved server list...");

            var profiles = await _subscriptionService.RefreshAsync();

            // Late-applying a list fetched while another path already took it would
            // skip subscription parsing, server path learning and the core re-apply.
            if (connectedBeforeRefresh != _isConnected)
            {
                AppendLog("Fresh server list was not applied: the connection finished while it was loading. It will be picked up on the next refresh.");
                return;
            }

            // The hint is computed after the fetch, so it reflects the selection as it is when the
            // list is applied.
            var preferredProfileHint = GetSubscriptionSelectionHint();

            ApplyProfiles(profiles, preferredProfileHint);
            // Recorded only on success. IsSubscriptionStale measures the list's age from this
            // time.
            _settings.LastSubscriptionRefreshUtc = DateTimeOffset.UtcNow;
            _subscriptionRefreshWarningKind = SubscriptionRefreshWarningKind.None;
            RefreshProfileAddressCacheAsync(profiles.ToArray());

            AppendLog($"Subscription updated: {profiles.Count} servers.");

            await ApplySubscriptionIdentityFromFetchAsync();

            if (showErrors)
            {
                await ShowMessageAsync(_localization["MessageUpdateTitle"], string.Format(_localization["MessageUpdateBodyFormat"], profiles.Count));
            }

            await RefreshServerPathSetAsync();

            // A running balancer saves the list only once the core took it (below).
            if ((!_isConnected || _coreBalancerCandidates.Count == 0) && profiles.Count > 0)
            {
                try
                {
                    await _subscriptionService.SaveCachedProfilesAsync(profiles);
                }
                catch (Exception ex)
                {
                    AppendLog($"Could not cache refreshed subscription: {ex.Message}");
                }
            }

            if (_isConnected)
            {
                ApplyRunningTunnelNodes();
                if (_coreBalancerCandidates.Count > 0)
                {
                    try
                    {
                        // The plan reports how many endpoints the candidates form. Balancing
                        // counts as active after the refresh when the first candidate's inbound
                        // tag is a high-availability token or the plan has exactly one endpoint.
                        var refreshedCorePlan = await _xrayService.PrepareCoreBalancerAsync(_coreBalancerCandidates);
                        var refreshedBalancingActive = XrayService.IsHighAvailabilityToken(
                            _coreBalancerCandidates[0].InboundTag) || refreshedCorePlan.EndpointCount == 1;
                        AbandonCoreSwitchVerification();
                        // With balancing on, the core chooses the preferred candidate, and a
                        // negative index falls back to candidate 0. With balancing off, candidate
                        // 0 is used directly.
                        var restoredActiveCandidateIndex = _coreBalancingActive
                            ? await _xrayService.SelectPreferredCoreCandidateIndexAsync(_coreBalancerCandidates)
                            : 0;
                        if (restoredActiveCandidateIndex < 0)
                        {
                            restoredActiveCandidateIndex = 0;
                        }

                        var restoredActiveProfile = _coreBalancerCandidates[restoredActiveCandidateIndex];
                        var restoredConfigPath = _xrayService.ConfigPath;
                        // Balancing uses the fixed normal ports. Otherwise fresh loopback ports
                        // are allocated for the listeners outside the tunnel.
                        var refreshNormalLocalPort = _coreBalancingActive
                            ? TunRoutingService.NormalSocksPort
                            : _portAllocator.AllocateLoopbackPort();
                        var refreshNormalHttpLocalPort = _coreBalancingActive
                            ? TunRoutingService.NormalHttpPort
                            : _portAllocator.AllocateLoopbackPort();
                        // Computed with the tunnel still running: if these nodes still make up
                        // the running sub-pool, the rebuilt config excludes the running nodes so
                        // the rebuild can coexist with them and is swapped in gracefully.
                        var excludedNodes = ConnectionSwitchPlanner.ExcludedNodesForCoreRebuild(
                            _coreBalancerCandidates, restoredActiveProfile, _runningTunnelPool);
                        if (excludedNodes.Length == 0 && _isTunnelActive)
                        {
                            AppendLog("The running tunnel's nodes have no equivalent in the refreshed subscription; the core rebuild is coexisting with it without exclusion, and the next reconnect will use the fresh list cleanly.");
                        }

                        // When the TUN tunnel is active its fixed ports are used, otherwise the
                        // ports chosen above.
                        var prepared = await _xrayService.PrepareAsync(
                            restoredActiveProfile,
                            _settings,
                            _isTunnelActive ? TunRoutingService.TunSocksPort : refreshNormalLocalPort,
                            _isTunnelActive ? TunRoutingService.TunHttpPort : refreshNormalHttpLocalPort,
                            _coreBalancerCandidates,
                            normalizeSelectedFinalmask: true,
                            defaultEncryptionParameters: GetDefaultEncryptionParameters(),
                            windowsProxyLocalPortRange: GetCurrentWindowsProxyLocalPortRange(),
                            excludedCandidateNodes: excludedNodes);
                        if (_coreBalancingActive && refreshedBalancingActive)
                        {
                            await _xrayService.SwitchHighAvailabilityCoresAsync(
                                _coreBalancerCandidates,
                                prepared.ServerPort);
                            // A not-yet-confirmed candidate selection switch could otherwise
                            // overwrite the fleet config restored above (the restore has just
                            // cancelled that pending switch; this guard also covers a switch
                            // that has already started writing):
                            // abandon it so the selector-verification loop skips its fallback.
                            AbandonCoreSwitchVerification();
                        }
                        // The applied pool becomes the running pool, which later rebuild checks
                        // compare against the list.
                        _runningTunnelPool = prepared.AppliedPool;

                        // The fetched subscription is saved only after every step above
                        // succeeded: failing earlier used to leave it on disk while the
                        // running core kept serving the previous config, and the startup
                        // cache read would apply it anyway — without the pool rebind
                        // below — closing the health-check and failover listeners.
                        if (profiles.Count > 0)
                        {
                            try
                            {
                                await _subscriptionService.SaveCachedProfilesAsync(profiles);
                            }
                            catch (Exception ex)
                            {
                                AppendLog($"Could not cache refreshed subscription: {ex.Message}");
                            }
                        }

                        // The established-state fields are updated only after the rebuild
                        // succeeded, so a failure leaves them describing the previous config.
                        _lastEstablishedCoreConfigPath = restoredConfigPath;
                        _lastEstablishedTunnelActive = _isTunnelActive;
                        _lastEstablishedCoreBalancingActive = _coreBalancingActive;
                        // The upstream proxy chain is applied again only when no tunnel is running
                        // and the chain is active.
                        if (!_isTunnelActive && _upstreamChainActive)
                        {
                            await ApplyUpstreamProxyChainAsync();
                        }

                        AppendLog("Running connection was updated in place.");
                        AppendLog($"Switched core path to: {restoredActiveProfile.Endpoint}");
                    }
                    catch (Exception ex)
                    {
                        // A failed in-place update is only logged, and the connection keeps
                        // running on its current config.
                        AppendLog($"Could not reapply the refreshed subscription to the running core: {ex.Message}");
                    }
                }

                // Runs whether or not the in-place update succeeded, and only while connected.
                ScheduleTunnelRebuildIfRunningPoolChanged();
            }
        }
        catch (Exception ex)
        {
            // Network failures always count as a failed load. Other errors count only when
            // disconnected, because a connected session keeps its current list. For example, a
            // parse error while connected leaves _lastLoadFailed false but still sets the warning
            // kind.
            _lastLoadFailureWasOffline = IsNetworkRelatedException(ex);
            _lastLoadFailed = !_isConnected || _lastLoadFailureWasOffline;
            _subscriptionRefreshWarningKind = _profiles.Count > 0
                ? SubscriptionRefreshWarningKind.UsingLastKnownList
                : SubscriptionRefreshWarningKind.NoSavedList;
            AppendLog($"Subscription update error: {ex.Message}");

            if (showErrors)
            {
                await ShowMessageAsync(_localization["ErrorInitTitle"], _localization.DescribeException(ex));
            }
        }
        finally
        {
            UpdateUiState();
        }
    }

    /// <summary>
    /// Skips when disconnected, when no running pool is recorded, or when every running node still
    /// matches the list. Otherwise it schedules a rebuild on the UI queue after
    /// ServerSwitchDebounce.
    /// </summary>
    private void ScheduleTunnelRebuildIfRunningPoolChanged()
    {
        if (!_isConnected || _runningTunnelPool.Count == 0 || LiveTunnelPool.IsIntact(_runningTunnelPool, _profiles))
        {
            return;
        }

        AppendLog("A node the running tunnel was started with is gone from the refreshed subscription or its parameters changed. Scheduling one rebuild for the current selection.");
        EnqueueOnUiAndForget(async () =>
        {
            await Task.Delay(ServerSwitchDebounce);
            await RebuildTunnelForChangedPoolAsync();
        }, "Tunnel rebuild after a server list change failed");
    }

    /// <summary>
    /// Checked both before and after taking the action lock, because these states can change while
    /// waiting for it.
    /// </summary>
    private bool CanRebuildTunnelForChangedPool()
    {
        return _isConnected &&
               !_shutdownStarted &&
               !_disconnectRequested &&
               _activeProfile is not null &&
               !_resumeReconnectPending &&
               !_isResumeReconnectRunning &&
               !IsSubscriptionExpired() &&
               HasAuthenticatedSession() &&
               _runningTunnelPool.Count > 0 &&
               !LiveTunnelPool.IsIntact(_runningTunnelPool, _profiles);
    }

    private async Task RebuildTunnelForChangedPoolAsync()
    {
        if (!CanRebuildTunnelForChangedPool())
        {
            return;
        }

        var rebuildStarted = false;
        // _actionLock serializes this with other connection actions, and the busy check inside the
        // lock prevents a rebuild while an action runs.
        await _actionLock.WaitAsync();
        try
        {
            if (_isBusy || !CanRebuildTunnelForChangedPool())
            {
                return;
            }

            VlessProfile? targetProfile;
            // Auto mode targets the same node if it still exists, and a null target leaves the
            // choice to ConnectAsync. Manual mode needs a match for the selected server and
            // otherwise keeps the old tunnel.
            if (_settings.ConnectionMode == ConnectionMode.Auto)
            {
                targetProfile = LiveTunnelPool.FindSameNode(_profiles, _activeProfile);
            }
            else
            {
                var selected = GetSelectedProfile();
                targetProfile = selected is null ? null : FindEquivalentProfile(_profiles, selected.OriginalLink);
                if (targetProfile is null)
                {
                    AppendLog("The running tunnel's server left the subscription and nothing is selected in its place. Keeping the tunnel as is until a server is chosen.");
                    return;
                }
            }

            rebuildStarted = true;
            SetBusy(true, _localization["StatusSwitchingServer"]);
            AppendLog("Rebuilding the tunnel for the refreshed server list" + (targetProfile is null ? " (auto mode picks the target)." : $" via {targetProfile.DisplayName}."));
            // The running infrastructure is stopped before reconnecting. The reconnect skips the
            // subscription refresh because the list was just fetched.
            await StopConnectionInfrastructureAsync(false, null);
            _disconnectRequested = false;
            await ConnectAsync(targetProfile, skipSubscriptionRefresh: true, showUserErrors: false);
        }
        catch (Exception ex)
        {
            AppendLog($"Tunnel rebuild for the refreshed server list failed: {ex.Message}");
        }
        finally
        {
            // Busy is cleared only when this path set it, and the lock is released on every exit.
            if (rebuildStarted)
            {
                SetBusy(false);
            }

            _actionLock.Release();
        }

        // Outside the lock, a rebuild that left the app disconnected hands over to the
        // resume-reconnect path, unless the subscription expired or shutdown began.
        if (rebuildStarted && !_isConnected && !_shutdownStarted && !IsSubscriptionExpired())
        {
            _resumeReconnectPending = true;
            ScheduleResumeReconnect("Rebuilding the tunnel for the refreshed server list did not bring it up.");
        }
    }

    /// <summary>
    /// The list is stale when no refresh was ever recorded or the last one is at least maxAge old.
    /// For example, with maxAge of 6 hours, a refresh exactly 6 hours ago is already stale.
    /// </summary>
    private bool IsSubscriptionStale(TimeSpan maxAge)
    {
        return _settings.LastSubscriptionRefreshUtc is not { } refreshedUtc
            || DateTimeOffset.UtcNow - refreshedUtc >= maxAge;
    }

    /// <summary>
    /// force skips only the age test. A missing session, a running action, a pending startup retry
    /// or an active connection warm-up still prevent the refresh.
    /// </summary>
    private async Task EnsureSubscriptionFreshAsync(bool force, TimeSpan maxAge, bool showErrors)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        var stale = IsSubscriptionStale(maxAge);
        if (!force && !stale)
        {
            return;
        }

        if (_isBusy)
        {
            return;
        }

        // While a startup retry is pending, its own attempt performs the refresh in
        // TryStartupConnectAfterNetworkAsync.
        if (_startupConnectPendingForNetwork || IsConnectionWarmupActive())
        {
            return;
        }

        await RefreshProfilesAsync(showErrors);
    }
}
