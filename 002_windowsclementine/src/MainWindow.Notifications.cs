/*
 * Keeps notification preferences in sync, shows local notifications, restores the VPN after the
 * machine resumes, lets the user pick running executables for split tunnelling, and registers
 * keyboard shortcuts. Security channels are saved to the server through the account session, while
 * the other channel is only the local TrayHintNotificationsEnabled setting, which also gates every
 * info, warning and hidden balloon here. Info and warning notices are held back while a recovery
 * episode is in flight, and the resume restore opens such an episode and ends it as failed only
 * after it really tried to connect. The restore, like other actions, runs connection changes under
 * _actionLock and marks the UI busy while holding it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sends both security checkboxes to the server, merged with the current preferences and
    /// passing null for the first two merge arguments. On success the server's reply replaces the
    /// cached preferences before the UI is redrawn. On an AuthApiException the cache is left as it
    /// was, so redrawing from it puts the checkboxes back to their last saved state before the
    /// error dialog is shown.
    /// </summary>
    private async void OnSecurityNotificationChannelSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Returns while either apply flag is set, so that redrawing the controls from code does
        // not start another save.
        if (_isApplyingNotificationPrefs || _isApplyingSettingsUi)
            return;

        // Devices without an admin session return here without saving, and the clicked checkbox is
        // left as it is.
        if (!HasAdminDeviceSession())
            return;

        // An empty or whitespace token means the session could not be made valid, so nothing is
        // sent.
        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
            return;

        try
        {
            // The assignment runs only when the call returns, so a thrown error never overwrites
            // the cached preferences.
            _notificationPreferences = await _authApiService.UpdateNotificationPreferencesAsync(
                accessToken,
                BuildMergedNotificationPreferences(null, null, NotificationSecurityEmailCheckBox.IsChecked == true, NotificationSecurityInAppCheckBox.IsChecked == true));
            ApplyNotificationPreferencesToUi();
        }
        catch (AuthApiException ex)
        {
            AppendLog($"Security notification preferences save warning: {ex.Message}");
            ApplyNotificationPreferencesToUi();
            await ShowMessageAsync(
                _localization["ErrorTitle"],
                _localization.TranslateServerError(ex));
        }
    }

    /// <summary>
    /// Stores the other channel locally, with no server call. Only the selected option's InApp flag
    /// is used, and it becomes TrayHintNotificationsEnabled, which later decides whether any
    /// balloon is shown.
    /// </summary>
    private async void OnOtherNotificationChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingNotificationPrefs || _isApplyingSettingsUi)
            return;

        // A null selection or an item of another type fails the pattern and is ignored.
        if (NotificationOtherComboBox.SelectedItem is not NotificationChannelOption option)
            return;

        _settings.TrayHintNotificationsEnabled = option.InApp;
        // The setting is saved before the redraw, so the UI reflects what was persisted.
        await PersistSettingsSilentlyAsync();
        ApplyNotificationPreferencesToUi();
    }

    /// <summary>
    /// The default arm covers Both and any undefined enum value, and both map to email plus in-app.
    /// </summary>
    private static (bool Email, bool InApp) MapSupportNotificationModeToChannels(SupportNotificationMode mode)
    {
        return mode switch
        {
            SupportNotificationMode.None => (false, false),
            SupportNotificationMode.InApp => (false, true),
            SupportNotificationMode.Email => (true, false),
            _ => (true, true)
        };
    }

    /// <summary>
    /// This is the inverse of the mapping above. For example, (true, false) gives Email, and Email
    /// maps back to (true, false), so every defined mode survives a round trip.
    /// </summary>
    private static SupportNotificationMode MapChannelsToSupportNotificationMode(bool email, bool inApp)
    {
        if (email && inApp)
            return SupportNotificationMode.Both;
        if (email)
            return SupportNotificationMode.Email;
        if (inApp)
            return SupportNotificationMode.InApp;
        return SupportNotificationMode.None;
    }

    private void RememberAutoConnectedProfile(VlessProfile? newProfile)
    {
        // In any mode other than Auto the remembered profile is cleared. In Auto mode a null
        // newProfile clears it as well.
        _lastAutoConnectedProfile = _settings.ConnectionMode == ConnectionMode.Auto ? newProfile : null;
    }

    private void NotifyInterfaceChanged(string? previousInterfaceName, string newInterfaceName)
    {
        // A null previous interface name becomes an empty string in the reason text.
        BeginRecoveryEpisode($"the uplink changed from {previousInterfaceName} to {newInterfaceName}");
    }

    private void NotifyNetworkLost()
    {
        BeginRecoveryEpisode("the device lost its network");
    }

    private void NotifyResumeRestoreFailed()
    {
        // Closes the current recovery episode as failed and supplies the localized title and
        // message for the user.
        CompleteRecoveryEpisodeFailed(
            _localization["ResumeRestoreFailedTitle"],
            _localization["ResumeRestoreFailedMessage"]);
    }

    /// <summary>
    /// The setting is checked before the hold, so when tray hints are off nothing is logged either.
    /// </summary>
    private void ShowOtherInfoBalloon(string title, string text)
    {
        if (!_settings.TrayHintNotificationsEnabled)
            return;

        if (HoldIntermediateNotification(title, text))
            return;

        ShowLocalToast(title, text, isWarning: false);
    }

    private void ShowOtherWarningBalloon(string title, string text)
    {
        if (!_settings.TrayHintNotificationsEnabled)
            return;

        if (HoldIntermediateNotification(title, text))
            return;

        ShowLocalToast(title, text, isWarning: true);
    }

    /// <summary>
    /// Suppress intermediate recovery notifications while a recovery episode is
    /// still in flight. Returns true when the caller should skip posting.
    /// </summary>
    private bool HoldIntermediateNotification(string title, string text)
    {
        // When no episode needs holding, the caller posts the notice. Otherwise the notice is only
        // logged, and this code does not queue it.
        if (!ShouldHoldIntermediateNotification())
            return false;

        AppendLog($"Notification held until the recovery episode ends: {title} — {text}");
        return true;
    }

    /// <summary>
    /// Builds a generic two-line toast. The title goes into the first text element and the body
    /// into the second, as DOM text nodes so their characters are not parsed as markup. If any step
    /// throws, the same text is shown as a tray balloon of the matching kind, and a failure there
    /// is only logged.
    /// </summary>
    private void ShowLocalToast(string title, string text, bool isWarning)
    {
        try
        {
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            xml.LoadXml("<toast><visual><binding template=\"ToastGeneric\"><text></text><text></text></binding></visual></toast>");
            var textNodes = xml.GetElementsByTagName("text");
            textNodes[0].AppendChild(xml.CreateTextNode(title));
            textNodes[1].AppendChild(xml.CreateTextNode(text));
            var notification = new Windows.UI.Notifications.ToastNotification(xml);
            // The log line is written before Show, so a failed Show appears in the log as this
            // line followed by the fallback line.
            AppendLog($"Local toast -> notification center: {title}");
            Windows.UI.Notifications.ToastNotificationManager
                .CreateToastNotifier("Clementine.VPN")
                .Show(notification);
        }
        catch (Exception ex)
        {
            AppendLog($"Local toast failed, falling back to tray balloon: {ex.Message}");
            try
            {
                if (isWarning)
                {
                    _trayIconService.ShowWarningBalloon(title, text);
                }
                else
                {
                    _trayIconService.ShowInfoBalloon(title, text);
                }
            }
            catch (Exception ex2)
            {
                AppendLog($"Local notification fallback error: {ex2.Message}");
            }
        }
    }

    /// <summary>
    /// Unlike the info and warning balloons, this one is not held during recovery. It is skipped
    /// only when tray hints are off or the main window is actively visible.
    /// </summary>
    private void ShowOtherHiddenBalloon()
    {
        if (!_settings.TrayHintNotificationsEnabled)
            return;

        if (IsMainWindowActivelyVisible())
            return;

        try
        {
            _trayIconService.ShowHiddenBalloon();
        }
        catch (Exception ex)
        {
            AppendLog($"Local notification toast error: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes up to ResumeReconnectMaxAttempts attempts. Each attempt waits for an uplink, takes
    /// _actionLock, resolves the target profile again, tears the connection down and connects. A
    /// live session right after ConnectAsync ends the method. If every attempt fails, connection
    /// state is cleared and the reconnect is either abandoned or kept pending under the profile's
    /// OriginalLink. Cancellation inside the try ends the method quietly, and the running flag is
    /// reset in the finally.
    /// </summary>
    private async Task RestoreConnectionAfterResumeAsync(CancellationToken cancellationToken)
    {
        // An expired subscription clears the pending state, so this restore is not scheduled
        // again.
        if (IsSubscriptionExpired())
        {
            _resumeReconnectPending = false;
            _resumeReconnectProfileId = null;
            AppendLog("VPN restore skipped because the subscription is expired.");
            return;
        }

        // A second call made while a restore is running returns at once instead of competing for
        // the connection.
        if (_isResumeReconnectRunning)
        {
            AppendLog("VPN restore skipped because another restore attempt is already running.");
            return;
        }

        // A pending flag forces a restore even while connected. Without it, an existing session
        // means there is nothing to do.
        if (!_resumeReconnectPending && _isConnected && _activeProfile is not null)
        {
            AppendLog("VPN restore skipped because the VPN is already connected.");
            return;
        }

        // With no target profile, nothing was tried, so the reconnect is abandoned with
        // restoreWasExpected set to false.
        var targetProfile = ResolveResumeReconnectTargetProfile();
        if (targetProfile is null)
        {
            AbandonResumeReconnectWithoutTarget("VPN restore after resume.", restoreWasExpected: false);
            return;
        }

        _isResumeReconnectRunning = true;
        BeginRecoveryEpisode("the machine woke up and the tunnel needs restoring");
        // Becomes true only once some attempt gets past the network wait, and decides later
        // whether failure is reported to the user.
        var attemptedConnect = false;

        try
        {
            for (var attempt = 1; attempt <= ResumeReconnectMaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (_shutdownStarted)
                    return;

                // Checked again on each pass because a connection may have come up during the
                // delay between attempts.
                if (!_resumeReconnectPending && _isConnected && _activeProfile is not null)
                {
                    AppendLog("VPN restore stopped because the VPN is already connected.");
                    return;
                }

                // Gate the attempt on the device actually having an uplink, so
                // nothing is torn down while the network is still coming up.
                var waitedForNetwork = false;
                // This wait has no limit, and the attempt counter does not advance while the
                // device is offline. Only cancellation, shutdown or coming online ends it.
                while (!await IsDeviceOnlineAsync(1))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (_shutdownStarted)
                        return;

                    // The waiting message is logged once per attempt, not on every poll.
                    if (!waitedForNetwork)
                    {
                        waitedForNetwork = true;
                        AppendLog("VPN restore is waiting for the device to get a network. Nothing is torn down until then.");
                    }

                    // When cancelled, the delay throws OperationCanceledException, which the outer
                    // catch absorbs.
                    await Task.Delay(ResumeReconnectRetryDelay, cancellationToken);
                }

                if (waitedForNetwork)
                    AppendLog("The device is online again; continuing the VPN restore.");

                attemptedConnect = true;
                var lockAcquired = false;

                try
                {
                    // lockAcquired records whether the finally owes a release, since WaitAsync can
                    // throw on cancellation before the lock is taken.
                    await _actionLock.WaitAsync(cancellationToken);
                    lockAcquired = true;

                    SetBusy(true, _localization["StatusRestoringConnection"]);

                    // Resolved again under the lock because profiles or settings may have changed
                    // during the network wait or the lock wait.
                    targetProfile = ResolveResumeReconnectTargetProfile();
                    if (targetProfile is null)
                    {
                        // The active profile is dropped only when no session is running, so a live
                        // connection keeps its profile.
                        if (!_isConnected)
                            _activeProfile = null;

                        AbandonResumeReconnectWithoutTarget($"VPN restore attempt {attempt}/{ResumeReconnectMaxAttempts}.", restoreWasExpected: true);
                        return;
                    }

                    AppendLog($"Preparing VPN restore after resume (attempt {attempt}/{ResumeReconnectMaxAttempts}).");
                    // Teardown happens only here, after the device is online and the lock is held.
                    await StopConnectionInfrastructureAsync();
                    _disconnectRequested = false;

                    // In Auto mode the target is a starting point for a full failover sweep
                    // labelled "resume". If the sweep finds no reachable profile, the attempt
                    // fails without a connect and the loop moves on to the retry delay.
                    if (_settings.ConnectionMode == ConnectionMode.Auto)
                    {
                        var autoRestoreCountryCode = await TryResolveUserCountryCodeForAutoAsync();
                        var restoreAutoCandidates = BuildAutoFailoverSweepCandidates(targetProfile);
                        var restoreSelection = await SelectAutoFailoverProfileByFullSweepAsync(
                            restoreAutoCandidates,
                            targetProfile,
                            null,
                            "resume",
                            targetProfile,
                            autoRestoreCountryCode);
                        var autoProfile = restoreSelection.TargetProfile;

                        if (autoProfile is null)
                        {
                            AppendLog($"Auto-mode restore sweep found no reachable profile (attempt {attempt}/{ResumeReconnectMaxAttempts}).");
                        }
                        else
                        {
                            AppendLog($"Restoring VPN after resume using auto mode via {autoProfile.DisplayName} (attempt {attempt}/{ResumeReconnectMaxAttempts}).");
                            SelectProfile(autoProfile, false, false);
                            await ConnectAsync(autoProfile, showUserErrors: false);
                        }
                    }
                    else
                    {
                        AppendLog($"Restoring VPN after resume using {targetProfile.DisplayName} (attempt {attempt}/{ResumeReconnectMaxAttempts}).");
                        // The profile is selected in the UI only when the list is empty or
                        // contains it, but the connect runs either way.
                        if (_profiles.Count == 0 || _profiles.Contains(targetProfile))
                            SelectProfile(targetProfile, false, false);

                        await ConnectAsync(targetProfile, showUserErrors: false);
                    }

                    // Success is judged from connection state after ConnectAsync, which is called
                    // without user error dialogs. Otherwise the loop keeps trying.
                    if (_isConnected && _activeProfile is not null)
                    {
                        _resumeReconnectPending = false;
                        _resumeReconnectProfileId = null;
                        AppendLog("VPN was restored after resume.");
                        return;
                    }

                    AppendLog("Resume reconnect attempt finished without an active VPN session.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to leave the loop. Any other error is logged, and
                    // the next attempt follows.
                    throw;
                }
                catch (Exception ex)
                {
                    AppendLog($"Resume reconnect attempt {attempt} failed: {ex.Message}");
                }
                finally
                {
                    // The busy state and the lock are released only when this attempt took the
                    // lock.
                    if (lockAcquired)
                    {
                        SetBusy(false);
                        _actionLock.Release();
                    }
                }

                // Wait between retries to smooth out resume-time flaps.
                if (attempt < ResumeReconnectMaxAttempts)
                {
                    // Skipped after the final attempt, so the failure handling below starts
                    // without a wait.
                    await Task.Delay(ResumeReconnectRetryDelay, cancellationToken);
                }
            }

            // Once every attempt has failed, the connection is treated as down: interface data,
            // metrics and warmup are cleared and the mutation time is stamped.
            _isConnected = false;
            _activeConnectionMode = null;
            _activeOutboundInterfaceFingerprint = null;
            _activeOutboundInterface = null;
            ClearConnectionMetrics();
            CancelConnectionWarmup();
            _lastConnectionMutationUtc = DateTimeOffset.UtcNow;

            // The pending flag and profile id are set from this final resolution, not from the one
            // made at the start.
            var pendingProfile = ResolveResumeReconnectTargetProfile();
            if (pendingProfile is null)
            {
                _activeProfile = null;
                // attemptedConnect stays false only when no attempt got past the network wait.
                AbandonResumeReconnectWithoutTarget("VPN could not be restored after retries.", attemptedConnect);
                return;
            }
            else
            {
                // Stores the profile's OriginalLink as the pending id, so a later restore can aim
                // at the same profile.
                _resumeReconnectPending = true;
                _resumeReconnectProfileId = pendingProfile.OriginalLink;
                _activeProfile = pendingProfile;
                AppendLog("VPN could not be restored after retries. Clementine will keep reconnect pending and retry when the network changes.");
                // Only announce failure when a reconnect was actually attempted.
                if (attemptedConnect)
                    NotifyResumeRestoreFailed();
            }
            // Reached only on the pending branch, because the abandon branch returns before this
            // line.
            UpdateUiState();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _isResumeReconnectRunning = false;
        }
    }

    /// <summary>
    /// Lists running executables with their icons in a searchable multi-select dialog. Choices are
    /// kept in chosenPaths, apart from the filtered view, so narrowing the search does not drop
    /// them. Primary returns every chosen path, and any other result returns an empty list.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickRunningProcessExecutablesAsync()
    {
        var runningApps = await LoadRunningProcessIconsAsync(GetRunningProcessApps());
        if (runningApps.Count == 0)
        {
            // With no running apps, an error is shown and no dialog opens.
            await ShowMessageAsync(_localization["ErrorTitle"], _localization["SplitTunnelNoRunningApps"]);
            return Array.Empty<string>();
        }

        // The list view is bound to this collection, which the search rebuilds from runningApps.
        var filteredApps = new ObservableCollection<RunningProcessApp>(runningApps);
        var appsListView = new ListView
        {
            ItemsSource = filteredApps,
            ItemTemplate = CreateRunningAppsItemTemplate(),
            IsMultiSelectCheckBoxEnabled = true,
            MaxHeight = 360,
            MinHeight = 240,
            SelectionMode = ListViewSelectionMode.Multiple
        };
        var pathTextBlock = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            FontSize = 12,
            Text = string.Empty,
            TextWrapping = TextWrapping.WrapWholeWords
        };
        var emptyTextBlock = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            Text = _localization["SplitTunnelNoMatchingRunningApps"],
            Visibility = Visibility.Collapsed
        };
        var searchBox = new TextBox
        {
            PlaceholderText = _localization["SplitTunnelRunningAppsSearchPlaceholder"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Case-insensitive, so two paths that differ only in letter case count as one choice.
        var chosenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set while the search rebuilds the list, so that clearing the list view does not wipe the
        // stored choices.
        var isSyncingSelection = false;

        // Declared before the handlers so they can enable or disable its primary button. It stays
        // null until the dialog is created further down.
        ContentDialog? dialog = null;

        appsListView.SelectionChanged += (_, _) =>
        {
            if (isSyncingSelection)
                return;

            // Apps that the search hides keep their selection.
            var hiddenSelection = chosenPaths.Except(filteredApps.Select(app => app.ExecutablePath), StringComparer.OrdinalIgnoreCase);
            // Example: with a.exe and b.exe chosen, a search that shows only b.exe, and b.exe then
            // deselected, the hidden part is {a.exe}, the visible selection is empty, and the
            // result is {a.exe}.
            chosenPaths = new HashSet<string>(
                appsListView.SelectedItems
                    .OfType<RunningProcessApp>()
                    .Select(app => app.ExecutablePath)
                    .Concat(hiddenSelection),
                StringComparer.OrdinalIgnoreCase);

            if (dialog is not null)
            {
                dialog.IsPrimaryButtonEnabled = chosenPaths.Count > 0;
            }
        };

        searchBox.TextChanged += (_, _) =>
        {
            // A null Text counts as empty, and an empty or whitespace query shows every app.
            var query = searchBox.Text?.Trim() ?? string.Empty;
            var previousSelection = chosenPaths;
            isSyncingSelection = true;
            filteredApps.Clear();

            // An app matches when the query is a case-insensitive substring of its display name or
            // its path.
            foreach (var app in runningApps.Where(app =>
                         string.IsNullOrWhiteSpace(query) ||
                         app.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                         app.ExecutablePath.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                filteredApps.Add(app);
            }

            emptyTextBlock.Visibility = filteredApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Visible items from the earlier choices are selected again. chosenPaths is not
            // changed by a search.
            appsListView.SelectedItems.Clear();
            foreach (var app in filteredApps.Where(app => previousSelection.Contains(app.ExecutablePath)))
            {
                appsListView.SelectedItems.Add(app);
            }
            isSyncingSelection = false;

            if (dialog is not null)
            {
                dialog.IsPrimaryButtonEnabled = chosenPaths.Count > 0;
            }
        };

        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = _localization["SplitTunnelRunningAppsDescription"],
                    TextWrapping = TextWrapping.WrapWholeWords
                },
                searchBox,
                appsListView,
                emptyTextBlock,
                pathTextBlock
            }
        };

        // Primary stays disabled until at least one path is chosen.
        dialog = new ContentDialog
        {
            Title = _localization["SplitTunnelRunningAppsTitle"],
            Content = content,
            PrimaryButtonText = _localization["SplitTunnelAddSelectedApp"],
            CloseButtonText = _localization["SplitTunnelCancel"],
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = chosenPaths.Count > 0,
            XamlRoot = RootLayout.XamlRoot
        };

        var result = await ShowDialogAsync(dialog);
        // Returns a snapshot of the set, and HashSet gives no particular order.
        return result == ContentDialogResult.Primary
            ? chosenPaths.ToArray()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Parses a row template from XAML at runtime. The Image bound to Icon sits over a placeholder
    /// font glyph in the same cell, so the glyph stays visible when no icon is loaded.
    /// </summary>
    private static DataTemplate CreateRunningAppsItemTemplate()
    {
        const string xaml = """
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
  <Grid MinHeight='58' Padding='8,6' ColumnSpacing='12'>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width='Auto' />
      <ColumnDefinition Width='*' />
    </Grid.ColumnDefinitions>
    <Border
      Width='36'
      Height='36'
      Background='{ThemeResource LayerFillColorDefaultBrush}'
      BorderBrush='{ThemeResource CardStrokeColorDefaultBrush}'
      BorderThickness='1'
      CornerRadius='8'>
      <Grid>
        <FontIcon
          FontSize='18'
          Foreground='{ThemeResource TextFillColorSecondaryBrush}'
          Glyph='&#xECAA;' />
        <Image
          Width='28'
          Height='28'
          Source='{Binding Icon}'
          Stretch='Uniform' />
      </Grid>
    </Border>
    <StackPanel Grid.Column='1' VerticalAlignment='Center' Spacing='2'>
      <TextBlock
        FontSize='14'
        FontWeight='SemiBold'
        Foreground='{ThemeResource TextFillColorPrimaryBrush}'
        Text='{Binding DisplayName}'
        TextTrimming='CharacterEllipsis' />
      <TextBlock
        FontSize='12'
        Foreground='{ThemeResource TextFillColorSecondaryBrush}'
        Text='{Binding ExecutablePath}'
        TextTrimming='CharacterEllipsis' />
    </StackPanel>
  </Grid>
</DataTemplate>
""";

        return (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(xaml);
    }

    /// <summary>
    /// Returns one entry per distinct existing .exe path, kept from the first process seen, sorted
    /// by display name in the current culture without regard to case. The display name is the
    /// process name, or the file name without extension when that is blank, followed by " - " and
    /// the window title when there is one. For example, a process with the name notepad and the
    /// title a.txt becomes "notepad - a.txt".
    /// </summary>
    private static IReadOnlyList<RunningProcessApp> GetRunningProcessApps()
    {
        var apps = new List<RunningProcessApp>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // Reading MainModule can throw for processes this one may not inspect, and the
                // catch below skips such processes.
                var executablePath = process.MainModule?.FileName;
                // Because the checks short-circuit, a path is recorded in seen only after it
                // passes the checks before it.
                if (string.IsNullOrWhiteSpace(executablePath) ||
                    !executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(executablePath) ||
                    !seen.Add(executablePath))
                {
                    continue;
                }

                var processName = string.IsNullOrWhiteSpace(process.ProcessName)
                    ? Path.GetFileNameWithoutExtension(executablePath)
                    : process.ProcessName;
                var windowTitle = process.MainWindowTitle;
                var displayName = string.IsNullOrWhiteSpace(windowTitle)
                    ? processName
                    : $"{processName} - {windowTitle}";

                apps.Add(new RunningProcessApp(displayName, executablePath));
            }
            catch
            {
                // Skip inaccessible processes.
            }
            finally
            {
                // Every Process object is disposed, whether it was kept, skipped or threw.
                process.Dispose();
            }
        }

        return apps
            .OrderBy(static app => app.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Loads icons with at most eight extractions at a time. Task.WhenAll returns the results in
    /// input order, so the sorted order survives. Each entry becomes a copy carrying its icon, or a
    /// null icon when extraction gave no bytes.
    /// </summary>
    private static async Task<IReadOnlyList<RunningProcessApp>> LoadRunningProcessIconsAsync(IReadOnlyList<RunningProcessApp> apps)
    {
        using var throttle = new SemaphoreSlim(8, 8);

        var tasks = apps.Select(async app =>
        {
            await throttle.WaitAsync();
            try
            {
                // The extraction runs on the thread pool while the throttle slot is held.
                var pngBytes = await Task.Run(() => TryExtractExecutableIconPng(app.ExecutablePath));
                var icon = pngBytes is not null ? await CreateImageSourceFromPngBytesAsync(pngBytes) : null;
                return app with { Icon = icon };
            }
            finally
            {
                throttle.Release();
            }
        });

        return await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Converts the icon associated with the file into PNG bytes. Any exception along the way gives
    /// null.
    /// </summary>
    private static byte[]? TryExtractExecutableIconPng(string executablePath)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
            if (icon is null)
                return null;

            using var bmp = icon.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private void ConfigureKeyboardShortcuts()
    {
        const VirtualKey commaKey = (VirtualKey)188;
        const VirtualKey slashKey = (VirtualKey)191;

        // Accelerator tooltips are hidden.
        RootLayout.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        AddShortcut(VirtualKey.K, VirtualKeyModifiers.Control, () => InvokePrimaryActionShortcut());
        AddShortcut(VirtualKey.R, VirtualKeyModifiers.Control, () => InvokeRefreshShortcut());
        AddShortcut(commaKey, VirtualKeyModifiers.Control, () => GoToShellSection(ShellSection.AppSettings));
        AddShortcut(slashKey, VirtualKeyModifiers.Control, () => _ = ShowShortcutsDialogAsync());
        AddShortcut(VirtualKey.A, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => _ = ConnectFromShortcutAsync(ShellSection.Auto));
        AddShortcut(VirtualKey.M, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => _ = ConnectFromShortcutAsync(ShellSection.Manual));
        AddShortcut(VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => _ = DisconnectFromShortcutAsync());

        // Ctrl plus a digit picks a section by its position in the visible list, which changes
        // when the Account section is shown. With Account, Ctrl+3 opens Account and Ctrl+5 opens
        // AppSettings. Without it, Ctrl+3 opens Support and Ctrl+5 does nothing, since position 4
        // is out of range.
        var navKeys = new[] { VirtualKey.Number1, VirtualKey.Number2, VirtualKey.Number3, VirtualKey.Number4, VirtualKey.Number5 };
        for (var index = 0; index < navKeys.Length; index++)
        {
            // Each lambda captures its own copy of the index. Capturing the loop variable itself
            // would leave every lambda reading its final value, 5.
            var position = index;
            AddShortcut(navKeys[index], VirtualKeyModifiers.Control, () => GoToShellSectionByPosition(position));
        }
    }

    /// <summary>
    /// The key press is marked handled before the action runs, so the accelerator stops further
    /// handling of the key even when the action throws.
    /// </summary>
    private void AddShortcut(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator
        {
            Key = key,
            Modifiers = modifiers
        };
        accelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            action();
        };

        RootLayout.KeyboardAccelerators.Add(accelerator);
    }

    private IReadOnlyList<ShellSection> GetVisibleShellSections()
    {
        // The order here is what the Ctrl plus digit shortcuts follow, and Account is included
        // only when it may be shown.
        var sections = new List<ShellSection> { ShellSection.Auto, ShellSection.Manual };
        if (CanShowAccountSection())
            sections.Add(ShellSection.Account);
        sections.Add(ShellSection.Support);
        sections.Add(ShellSection.AppSettings);
        return sections;
    }

    private void GoToShellSectionByPosition(int position)
    {
        var sections = GetVisibleShellSections();
        // Positions outside the visible list are ignored.
        if (position < 0 || position >= sections.Count)
            return;

        GoToShellSection(sections[position]);
    }

    private void GoToShellSection(ShellSection section)
    {
        if (_shutdownStarted)
            return;

        // Switching sections is started and not awaited, so the accelerator callback returns at
        // once.
        _ = SetShellSectionAsync(section);
    }

    private void InvokePrimaryActionShortcut()
    {
        if (_shutdownStarted)
            return;

        // Reuses the button handlers with new event arguments, so a shortcut behaves like a click.
        OnPrimaryActionButtonClicked(this, new RoutedEventArgs());
    }

    private void InvokeRefreshShortcut()
    {
        if (_shutdownStarted)
            return;

        OnRefreshSubscriptionButtonClicked(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Switches to the section first and connects only when no session is up and the primary action
    /// at that point is Connect. The busy flag is checked once, before the switch.
    /// </summary>
    private async Task ConnectFromShortcutAsync(ShellSection section)
    {
        if (_isBusy || _shutdownStarted)
            return;

        await SetShellSectionAsync(section);
        if (_isConnected)
            return;
        if (GetPrimaryAction() != PrimaryActionKind.Connect)
            return;

        // Runs the connect through the shared busy-action wrapper with the connecting status text.
        await RunBusyActionAsync(_localization["StatusConnecting"], () => ConnectAsync());
    }
}
