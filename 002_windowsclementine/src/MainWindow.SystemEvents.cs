using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine
{
    /// <summary>
    /// The application's single top-level WinUI 3 window.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Decides whether an attachment should be treated as an image. A declared MIME type such
        /// as "image/png" wins, in any letter case. Otherwise the file extension is mapped through
        /// GuessSupportAttachmentMimeType. Path.GetExtension returns an empty string for a name
        /// with no extension, so that case also goes through the guess.
        /// </summary>
        private static bool IsImageSupportAttachment(SupportAttachmentItem attachment)
        {
            if (!string.IsNullOrWhiteSpace(attachment.MimeType) &&
                attachment.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Reached when MimeType is null, blank, or not an image type; the guessed type then
            // decides alone.
            return GuessSupportAttachmentMimeType(Path.GetExtension(attachment.FileName))
                .StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the centered date pill placed between chat messages from different days. The
        /// outer Grid stretches to the full width so the Border can center inside it. Both brushes
        /// are looked up once, here, for whichever theme is active at creation time.
        /// </summary>
        private FrameworkElement CreateSupportDayDivider(DateTimeOffset localDate)
        {
            var root = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var pill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(12, 5, 12, 5),
                Background = GetThemedBrush("SupportDayDividerBackgroundBrush"),
                CornerRadius = new CornerRadius(10),
                Child = new TextBlock
                {
                    Text = GetSupportDayLabel(localDate),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = GetThemedBrush("SupportDayDividerForegroundBrush")
                }
            };

            root.Children.Add(pill);
            return root;
        }

        /// <summary>
        /// Resolves a brush for the current theme of RootLayout. It tries the "Light" or "Dark"
        /// theme dictionary first, then the application-level resources. If neither holds a Brush
        /// under the key, it returns a transparent brush, so callers never receive null and a
        /// missing resource simply renders invisibly.
        /// </summary>
        private Brush GetThemedBrush(string resourceKey)
        {
            // Any ActualTheme other than Light selects the dark dictionary.
            var themeKey = RootLayout.ActualTheme == ElementTheme.Light ? "Light" : "Dark";
            if (Application.Current.Resources.ThemeDictionaries.TryGetValue(themeKey, out var themeDictionaryValue) &&
                themeDictionaryValue is ResourceDictionary themeDictionary &&
                themeDictionary.TryGetValue(resourceKey, out var brushValue) &&
                brushValue is Brush themedBrush)
            {
                return themedBrush;
            }

            if (Application.Current.Resources.TryGetValue(resourceKey, out var fallbackBrushValue) &&
                fallbackBrushValue is Brush fallbackBrush)
            {
                return fallbackBrush;
            }

            return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        /// <summary>
        /// Labels a divider by comparing calendar dates against the local clock. The current day
        /// and the previous day get localized words; a message from two days ago or earlier gets
        /// the current culture's long date pattern ("D"). Only the Date part is compared, so the
        /// time of day never affects the label.
        /// </summary>
        private string GetSupportDayLabel(DateTimeOffset localDate)
        {
            var today = DateTimeOffset.Now.Date;
            if (localDate.Date == today)
            {
                return _localization["SupportDayToday"];
            }

            if (localDate.Date == today.AddDays(-1))
            {
                return _localization["SupportDayYesterday"];
            }

            // Uses the offset carried by localDate, which callers are expected to have converted
            // to local time already.
            return localDate.ToString("D", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts the timestamp to local time before formatting it as 24-hour "HH:mm". For
        /// example, 12:05 UTC on a machine at +02:00 shows as 14:05. A null timestamp yields an
        /// empty string rather than a placeholder.
        /// </summary>
        private static string FormatSupportMessageTime(DateTimeOffset? value)
        {
            return value?.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// Toggles the dialog's busy state in one place. The flag, the spinner and the input
        /// controls all follow isBusy. The send button is not set directly: it goes through
        /// UpdateSupportDialogComposerState so that the cooldown and empty-text rules still apply
        /// when busy ends.
        /// </summary>
        private void SetSupportDialogBusy(SupportDialogContext context, bool isBusy)
        {
            context.IsBusy = isBusy;
            context.LoadingRing.IsActive = isBusy;
            context.LoadingRing.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            context.NotificationModeComboBox.IsEnabled = !isBusy;
            context.ComposerTextBox.IsEnabled = !isBusy;
            UpdateSupportDialogComposerState(context, isBusy);
        }

        /// <summary>
        /// The InfoBar opens only when asked to and the message is not blank. Visibility follows
        /// IsOpen, so a closed bar collapses and takes no layout space.
        /// </summary>
        private void ShowSupportDialogStatus(SupportDialogContext context, string message, InfoBarSeverity severity, bool isOpen)
        {
            context.StatusInfoBar.Message = message;
            context.StatusInfoBar.Severity = severity;
            context.StatusInfoBar.IsOpen = isOpen && !string.IsNullOrWhiteSpace(message);
            context.StatusInfoBar.Visibility = context.StatusInfoBar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns a fresh array with four options in the order None, InApp, Email, Both. The
        /// labels come from the current localization each time the method is called.
        /// </summary>
        private SupportModeOption[] BuildSupportModeOptions()
        {
            return
            [
                new SupportModeOption(_localization["SupportDialogModeNone"], SupportNotificationMode.None),
                new SupportModeOption(_localization["SupportDialogModeInApp"], SupportNotificationMode.InApp),
                new SupportModeOption(_localization["SupportDialogModeEmail"], SupportNotificationMode.Email),
                new SupportModeOption(_localization["SupportDialogModeBoth"], SupportNotificationMode.Both)
            ];
        }

        /// <summary>
        /// Shows a toast for an incoming support message. Only the first non-empty line of the body
        /// is used. If that line is whitespace only, the first attachment's file name is used
        /// instead; if that is also unavailable, the localized load-failed text is shown.
        /// </summary>
        private void ShowSupportBalloon(SupportMessageItem message)
        {
            // Example: "  \nHello" splits into "  " and "Hello". The first entry trims to empty,
            // so the attachment fallback below runs; "Hello" is never reached.
            var body = message.Body?
                .Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?
                .Trim();

            if (string.IsNullOrWhiteSpace(body) && message.Attachments.Count > 0)
            {
                body = message.Attachments[0].FileName;
            }

            ShowLocalToast(
                _localization["SupportNotificationTitle"],
                string.IsNullOrWhiteSpace(body) ? _localization["SupportDialogLoadFailed"] : body, isWarning: false);
        }

        /// <summary>
        /// The cooldown counts as active only while strictly positive time remains.
        /// </summary>
        private bool IsSupportSendCooldownActive()
        {
            return GetSupportSendCooldownRemaining() > TimeSpan.Zero;
        }

        /// <summary>
        /// Clamps the remaining time at zero. A deadline 10 seconds in the past gives -10s and
        /// returns zero; the MinValue reset written by the timer tick also gives zero.
        /// </summary>
        private TimeSpan GetSupportSendCooldownRemaining()
        {
            var remaining = _supportSendCooldownUntilUtc - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>
        /// Sets the deadline and refreshes both the main composer and any open dialog at once.
        /// Without this refresh the send buttons would stay enabled until the first timer tick. The
        /// timer is started only if it is not already running, so repeated sends extend the
        /// deadline without stacking timers.
        /// </summary>
        private void StartSupportSendCooldown()
        {
            _supportSendCooldownUntilUtc = DateTimeOffset.UtcNow + SupportSendCooldownDuration;
            if (!_supportSendCooldownTimer.IsEnabled)
            {
                _supportSendCooldownTimer.Start();
            }

            UpdateSupportComposerState();
            if (_activeSupportDialog != null)
            {
                UpdateSupportDialogComposerState(_activeSupportDialog, isBusy: false);
            }
        }

        /// <summary>
        /// Each tick refreshes both composers so the tooltip countdown advances. Once the deadline
        /// has passed, the timer stops and the deadline resets to MinValue; the final refresh on
        /// that tick re-enables the send buttons.
        /// </summary>
        private void OnSupportSendCooldownTimerTick(object? sender, object e)
        {
            if (!IsSupportSendCooldownActive())
            {
                _supportSendCooldownTimer.Stop();
                _supportSendCooldownUntilUtc = DateTimeOffset.MinValue;
            }

            UpdateSupportComposerState();
            if (_activeSupportDialog != null)
            {
                UpdateSupportDialogComposerState(_activeSupportDialog, isBusy: false);
            }
        }

        /// <summary>
        /// Send is enabled only when all three hold: not busy, no cooldown left, and non-blank
        /// composer text. While the cooldown runs, the tooltip appends the remaining time as
        /// minutes:seconds. For example, 75 seconds remaining shows the localized send label
        /// followed by "(01:15)".
        /// </summary>
        private void UpdateSupportDialogComposerState(SupportDialogContext context, bool isBusy)
        {
            var cooldownRemaining = GetSupportSendCooldownRemaining();
            context.SendButton.IsEnabled = !isBusy
                && cooldownRemaining <= TimeSpan.Zero
                && !string.IsNullOrWhiteSpace(context.ComposerTextBox.Text);

            ToolTipService.SetToolTip(
                context.SendButton,
                cooldownRemaining > TimeSpan.Zero
                    ? $"{_localization["SupportDialogSendButton"]} ({cooldownRemaining:mm\\:ss})"
                    : _localization["SupportDialogSendButton"]);
        }

        /// <summary>
        /// Reacts to the core process stopping. An expected stop, or a stop while neither connected
        /// nor waiting to restore, is only logged. This first check runs before queueing so that
        /// those cases never reach the UI thread.
        /// </summary>
        private void OnXrayProcessExited(object? sender, XrayProcessExitedEventArgs args)
        {
            if ((!_isConnected && !_resumeReconnectPending) || args.WasExpected)
            {
                AppendLog($"Xray exit handler ignored the process stop (exit code {args.ExitCode}) " +
                          $"because connected={_isConnected}, resumePending={_resumeReconnectPending}, " +
                          $"wasExpected={args.WasExpected}.");
                return;
            }

            // The same conditions are checked again on the UI thread, because connection state can
            // change between queueing this work and running it.
            EnqueueOnUiAndForget(async () =>
            {
                if (!_isConnected && !_resumeReconnectPending)
                {
                    return;
                }

                if (args.WasExpected)
                {
                    return;
                }

                // The target is resolved before _activeProfile is cleared below, so the active
                // profile can still serve as a candidate. tunnelLive is false because the process
                // is gone even though _isConnected is still true at this point.
                var reconnectTarget = ResolveResumeReconnectTargetProfile(tunnelLive: false);
                _disconnectRequested = true;
                await EngageKillSwitchProactivelyAsync(false);

                // Route cleanup failures are logged and swallowed, so the connection state below
                // is reset regardless of whether cleanup succeeded.
                try
                {
                    await _tunRoutingService.DisableAsync(forceCleanup: true);
                    await _tunRoutingService.DisablePinnedServerRouteAsync(forceCleanup: true);
                }
                catch (Exception ex)
                {
                    AppendLog($"Failed to remove managed routes after unexpected Xray exit: {ex.Message}");
                }

                // Records the restore target by its OriginalLink so the scheduled reconnect can
                // find it after the fields below are cleared.
                if (reconnectTarget != null)
                {
                    _resumeReconnectPending = true;
                    _resumeReconnectProfileId = reconnectTarget.OriginalLink;
                }

                _activeProfile = null;
                _isConnected = false;
                _activeConnectionMode = null;
                _activeOutboundInterfaceFingerprint = null;
                _activeOutboundInterface = null;
                ResetAutoFailoverHealthState();
                ClearConnectionMetrics();
                CancelConnectionWarmup();
                // Stamping the mutation time makes route-change events caused by this cleanup fall
                // inside the self-noise window of IsNetworkChangeSelfNoise.
                _lastConnectionMutationUtc = DateTimeOffset.UtcNow;
                AppendLog($"Xray stopped unexpectedly (exit code {args.ExitCode}). Native TUN route cleanup was applied.");
                UpdateUiState();

                // With no target, abandon is called with restoreWasExpected true. This makes the
                // user see a restore failure even when no restore was pending before the exit.
                if (!_shutdownStarted)
                {
                    if (reconnectTarget != null)
                    {
                        ScheduleResumeReconnect("Xray stopped while the VPN was expected to be active.");
                    }
                    else
                    {
                        AbandonResumeReconnectWithoutTarget(
                            "Xray stopped while the VPN was expected to be active.",
                            restoreWasExpected: true);
                    }
                }
            }, "Unexpected Xray exit handler failed", DispatcherQueuePriority.Normal);
        }

        /// <summary>
        /// Marshals the degraded-binding warning onto the UI thread. The delegate returns a
        /// completed task because EnqueueOnUiAndForget takes an asynchronous callback.
        /// </summary>
        private void OnUplinkBindingDegraded(object? sender, EventArgs e)
        {
            EnqueueOnUiAndForget(() =>
            {
                ShowOtherWarningBalloon(
                    _localization["UplinkBindingDegradedTitle"],
                    _localization["UplinkBindingDegradedMessage"]);
                return Task.CompletedTask;
            }, "Uplink binding degradation notice failed", DispatcherQueuePriority.Normal);
        }

        /// <summary>
        /// Power events are queued to the UI thread before any state is touched. TryEnqueue returns
        /// false when the dispatcher queue no longer accepts work, and the skip is logged.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                HandlePowerModeChanged(e.Mode, "SystemEvents.PowerModeChanged");
            }))
            {
                AppendLog($"Power event {e.Mode} skipped: UI dispatcher is not available.");
            }
        }

        /// <summary>
        /// Only Resume and Suspend produce a log entry. Any other mode, such as a status change,
        /// falls through the switch with no action at all.
        /// </summary>
        private void HandlePowerModeChanged(PowerModes mode, string source)
        {
            switch (mode)
            {
                case PowerModes.Resume:
                    LogPowerTransition($"{source}: system resumed from sleep");
                    return;
                case PowerModes.Suspend:
                    LogPowerTransition($"{source}: system is entering sleep");
                    return;
            }
        }

        private void LogPowerTransition(string reason)
        {
            // No recovery action is taken on a power transition: the tunnel survives
            // sleep intact, and a genuinely dead tunnel is caught by the health check
            // and the Xray exit handler instead.
            AppendLog(
                $"{reason}. The tunnel is left alone: it survives sleep intact. " +
                "Health checks and the Xray exit handler stay in charge.");
        }

        /// <summary>
        /// Both network watchers funnel into HandleNetworkAddressChanged on the UI thread. This
        /// handler also logs the reason it was given.
        /// </summary>
        private void OnWatchedNetworkChanged(object? sender, string reason)
        {
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                AppendLog($"Windows reported a network change: {reason}.");
                HandleNetworkAddressChanged();
            }))
            {
                AppendLog($"Network change ({reason}) skipped: UI dispatcher is not available.");
            }
        }

        /// <summary>
        /// NetworkChange raises this event on a background thread, so the handler is queued to the
        /// dispatcher rather than called directly.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            if (!DispatcherQueue.TryEnqueue(HandleNetworkAddressChanged))
            {
                AppendLog("Network address change skipped: UI dispatcher is not available.");
            }
        }

        /// <summary>
        /// Re-evaluates the device network first, then chooses one path in priority order: pending
        /// startup auto-connect, then pending resume reconnect, then a routine reconnect check.
        /// Each branch returns, so at most one scheduler runs per event.
        /// </summary>
        private void HandleNetworkAddressChanged()
        {
            EvaluateDeviceNetworkIfNeeded(immediate: true);

            if (_startupConnectPendingForNetwork)
            {
                ScheduleStartupConnectAttempt(
                    "Network interface changed while startup auto-connect was pending.",
                    NetworkReconnectDebounce);
                return;
            }

            if (_resumeReconnectPending)
            {
                ScheduleResumeReconnect("Network interface changed while resume reconnect was pending.");
                return;
            }

            ScheduleNetworkReconnect("Network interface change detected.");
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            if (!DispatcherQueue.TryEnqueue(() => HandleNetworkAvailabilityChanged(e.IsAvailable)))
            {
                AppendLog("Network availability change skipped: UI dispatcher is not available.");
            }
        }

        /// <summary>
        /// Applies the same priority order as HandleNetworkAddressChanged, except on loss. When the
        /// network goes away, a connected VPN only triggers a notification and nothing is
        /// scheduled, because reconnecting without a network cannot succeed.
        /// </summary>
        private void HandleNetworkAvailabilityChanged(bool isAvailable)
        {
            EvaluateDeviceNetworkIfNeeded(immediate: true);

            if (!isAvailable)
            {
                if (_isConnected)
                {
                    AppendLog("Network became unavailable while the VPN was connected.");
                    NotifyNetworkLost();
                }

                return;
            }

            if (_startupConnectPendingForNetwork)
            {
                ScheduleStartupConnectAttempt(
                    "Network became available while startup auto-connect was pending.",
                    NetworkReconnectDebounce);
                return;
            }

            if (_resumeReconnectPending)
            {
                ScheduleResumeReconnect("Network became available while resume reconnect was pending.");
                return;
            }

            ScheduleNetworkReconnect("Network became available.");
        }

        /// <summary>
        /// Starts a debounced two-pass check after a network change. Each call cancels the previous
        /// sequence, so a burst of events leaves only the last sequence running. The first pass
        /// runs after NetworkChangeSettleDelay. The second runs after a further
        /// NetworkReconnectDebounce plus NetworkRouteRecoveryPollInterval, which catches a tunnel
        /// that broke after the first check had passed.
        /// </summary>
        private void ScheduleNetworkReconnect(string reason)
        {
            if (!_isConnected || _isBusy || _shutdownStarted || _activeProfile == null)
            {
                return;
            }

            // Events that arrive shortly after this window's own route changes are treated as
            // self-caused and ignored.
            if (IsNetworkChangeSelfNoise(out var elapsedSinceMutation))
            {
                AppendLog($"{reason} Ignored because Clementine changed VPN routes " +
                          $"{elapsedSinceMutation.TotalSeconds:0}s ago.");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // This throttle measures from the last connection mutation, not from the last
            // reconnect attempt.
            if (now - _lastConnectionMutationUtc < ReconnectAttemptThrottle)
            {
                return;
            }

            // The old source is cancelled before it is disposed, so its pending Task.Delay ends
            // with OperationCanceledException rather than running on.
            _networkChangeReconnectCts?.Cancel();
            _networkChangeReconnectCts?.Dispose();
            var reconnectCancellationSource = new CancellationTokenSource();
            _networkChangeReconnectCts = reconnectCancellationSource;
            _isNetworkReconnectPending = true;
            var cancellationToken = reconnectCancellationSource.Token;

            _ = Task.Run(
                async () =>
                {
                    try
                    {
                        await Task.Delay(NetworkChangeSettleDelay, cancellationToken);
                        if (_shutdownStarted)
                        {
                            return;
                        }

                        // TryRefreshRoutesAfterNetworkChangeAsync reads UI-owned state, so each
                        // pass is queued to the dispatcher instead of being awaited on the pool
                        // thread.
                        DispatcherQueue.TryEnqueue(() => _ = TryRefreshRoutesAfterNetworkChangeAsync(reason));
                        await Task.Delay(NetworkReconnectDebounce, cancellationToken);
                        if (_shutdownStarted)
                        {
                            return;
                        }

                        await Task.Delay(NetworkRouteRecoveryPollInterval, cancellationToken);
                        if (_shutdownStarted)
                        {
                            return;
                        }

                        DispatcherQueue.TryEnqueue(() => _ = TryRefreshRoutesAfterNetworkChangeAsync(reason));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        // Clears the pending flag only if this sequence's source is still the
                        // current one. A superseded sequence finishing late would otherwise clear
                        // the flag belonging to its replacement. The comparison runs on the UI
                        // thread, where the field is assigned.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (ReferenceEquals(_networkChangeReconnectCts, reconnectCancellationSource))
                            {
                                _isNetworkReconnectPending = false;
                            }
                        });
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// True while a network change is still being dealt with.
        /// </summary>
        private bool HasPendingNetworkRecovery()
        {
            // True if any of three holds: a resume restore is pending, a restore attempt is
            // running, or a network-change check sequence has not yet finished.
            return _resumeReconnectPending ||
                   _isResumeReconnectRunning ||
                   _isNetworkReconnectPending;
        }

        /// <summary>
        /// Uses _isConnected as the liveness flag. The exit handler calls the overload directly
        /// with false instead.
        /// </summary>
        private VlessProfile? ResolveResumeReconnectTargetProfile()
        {
            return ResolveResumeReconnectTargetProfile(_isConnected);
        }

        /// <summary>
        /// Delegates the choice to ReconnectTargetResolver, passing every candidate it may
        /// consider: the profile list, the recorded restore id, the active profile, the last
        /// successful link, the current selection and the liveness flag. FindEquivalentProfile is
        /// passed as the matching function.
        /// </summary>
        private VlessProfile? ResolveResumeReconnectTargetProfile(bool tunnelLive)
        {
            return ReconnectTargetResolver.Resolve(
                _profiles,
                _resumeReconnectProfileId,
                _activeProfile,
                _settings.LastSuccessfulProfileOriginalLink,
                GetSelectedProfile(),
                tunnelLive,
                FindEquivalentProfile);
        }

        /// <summary>
        /// Clears the pending restore and logs why it was dropped. A failure notice is shown only
        /// if a restore was pending, or was expected by the caller, and the VPN is not connected.
        /// This avoids a false alarm when a connection already exists.
        /// </summary>
        private void AbandonResumeReconnectWithoutTarget(string reason, bool restoreWasExpected = false)
        {
            var wasPending = _resumeReconnectPending;
            _resumeReconnectPending = false;
            _resumeReconnectProfileId = null;
            AppendLog($"{reason} VPN restore not scheduled: the server the tunnel used is no longer " +
                      "in the subscription and no other server is selected.");
            if ((wasPending || restoreWasExpected) && !_isConnected)
            {
                NotifyResumeRestoreFailed();
            }
            UpdateUiState();
        }

        /// <summary>
        /// Records a restore target and arms a timeout that forces the restore attempt to run.
        /// Shutdown aborts immediately. An expired subscription drops any pending restore. A
        /// missing target abandons the restore through AbandonResumeReconnectWithoutTarget.
        /// </summary>
        private void ScheduleResumeReconnect(string reason)
        {
            if (_shutdownStarted)
            {
                return;
            }

            if (IsSubscriptionExpired())
            {
                _resumeReconnectPending = false;
                _resumeReconnectProfileId = null;
                AppendLog($"{reason} VPN restore not scheduled because the subscription is expired.");
                UpdateUiState();
                return;
            }

            var targetProfile = ResolveResumeReconnectTargetProfile();
            if (targetProfile == null)
            {
                AbandonResumeReconnectWithoutTarget(reason);
                return;
            }

            // The target is recorded before the running check, so a restore already in progress
            // still sees the latest target and the pending flag.
            _resumeReconnectPending = true;
            _resumeReconnectProfileId = targetProfile.OriginalLink;

            if (_isResumeReconnectRunning)
            {
                AppendLog($"{reason} VPN restore is already running; keeping reconnect pending.");
                UpdateUiState();
                return;
            }

            // Each call restarts the timeout. Repeated network events therefore keep pushing the
            // forced attempt back until ResumeAdapterRecoveryTimeout passes with no new call.
            _resumeReconnectCts?.Cancel();
            _resumeReconnectCts?.Dispose();
            _resumeReconnectCts = new CancellationTokenSource();
            var cancellationToken = _resumeReconnectCts.Token;
            AppendLog($"{reason} Scheduling VPN restore after resume.");

            _ = Task.Run(
                async () =>
                {
                    try
                    {
                        await Task.Delay(ResumeAdapterRecoveryTimeout, cancellationToken);
                        if (!_shutdownStarted)
                        {
                            // forceAfterTimeout is true because the adapter-recovery wait has
                            // fully elapsed by this point.
                            DispatcherQueue.TryEnqueue(() => _ = TryRunPendingResumeReconnectAsync(forceAfterTimeout: true));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Decides, after a network change has settled, whether the running tunnel has to be
        /// rebuilt.
        ///
        /// <para>
        /// The event by itself is not proof, so the decisive signal is a live health probe -
        /// a tunnel that still passes its health check is left completely alone, and a dead
        /// one is rebuilt promptly instead of leaving traffic blocked.
        /// </para>
        /// </summary>
        private async Task TryRefreshRoutesAfterNetworkChangeAsync(string reason)
        {
            // Guard conditions are repeated here because this method runs from queued work, and
            // the state may have changed since it was scheduled.
            if (!_isConnected || _isBusy || _shutdownStarted || _activeProfile == null)
            {
                return;
            }

            if (IsNetworkChangeSelfNoise(out var elapsedSinceMutation))
            {
                AppendLog($"{reason} Reconnect skipped because VPN routes are still settling " +
                          $"({elapsedSinceMutation.TotalSeconds:0}s).");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // This throttle uses _lastReconnectAttemptUtc, which is set only when a rebuild is
            // decided, unlike the mutation timestamp used by ScheduleNetworkReconnect.
            if (now - _lastReconnectAttemptUtc < ReconnectAttemptThrottle)
            {
                return;
            }

            try
            {
                // The server address is resolved once here and passed on, so the interface handler
                // does not resolve it a second time.
                var activeDestinationAddress = await ResolveProfileIpv4Async(_activeProfile);

                // Server-specific handling first: a preferred-uplink switch re-pins
                // the server route without touching the core unless a rebuild is
                // provably needed for the bypass.
                if (await TryHandlePhysicalInterfaceChangeAsync(reason, activeDestinationAddress))
                {
                    return;
                }

                var healthy = await _xrayService.CheckCurrentConnectionAsync();
                if (healthy)
                {
                    ResetAutoFailoverHealthState();
                    AppendLog($"{reason} VPN is healthy. Keeping the current Xray session.");
                    return;
                }

                // The grace retry is taken only when the flag is clear. If an earlier call left
                // the flag set, for example because an exception escaped after it was set, one
                // failed probe proceeds directly to the checks below.
                if (!_networkChangeProbeFailedOnce)
                {
                    _networkChangeProbeFailedOnce = true;
                    AppendLog($"{reason} VPN health check failed once right after the network change. " +
                              "Waiting for the stack to settle before deciding.");
                    await Task.Delay(NetworkChangeSettleDelay);
                    if (await _xrayService.CheckCurrentConnectionAsync())
                    {
                        _networkChangeProbeFailedOnce = false;
                        ResetAutoFailoverHealthState();
                        AppendLog($"{reason} VPN answered on the second try. Keeping the current Xray session.");
                        return;
                    }
                }

                // The probe failure can mean the device lost the network entirely.
                // Rebuilding then achieves nothing and would only tear down a working
                // session.
                if (!await IsDeviceOnlineAsync(probeTimeoutSeconds: 1))
                {
                    // Every exit path past this point clears the flag, so the next network change
                    // gets its grace retry again.
                    _networkChangeProbeFailedOnce = false;
                    AppendLog($"{reason} The device has no network at all, so the tunnel is left alone: " +
                              "reconnecting would only tear down a working session and block traffic for nothing.");
                    return;
                }

                // Within the guard window a failed probe is more likely the route
                // change's fault than a dead tunnel. The periodic health check still
                // catches a genuinely dead tunnel once the window is over.
                if (IsConnectionWarmupActive())
                {
                    _networkChangeProbeFailedOnce = false;
                    AppendLog($"{reason} The health check failed twice, but the transport is still " +
                              "inside the post-re-pin guard window: the route change deliberately broke it " +
                              "and Xray is re-establishing it. Keeping the current session; the periodic " +
                              "health check decides once the window is over.");
                    return;
                }

                _networkChangeProbeFailedOnce = false;
                // The attempt time is stamped before the state is re-checked, so a rebuild that is
                // skipped below still counts toward the throttle.
                _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                // The awaits above yield the UI thread, so the connection may have been dropped or
                // become busy in the meantime.
                if (!_isConnected || _isBusy || _shutdownStarted || _activeProfile == null)
                {
                    return;
                }

                _resumeReconnectPending = true;
                _resumeReconnectProfileId = _activeProfile.OriginalLink;
                AppendLog($"{reason} VPN health check failed twice after the network change. " +
                          "Scheduling a reconnect instead of keeping the old Xray session alive.");
                ScheduleResumeReconnect($"{reason} VPN health check failed twice after the network change.");
            }
            catch (Exception ex)
            {
                // Errors from address resolution, probes or re-pinning are only logged; no
                // reconnect is scheduled from this path.
                AppendLog($"Network-change route refresh skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles a change of the real (non-TUN) uplink, such as Wi-Fi switching to
        /// Ethernet without the Wi-Fi adapter reporting an IP change.
        ///
        /// <para>
        /// The server route is re-pinned on the new uplink once that uplink verifiably reaches
        /// the server. When the DIRECT outbound binding changed and something routes through it,
        /// the new uplink is handed to the core live where supported, otherwise a reconnect is
        /// scheduled.
        /// </para>
        ///
        /// <para>Returns whether the change was actually handled, so callers do not clear
        /// their pending-restore state on a silent skip.</para>
        /// </summary>
        private async Task<bool> TryHandlePhysicalInterfaceChangeAsync(
            string reason,
            IPAddress? resolvedDestinationAddress = null)
        {
            // Returns false for every skip: not connected, no preferred interface, unchanged
            // fingerprint, probe cooldown, or an unreachable server. Returns true once it has
            // re-pinned the route or scheduled a rebuild.
            if (!_isConnected || _isBusy || _shutdownStarted || _activeProfile == null)
            {
                return false;
            }

            // The profile is copied to a local because _activeProfile can be cleared while this
            // method is suspended at an await.
            var activeProfile = _activeProfile;
            var preferred = _tunRoutingService.GetPreferredPhysicalInterface();
            if (preferred == null)
            {
                return false;
            }

            var newFingerprint = BuildOutboundInterfaceFingerprint(preferred);
            // An identical fingerprint means the uplink has not changed, so there is nothing to
            // do.
            if (string.Equals(_activeOutboundInterfaceFingerprint, newFingerprint, StringComparison.Ordinal))
            {
                return false;
            }

            var previous = _activeOutboundInterface;
            var previousName = previous?.InterfaceName ?? "unknown";

            // A vanished previous uplink that cannot be rebound live forces an immediate rebuild.
            // When live rebinding is supported, this case falls through to the probe path instead,
            // and the cooldown below does not apply because the old interface is unusable.
            if (previous != null
                && !_xrayService.SupportsLiveUplinkRebinding
                && !_tunRoutingService.IsInterfaceStillUsable(previous.InterfaceIndex))
            {
                _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                _lastUplinkChangeUtc = DateTimeOffset.UtcNow;
                _resumeReconnectPending = true;
                _resumeReconnectProfileId = activeProfile.OriginalLink;
                AppendLog($"{reason} The previous uplink ({previousName}) is gone, not merely deprioritised: " +
                          $"the core's transport cannot be re-established on an adapter that no longer exists. " +
                          $"Rebuilding on {preferred.InterfaceName} right away instead of waiting out the guard window.");
                ScheduleResumeReconnect($"{reason} The previous uplink disappeared.");
                return true;
            }

            // The cooldown applies only while the old uplink is still usable or unknown. For
            // example, a second switch event shortly after the last attempt returns false here
            // without probing.
            if ((previous == null || _tunRoutingService.IsInterfaceStillUsable(previous.InterfaceIndex))
                && DateTimeOffset.UtcNow - _lastInterfaceSwitchAttemptUtc < InterfaceSwitchProbeCooldown)
            {
                // Bounds the probe/log cadence while Windows settles the preference after the
                // uplink comes back. Skipped when the previous uplink is gone.
                return false;
            }

            // Stamped before probing, so a failed probe also starts the cooldown.
            _lastInterfaceSwitchAttemptUtc = DateTimeOffset.UtcNow;

            // Only move to the preferred uplink once it verifiably reaches the server;
            // otherwise stay on the old interface.
            var probe = await _xrayService.ProbeProfileAsync(activeProfile, preferred);
            // The old fingerprint is kept on failure, so the next network event tries this switch
            // again.
            if (!probe.Success)
            {
                AppendLog($"{reason} Preferred uplink {preferred.InterfaceName} can't reach " +
                          $"{activeProfile.DisplayName}; staying on {previousName}.");
                return false;
            }

            try
            {
                // The caller's address is reused when given. A null result passes null as the
                // destination list instead of an empty array.
                var activeDestinationAddress = resolvedDestinationAddress ?? await ResolveProfileIpv4Async(activeProfile);

                // Everything re-pinned below (the balancer candidates or the server's
                // tunnel hosts) has to move with the preferred uplink, or they stay
                // pinned to the old interface while the transport migrates.
                await _tunRoutingService.EnablePinnedServerRoutesAsync(
                    _coreBalancerCandidates.Count > 0
                        ? _coreBalancerCandidates.Select(profile => profile.Host)
                        : activeProfile.TunnelHosts,
                    preferred,
                    activeDestinationAddress == null ? null : [activeDestinationAddress]);
                // The active interface and fingerprint are updated only after the pin succeeds. If
                // re-pinning throws, the old values remain and a later event retries.
                _activeOutboundInterface = preferred;
                _activeOutboundInterfaceFingerprint = newFingerprint;
                _lastConnectionMutationUtc = DateTimeOffset.UtcNow;

                // Re-pinning the server route severs the surviving core's transport,
                // so result probes must not verdict on that noise during the guard window.
                _connectionWarmupGuardUntilUtc = DateTimeOffset.UtcNow + ConnectionWarmupGuardWindow;
                _lastUplinkChangeUtc = DateTimeOffset.UtcNow;

                ResetAutoFailoverHealthState();
                AppendLog($"{reason} Preferred uplink changed from {previousName} to {preferred.InterfaceName}. " +
                          "Re-pinned the server route; Xray re-establishes its transport on the new uplink " +
                          "without a restart.");
                // Only a change of adapter name is announced. The same adapter with a new address
                // is re-pinned silently.
                if (!string.Equals(previousName, preferred.InterfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    NotifyInterfaceChanged(previousName, preferred.InterfaceName);
                }

                // The binding counts as changed when the interface name differs (ignoring case) or
                // the local address differs (exact match). With no previous interface, the null
                // name differs from any named preferred interface, so this is treated as a change.
                var bindingHasChanged = !string.Equals(
                        previous?.InterfaceName,
                        preferred.InterfaceName,
                        StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(
                        previous?.LocalAddress,
                        preferred.LocalAddress,
                        StringComparison.Ordinal);

                // The DIRECT outbound is only used on split-tunnel routes (regional bypass /
                // split tunneling). When nothing routes through the direct outbound, a binding
                // that can no longer reach the public network costs nothing and forcing a
                // rebuild would only cause needless reconnects.
                var directBindingInUse = _settings.BypassRussianSites
                    || _settings.BypassIranianSites
                    || _settings.BypassChineseSites
                    || _settings.SplitTunnelMode != SplitTunnelMode.AllTraffic;

                // When bindingHasChanged is false, none of the branches below run and the re-pin
                // alone has handled the change.
                if (bindingHasChanged && !directBindingInUse)
                {
                    AppendLog($"{reason} The direct outbound is still bound to {previousName}, but nothing " +
                              "routed through it needs a public path (no regional bypass, no split tunneling). " +
                              "Keeping the connection alive; the binding is refreshed on the next connect.");
                }
                else if (bindingHasChanged
                         && _xrayService.SupportsLiveUplinkRebinding
                         && _xrayService.TryUpdateUplinkInterface(preferred.InterfaceName))
                {
                    AppendLog($"{reason} Handed the new uplink ({preferred.InterfaceName}) to the core. The " +
                              "bypass outbound follows it on the next direct connection; no reconnect needed.");
                }
                else if (bindingHasChanged)
                {
                    _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                    _resumeReconnectPending = true;
                    _resumeReconnectProfileId = activeProfile.OriginalLink;
                    AppendLog($"{reason} The direct (bypass) outbound is still bound to {previousName}, so " +
                              "home-country sites would stop loading. Scheduling a reconnect to rebuild the config.");
                    ScheduleResumeReconnect($"{reason} Uplink changed; the bypass outbound must be rebound.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while resolving or re-pinning schedules a full reconnect and still
                // returns true, so callers treat the change as handled.
                _lastReconnectAttemptUtc = DateTimeOffset.UtcNow;
                _resumeReconnectPending = true;
                _resumeReconnectProfileId = activeProfile.OriginalLink;
                AppendLog($"{reason} Re-pin to {preferred.InterfaceName} failed ({ex.Message}); " +
                          "scheduling a full reconnect.");
                ScheduleResumeReconnect($"{reason} Preferred uplink changed (re-pin failed).");
                return true;
            }
        }

        /// <summary>
        /// Reports whether the last connection mutation lies within NetworkChangeSelfNoiseWindow. A
        /// negative elapsed time, as after the system clock moves backwards, is never treated as
        /// noise.
        /// </summary>
        private bool IsNetworkChangeSelfNoise(out TimeSpan elapsedSinceMutation)
        {
            elapsedSinceMutation = DateTimeOffset.UtcNow - _lastConnectionMutationUtc;
            return elapsedSinceMutation >= TimeSpan.Zero
                && elapsedSinceMutation < NetworkChangeSelfNoiseWindow;
        }

        /// <summary>
        /// Handles a window close request from the title bar or the taskbar.
        ///
        /// <para>
        /// The CloseBehavior setting decides between hiding to the tray and exiting. Without
        /// a setting, an idle window shuts the application down, while a window with the VPN
        /// connected or still coming up is hidden and the tray entry is the way back.
        /// </para>
        /// </summary>
        private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // The only path that lets the close go ahead. Every other path below cancels it.
            if (_allowWindowClose)
            {
                return;
            }

            // During shutdown, close requests are cancelled so the shutdown already running
            // finishes its own work.
            if (_shutdownStarted)
            {
                args.Cancel = true;
                return;
            }

            // An explicit setting decides here. Any other value of CloseBehavior falls through to
            // the connection-based default below.
            switch (_settings.CloseBehavior)
            {
                case WindowCloseBehavior.MinimizeToTray:
                    args.Cancel = true;
                    sender.Hide();
                    ShowTrayHintIfNeeded();
                    return;
                case WindowCloseBehavior.ExitApplication:
                    args.Cancel = true;
                    _ = ShutdownAndCloseAsync();
                    return;
            }

            if (!_isConnected && !_isBusy)
            {
                args.Cancel = true;
                _ = ShutdownAndCloseAsync();
                return;
            }

            args.Cancel = true;
            sender.Hide();
            ShowTrayHintIfNeeded();
        }

        /// <summary>
        /// Shows the hidden-to-tray notice at most once per window instance, and only when the
        /// setting allows it.
        /// </summary>
        private void ShowTrayHintIfNeeded()
        {
            if (_trayHintShown || !_settings.TrayHintNotificationsEnabled)
            {
                return;
            }

            _trayHintShown = true;
            ShowOtherHiddenBalloon();
        }

        /// <summary>
        /// Reapplies the window theme whenever the root element's resolved theme changes; the
        /// argument is only a label for logging.
        /// </summary>
        private void OnRootLayoutActualThemeChanged(FrameworkElement sender, object args)
        {
            ApplyWindowThemeSafely("root theme change");
        }

        private void OnThemeSettingsChanged(Microsoft.UI.System.ThemeSettings sender, object args)
        {
            QueueSystemThemeRefresh("ThemeSettings changed");
        }

        /// <summary>
        /// Refreshes the theme immediately, then again at about 250 ms and about 1 s. The immediate
        /// refresh is coalesced: while one is queued, further events do not queue another. The flag
        /// clears when the refresh starts, so events arriving during a run queue a new one.
        /// </summary>
        private void QueueSystemThemeRefresh(string reason)
        {
            if (_shutdownStarted)
            {
                return;
            }

            if (!_themeRefreshQueued)
            {
                _themeRefreshQueued = true;
                if (!DispatcherQueue.TryEnqueue(() =>
                {
                    _themeRefreshQueued = false;
                    if (_shutdownStarted)
                    {
                        return;
                    }

                    RefreshThemeFromUiThread(reason);
                }))
                {
                    // Resets the flag when queueing fails, so the next theme event can try again.
                    _themeRefreshQueued = false;
                    AppendLog($"System theme refresh skipped after {reason}: UI dispatcher is not available.");
                }
            }

            // The delayed passes always restart. A burst of events therefore yields one settled
            // pass and one final pass, timed from the last event.
            _themeRefreshCts?.Cancel();
            _themeRefreshCts?.Dispose();
            _themeRefreshCts = new CancellationTokenSource();
            _ = RefreshThemeAfterSystemSettlesAsync(reason, _themeRefreshCts.Token);
        }

        /// <summary>
        /// The delays are cumulative, so the final pass runs about 1 s after the call. Cancellation
        /// from a newer event skips whichever passes remain, and it is swallowed.
        /// </summary>
        private async Task RefreshThemeAfterSystemSettlesAsync(string reason, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(250, cancellationToken);
                QueueThemeRefreshOnUiThread($"{reason}, settled");

                await Task.Delay(750, cancellationToken);
                QueueThemeRefreshOnUiThread($"{reason}, final");
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
