/*
 * Handles the settings-panel and related link events of the main window. Most handlers copy a
 * control's new value into the shared _settings object, refresh the UI that depends on it, and
 * then persist. They return early while _isApplyingSettingsUi is set, so code that sets a control
 * does not loop back into a save. Split-tunnel and regional-bypass changes show a reconnect notice
 * while connected, and every kill-switch change ends with EnsureKillSwitchStateAsync.
 * Account-region picks pass through an armed flag and a suppression counter, so only user-driven
 * picks reach the server, and busy actions are serialized by _actionLock.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    private async void OnCloseBehaviorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Comparing with the stored behavior skips a needless save when the combo box is set to
        // the value already in effect.
        if (_isApplyingSettingsUi || CloseBehaviorComboBox.SelectedItem is not CloseBehaviorOption option || option.Behavior == _settings.CloseBehavior)
        {
            return;
        }

        _settings.CloseBehavior = option.Behavior;
        await PersistSettingsAsync();
    }

    /// <summary>
    /// Order matters here: the localization switches language first, so the static text,
    /// repopulated settings controls and server rows all read strings in the new language.
    /// Persisting comes last, after the UI is consistent.
    /// </summary>
    private async Task ApplyLanguageSelectionAsync(AppLanguage language)
    {
        if (language == _settings.Language)
        {
            return;
        }

        _settings.Language = language;
        _localization.SetLanguage(_settings.Language);
        _authApiService.SetPreferredLocale(_localization.GetApiLocale());
        ApplyStaticText();
        PopulateSettingsControls();
        RefreshServerRowsForCurrentLanguage();
        UpdateUiState();
        await PersistSettingsAsync();
    }

    private async void OnServerVariantsButtonClicked(object sender, RoutedEventArgs e)
    {
        // A row with one variant or none has nothing to expand, so the click is ignored.
        if (sender is not FrameworkElement { DataContext: ServerListItem row } || row.Variants.Count <= 1)
        {
            return;
        }

        row.IsVariantsExpanded = !row.IsVariantsExpanded;
    }

    private async void OnServerVariantItemClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ServerVariantListItem variant })
        {
            return;
        }

        // The snapshot is taken before the profile changes. SelectProfile is told not to persist,
        // because saving happens right after through the silent path, and
        // allowConnectedServerSwitch lets the pick apply while connected.
        SaveManualSelectionSnapshot(variant.Profile);
        SelectProfile(variant.Profile, persistSelection: false, allowConnectedServerSwitch: true);
        await PersistSettingsSilentlyAsync();
    }

    private async void OnLaunchAtStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettingsUi)
        {
            return;
        }

        try
        {
            // The autostart service is called before _settings changes, so a failure there leaves
            // the stored setting untouched.
            _autoStartService.SetEnabled(LaunchAtStartupToggle.IsOn);
            _settings.LaunchAtStartup = LaunchAtStartupToggle.IsOn;
            UpdateSettingsInteractiveState();
            await PersistSettingsAsync();
        }
        catch (Exception exception)
        {
            // The toggle is flipped back to its state before the click, with _isApplyingSettingsUi
            // raised so that this programmatic change returns early instead of retrying the failed
            // update.
            _isApplyingSettingsUi = true;
            LaunchAtStartupToggle.IsOn = !LaunchAtStartupToggle.IsOn;
            _isApplyingSettingsUi = false;
            UpdateSettingsInteractiveState();

            AppendLog($"Autostart update error: {exception.Message}");
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.DescribeException(exception));
        }
    }

    private async void OnConnectOnStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettingsUi)
        {
            return;
        }

        _settings.ConnectOnStartup = ConnectOnStartupToggle.IsOn;
        await PersistSettingsAsync();
    }

    private async void OnSilentStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettingsUi)
        {
            return;
        }

        _settings.SilentStartup = SilentStartupToggle.IsOn;
        await PersistSettingsAsync();
    }

    private async void OnDiagnosticsModeToggled(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettingsUi)
        {
            return;
        }

        _settings.DiagnosticsMode = DiagnosticsModeToggle.IsOn;
        // Turning diagnostics off clears each row's stored result, so stale results do not
        // reappear when the mode is turned back on.
        if (!_settings.DiagnosticsMode)
        {
            foreach (var serverRow in _serverRows)
            {
                serverRow.ResetDiagnosticsResult();
            }
        }
        UpdateServerRowDiagnosticsVisibility();
        UpdateUiState();
        if (_settings.DiagnosticsMode)
        {
            // Both refreshes are started without awaiting them, so persisting the setting is not
            // held up. The public IP is fetched only while connected.
            _ = RefreshDiagnosticsAddressesAsync();
            if (_isConnected)
            {
                _ = RefreshActivePublicIpAsync();
            }
        }
        await PersistSettingsAsync();
    }

    private async void OnSplitTunnelModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingSettingsUi || SplitTunnelModeComboBox.SelectedItem is not SplitTunnelModeOption option || option.Mode == _settings.SplitTunnelMode)
        {
            return;
        }

        _settings.SplitTunnelMode = option.Mode;
        UpdateSplitTunnelUi();
        await PersistSettingsAsync();
        AppendLog($"Split tunnel mode updated: {_settings.SplitTunnelMode}");

        // The reconnect notice is shown only while a connection is active; the new mode is already
        // saved either way.
        if (_isConnected)
        {
            await ShowReconnectNoticeAsync(_localization["SettingsSplitTunnelTitle"], _localization["SplitTunnelReconnectNotice"]);
        }
    }

    private async void OnKillSwitchModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingSettingsUi
            || KillSwitchModeComboBox.SelectedItem is not KillSwitchModeOption option
            || option.Mode == _settings.KillSwitchMode)
        {
            return;
        }

        // Only Always needs confirmation. Any dialog result other than Primary, whether Later or a
        // dismissal, puts the combo box back and leaves the stored mode unchanged.
        if (option.Mode == KillSwitchMode.Always)
        {
            var confirmed = await ShowMessageAsync(
                _localization["KillSwitchAlwaysConfirmTitle"],
                _localization["KillSwitchAlwaysConfirmMessage"],
                _localization["KillSwitchAlwaysConfirmAccept"],
                _localization["ButtonLater"]);
            if (confirmed != ContentDialogResult.Primary)
            {
                RevertKillSwitchModeSelection();
                return;
            }
        }

        _settings.KillSwitchMode = option.Mode;
        UpdateKillSwitchUi();
        await PersistSettingsAsync();
        AppendLog($"Kill switch mode updated: {_settings.KillSwitchMode}");
        UpdateUiState();
        // Enforcement is re-checked only after the new mode is saved and the UI is updated, so it
        // acts on the mode just chosen.
        await EnsureKillSwitchStateAsync();
    }

    private async void OnKillSwitchBlockingSwitchToAutoClicked(object sender, RoutedEventArgs e)
    {
        // This is reached from the blocking notice. When the mode is already Auto, nothing is
        // saved or re-enforced.
        if (_settings.KillSwitchMode == KillSwitchMode.Auto)
        {
            return;
        }

        _settings.KillSwitchMode = KillSwitchMode.Auto;
        UpdateKillSwitchUi();
        await PersistSettingsAsync();
        AppendLog("Kill switch switched to Auto from the blocking notice at the user's request.");
        UpdateUiState();
        await EnsureKillSwitchStateAsync();
    }

    private async void OnSubscriptionWarningDisableKillSwitchClicked(object sender, RoutedEventArgs e)
    {
        // This is reached from the expired-subscription notice and follows the same
        // save-then-enforce steps, with Off as the target mode.
        if (_settings.KillSwitchMode == KillSwitchMode.Off)
        {
            return;
        }

        _settings.KillSwitchMode = KillSwitchMode.Off;
        UpdateKillSwitchUi();
        await PersistSettingsAsync();
        AppendLog("Kill switch turned off from the expired-subscription notice at the user's request.");
        UpdateUiState();
        await EnsureKillSwitchStateAsync();
    }

    private void RevertKillSwitchModeSelection()
    {
        // The flag makes the kill-switch SelectionChanged handler return early while the combo box
        // is reset, and the finally clears it even if the lookup throws. If no option matches the
        // stored mode, FirstOrDefault yields null and the selection is cleared.
        _isApplyingSettingsUi = true;
        try
        {
            var options = GetKillSwitchModeOptions();
            KillSwitchModeComboBox.SelectedItem = options.FirstOrDefault(option => option.Mode == _settings.KillSwitchMode);
        }
        finally
        {
            _isApplyingSettingsUi = false;
        }
    }

    private async void OnRegionalBypassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingSettingsUi || RegionalBypassComboBox.SelectedItem is not RegionalBypassOption option || IsSelectedRegionalBypassOption(option))
        {
            return;
        }

        // All three flags are copied from the single option, so one pick replaces the whole bypass
        // combination. RegionalBypassChosenByUser is set on every change made here.
        _settings.BypassRussianSites = option.BypassRussianSites;
        _settings.BypassIranianSites = option.BypassIranianSites;
        _settings.BypassChineseSites = option.BypassChineseSites;
        _settings.RegionalBypassChosenByUser = true;
        await PersistSettingsAsync();
        AppendLog($"Regional bypass updated: {option.Label}");

        if (_isConnected)
        {
            await ShowReconnectNoticeAsync(_localization["SettingsSplitTunnelTitle"], _localization["SplitTunnelReconnectNotice"]);
        }
    }

    private void OnAccountRegionDropDownOpened(object sender, object e)
    {
        // The armed flag marks that a selection comes from the user's own dropdown interaction.
        // Picks made while it is not set are ignored by OnAccountRegionSelectionChanged.
        _accountRegionSelectionArmed = true;
    }

    private void OnAccountRegionDropDownClosed(object sender, object e)
    {
        // Clearing is deferred through the dispatcher, so a SelectionChanged raised just after the
        // dropdown closes still sees the flag armed. The deferred step leaves the flag alone while
        // a region change is pending. If the enqueue fails, the flag is cleared at once.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            if (_pendingRegionSelection is null)
            {
                _accountRegionSelectionArmed = false;
            }
        }))
        {
            _accountRegionSelectionArmed = false;
        }
    }

    private async void OnAccountRegionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The current region falls back from _effectiveRegion to the session user's region, then
        // to "ru". For example, with no effective region and a session region of "kz", picking
        // "kz" returns here without any request.
        if (_isApplyingSettingsUi
            || _suppressAccountRegionSelectionChangedCount > 0
            || !_accountRegionSelectionArmed
            || AccountRegionComboBox.SelectedItem is not RegionAccountOption option
            || option.Region == (_effectiveRegion ?? _authSession?.User.Region ?? "ru"))
        {
            return;
        }

        // Disarming at once means selection changes raised during the awaits below are ignored.
        // _pendingRegionSelection tells the deferred dropdown-closed step to leave the flag alone
        // meanwhile.
        _accountRegionSelectionArmed = false;
        _pendingRegionSelection = option.Region;
        bool changeSucceeded = false;
        try
        {
            var accessToken = await EnsureValidAccountSessionAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // Without a usable token nothing is sent, but the finally block still resyncs the
                // combo box to the real region.
                return;
            }

            if (_isConnected)
            {
                // An active connection is torn down before the region request is sent.
                await DisconnectAsync();
            }

            var response = await _authApiService.ChangeRegionAsync(accessToken, option.Region);
            await ApplyUpdatedUserProfileAsync(response.User, true, false, option.Region);
            changeSucceeded = true;
            AppendLog($"Account region updated: {option.Region}");
        }
        catch (Exception exception)
        {
            AppendLog($"Region change failed: {exception.Message}");
        }
        finally
        {
            _pendingRegionSelection = null;
            // On success the combo box shows the new region. On failure it reverts to the session
            // user's region, or keeps the picked region if there is no session.
            SyncAccountRegionSelection(changeSucceeded ? option.Region : (_authSession?.User.Region ?? option.Region));
        }
    }

    private void RunWithSuppressedAccountRegionSelectionChanged(Action action)
    {
        // This is a counter rather than a flag, so nested calls work: each call adds one and
        // removes one.
        _suppressAccountRegionSelectionChangedCount++;
        try
        {
            action();
        }
        finally
        {
            // The decrement is queued on the dispatcher, so SelectionChanged events that the
            // action causes are handled while the count is still raised. If queuing fails, it
            // decrements at once, clamped so the count never goes below zero.
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                if (_suppressAccountRegionSelectionChangedCount > 0)
                {
                    _suppressAccountRegionSelectionChangedCount--;
                }
            }))
            {
                _suppressAccountRegionSelectionChangedCount = Math.Max(0, _suppressAccountRegionSelectionChangedCount - 1);
            }
        }
    }

    // --- Split tunnel: direct picks and dedup ---

    private async void OnAddSplitTunnelAppClicked(object sender, RoutedEventArgs e)
    {
        // The file picker and the running-process picker both feed the same
        // AddSplitTunnelAppsAsync, so duplicate handling is the same for both.
        var selectedPaths = ExecutablePicker.PickExecutables(_localization["SplitTunnelPickerTitle"]);
        await AddSplitTunnelAppsAsync(selectedPaths);
    }

    private async void OnAddRunningSplitTunnelAppClicked(object sender, RoutedEventArgs e)
    {
        var selectedPaths = await PickRunningProcessExecutablesAsync();
        await AddSplitTunnelAppsAsync(selectedPaths);
    }

    private async void OnManageSubscriptionButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || !HasAuthenticatedSession())
        {
            return;
        }

        await OpenSubscriptionWindowAsync(forceRefresh: true, showCheckoutStep: true);
    }

    private async void OnOpenSupportEmailClicked(object sender, RoutedEventArgs e)
    {
        await OpenExternalLinkAsync("mailto:" + SupportEmailAddress);
    }

    private void OnCopySupportEmailClicked(object sender, RoutedEventArgs e)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(SupportEmailAddress);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Flush keeps the copied text on the clipboard even after the app exits.
        Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
        AppendLog("Support email copied to clipboard.");
    }

    private async void OnAuthRegisterTermsLinkClicked(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
    {
        await OpenExternalLinkAsync(TermsOfServiceUrl);
    }

    private async void OnAuthRegisterPrivacyLinkClicked(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
    {
        await OpenExternalLinkAsync(PrivacyPolicyUrl);
    }

    private async void OnOpenPrivacyPolicyClicked(object sender, RoutedEventArgs e)
    {
        await OpenExternalLinkAsync(PrivacyPolicyUrl);
    }

    private async void OnOpenTermsOfServiceClicked(object sender, RoutedEventArgs e)
    {
        await OpenExternalLinkAsync(TermsOfServiceUrl);
    }

    private async Task AddSplitTunnelAppsAsync(IEnumerable<string> executablePaths)
    {
        // PlanAddition receives the current paths and the new ones, and splits the picks into
        // ToAdd and AlreadyPresent.
        var plan = SplitTunnelNaming.PlanAddition(
            _splitTunnelApps.Select(item => item.Path).ToArray(),
            executablePaths);

        if (plan.ToAdd.Count == 0)
        {
            // If the picks were all duplicates, the user is told. An empty pick, such as a
            // cancelled dialog, returns silently.
            if (plan.AlreadyPresent.Count > 0)
            {
                await ShowMessageAsync(_localization["SettingsSplitTunnelTitle"], _localization["SplitTunnelAppsAlreadyAdded"]);
            }

            return;
        }

        foreach (var executablePath in plan.ToAdd)
        {
            _splitTunnelApps.Add(new SplitTunnelAppItem(executablePath));
        }

        // The list is sorted and its icons are loaded before it is copied into settings, so
        // settings and UI get the final order.
        SortSplitTunnelApps();
        LoadSplitTunnelIcons();
        SyncSplitTunnelAppsToSettings();
        UpdateSplitTunnelUi();
        await PersistSettingsAsync();

        if (_isConnected)
        {
            await ShowReconnectNoticeAsync(_localization["SettingsSplitTunnelTitle"], _localization["SplitTunnelReconnectNotice"]);
        }
    }

    private async void OnRemoveSplitTunnelAppClicked(object sender, RoutedEventArgs e)
    {
        // The selection is copied into an array first, so removing items does not change the
        // collection being looped over.
        var selectedItems = SplitTunnelAppsListView.SelectedItems.OfType<SplitTunnelAppItem>().ToArray();
        if (selectedItems.Length == 0)
        {
            return;
        }

        foreach (var item in selectedItems)
        {
            _splitTunnelApps.Remove(item);
        }

        // Names are recomputed after removal and before syncing, so the saved list carries the
        // updated display names.
        DisambiguateSplitTunnelAppNames();

        SyncSplitTunnelAppsToSettings();
        UpdateSplitTunnelUi();
        await PersistSettingsAsync();

        if (_isConnected)
        {
            await ShowReconnectNoticeAsync(_localization["SettingsSplitTunnelTitle"], _localization["SplitTunnelReconnectNotice"]);
        }
    }

    private void OnSplitTunnelAppsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection change only refreshes the split-tunnel UI; it touches no settings.
        UpdateSplitTunnelUi();
    }

    private async Task OpenExternalLinkAsync(string url)
    {
        try
        {
            // UseShellExecute lets the OS open the URL or mailto: target with its registered
            // handler, instead of trying to start it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            AppendLog($"Open external link error: {exception.Message}");
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.Format("SettingsOpenLinkFailed", exception.Message));
        }
    }

    private async Task RunBusyActionAsync(string statusText, Func<Task> action)
    {
        // Waiting on _actionLock serializes busy actions: a second call waits until the first has
        // finished and released the lock.
        await _actionLock.WaitAsync();

        try
        {
            SetBusy(true, statusText);
            await action();
        }
        catch (Exception exception)
        {
            AppendLog($"Error: {exception.Message}");
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.DescribeException(exception));
        }
        finally
        {
            // The busy state is cleared before the lock is released, so the next queued action
            // starts with a clean busy state.
            SetBusy(false);
            _actionLock.Release();
        }
    }

    private void SetBusy(bool isBusy, string? statusText = null)
    {
        _isBusy = isBusy;
        _busyStatusText = statusText ?? string.Empty;
        // DateTimeOffset.MinValue marks "not busy" for ClearStuckBusyStateIfNeeded, and the start
        // time is recorded only when busy is set.
        _busySinceUtc = isBusy ? DateTimeOffset.UtcNow : DateTimeOffset.MinValue;
        UpdateUiState();
    }

    private void ClearStuckBusyStateIfNeeded()
    {
        // Nothing is done unless busy is set and a start time was recorded.
        if (!_isBusy || _busySinceUtc == DateTimeOffset.MinValue)
        {
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - _busySinceUtc;
        // The state is cleared once the elapsed time reaches StuckBusyTimeout or more. Only the
        // busy flag, text, timestamp and UI are reset here.
        if (elapsed < StuckBusyTimeout)
        {
            return;
        }

        AppendLog($"Busy state was stuck for {elapsed.TotalSeconds:0} s and has been cleared. " +
                  "Something in the connection flow never finished; the VPN itself may be fine.");
        SetBusy(false);
    }
}
