/*
 * Handles the shell's section navigation, fills the settings controls from `_settings`, keeps the
 * split-tunnel app list, saves settings, marks the selected server row and runs update checks.
 * `SetShellSectionAsync` is the main path. It checks the session, may switch the stored connection
 * mode and save it, then rebuilds text, settings controls and navigation state. While
 * `PopulateSettingsControls` writes the controls, `_isApplyingSettingsUi` stays raised. The
 * split-tunnel rows in `_splitTunnelApps` are rebuilt from settings paths, renamed to tell them
 * apart, and given icons that are extracted on the thread pool and applied on the UI thread.
 * `_settingsSaveLock` keeps settings saves from overlapping.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;
using Drawing = System.Drawing;

namespace windows_clementine;

public sealed partial class MainWindow
{
    private async Task SetShellSectionAsync(ShellSection section)
    {
        // Without an authenticated session the requested section is dropped for the default one.
        // The method returns before any mode switch, save or section-specific loading.
        if (!HasAuthenticatedSession())
        {
            _currentShellSection = GetDefaultShellSection();
            _isSettingsView = false;
            UpdateShellNavigationSelection();
            ApplyStaticText();
            UpdateUiState();
            return;
        }

        // When the account section can't be shown, the user lands on app settings instead. The
        // later `PopulateSettingsControls` call still runs for it.
        if (section == ShellSection.Account && !CanShowAccountSection())
        {
            section = ShellSection.AppSettings;
        }

        // This becomes true only when the stored mode really differs. Picking the section of the
        // mode already in effect triggers no failover reset and no save.
        var modeChanged = false;
        // While a connection action is running, the connection mode is not changed.
        if (_isBusy && section is ShellSection.Auto or ShellSection.Manual)
        {
            // Only the mode switch is skipped: the section below still changes. The view can then
            // show Auto or Manual while `_settings.ConnectionMode` keeps the other value.
            AppendLog($"Mode switch to {section} was ignored: a connection action is in progress.");
        }
        else if (section == ShellSection.Auto && _settings.ConnectionMode != ConnectionMode.Auto)
        {
            _settings.ConnectionMode = ConnectionMode.Auto;
            // Both mode transitions clear the auto-failover health state. Only the switch into
            // Manual also restores the manual selection.
            ResetAutoFailoverHealthState();
            modeChanged = true;
        }
        else if (section == ShellSection.Manual && _settings.ConnectionMode != ConnectionMode.Manual)
        {
            _settings.ConnectionMode = ConnectionMode.Manual;
            ResetAutoFailoverHealthState();
            EnsureManualSelectionRestoredIfNeeded(false);
            modeChanged = true;
        }

        // The section and the settings-view flag are set before any await, so UI refreshes during
        // the save already see the new section.
        _currentShellSection = section;
        _isSettingsView = IsSettingsShellSection(section);
        if (modeChanged)
        {
            // The silent variant logs a failed save instead of throwing, so navigation finishes
            // even when the settings can't be written.
            await PersistSettingsSilentlyAsync();
        }

        if (section == ShellSection.AppSettings)
        {
            // Awaited before `PopulateSettingsControls` below, so the syncing is done before the
            // startup toggles are filled.
            await SyncAutoStartStateFromWindowsAsync();
        }

        if (modeChanged && _isConnected)
        {
            // Deliberately do not reconnect: the page of the shell is changing, not the
            // service the user asked for.
            AppendLog(
                $"Section changed to {section}; the live connection keeps running under {_activeConnectionMode}. " +
                "Not reconnecting - switching sections is a view change, not a command.");
        }

        ApplyStaticText();
        // Only these two sections get their controls repopulated. Other sections keep whatever the
        // controls last held.
        if (section is ShellSection.AppSettings or ShellSection.Account)
        {
            PopulateSettingsControls();
        }

        UpdateShellNavigationSelection();
        UpdateUiState();

        if (section == ShellSection.Support)
        {
            // Opening the support page loads its content without error dialogs; `showUserErrors`
            // is false.
            await LoadSupportPageAsync(showUserErrors: false);
        }
    }

    private void SetCurrentView(bool showSettings)
    {
        // Fire-and-forget. Passing false goes to the default section, not to whichever section was
        // open before settings, and the returned task is not awaited.
        _ = SetShellSectionAsync(showSettings ? ShellSection.AppSettings : GetDefaultShellSection());
    }

    private void PopulateSettingsControls()
    {
        // Set for the whole fill and cleared in `finally`, so it drops back to false even if an
        // option getter or control assignment throws.
        _isApplyingSettingsUi = true;

        try
        {
            var themeOptions = GetThemeModeOptions();
            ThemeModeComboBox.ItemsSource = themeOptions;
            ThemeModeComboBox.DisplayMemberPath = nameof(ThemeModeOption.Label);
            // `FirstOrDefault` leaves the box with no selection when the stored value matches no
            // option. The regional and region boxes below fall back to their first option instead.
            ThemeModeComboBox.SelectedItem = themeOptions.FirstOrDefault(option => option.Mode == _settings.ThemeMode);

            var languageOptions = GetLanguageOptions();
            LanguageComboBox.ItemsSource = languageOptions;
            LanguageComboBox.DisplayMemberPath = nameof(LanguageOption.Label);
            LanguageComboBox.SelectedItem = languageOptions.FirstOrDefault(option => option.Language == _settings.Language);
            // Both language boxes share the same option list instance and select the same stored
            // language.
            AuthLanguageComboBox.ItemsSource = languageOptions;
            AuthLanguageComboBox.DisplayMemberPath = nameof(LanguageOption.Label);
            AuthLanguageComboBox.SelectedItem = languageOptions.FirstOrDefault(option => option.Language == _settings.Language);

            var closeBehaviorOptions = GetCloseBehaviorOptions();
            CloseBehaviorComboBox.ItemsSource = closeBehaviorOptions;
            CloseBehaviorComboBox.DisplayMemberPath = nameof(CloseBehaviorOption.Label);
            CloseBehaviorComboBox.SelectedItem = closeBehaviorOptions.FirstOrDefault(option => option.Behavior == _settings.CloseBehavior);

            var splitTunnelModeOptions = GetSplitTunnelModeOptions();
            SplitTunnelModeComboBox.ItemsSource = splitTunnelModeOptions;
            SplitTunnelModeComboBox.DisplayMemberPath = nameof(SplitTunnelModeOption.Label);
            SplitTunnelModeComboBox.SelectedItem = splitTunnelModeOptions.FirstOrDefault(option => option.Mode == _settings.SplitTunnelMode);

            var killSwitchModeOptions = GetKillSwitchModeOptions();
            KillSwitchModeComboBox.ItemsSource = killSwitchModeOptions;
            KillSwitchModeComboBox.DisplayMemberPath = nameof(KillSwitchModeOption.Label);
            KillSwitchModeComboBox.SelectedItem = killSwitchModeOptions.FirstOrDefault(option => option.Mode == _settings.KillSwitchMode);

            var regionalBypassOptions = GetRegionalBypassOptions();
            RegionalBypassComboBox.ItemsSource = regionalBypassOptions;
            RegionalBypassComboBox.DisplayMemberPath = nameof(RegionalBypassOption.Label);
            // Matched on all three bypass flags. Russian alone matches the second option. A stored
            // mix with two flags true matches none and shows option 0, the disabled one, without
            // changing `_settings`.
            RegionalBypassComboBox.SelectedItem = regionalBypassOptions.FirstOrDefault(IsSelectedRegionalBypassOption)
                ?? regionalBypassOptions[0];

            var accountRegionOptions = GetAccountRegionOptions();
            RunWithSuppressedAccountRegionSelectionChanged(() =>
            {
                AccountRegionComboBox.ItemsSource = accountRegionOptions;
                AccountRegionComboBox.DisplayMemberPath = nameof(RegionAccountOption.Label);
                // Priority is pending selection, then effective region, then the session user's
                // region, then "ru". A code with no option, such as "de", falls back to the first
                // option, which is "ru".
                var currentRegion = _pendingRegionSelection ?? _effectiveRegion ?? _authSession?.User.Region ?? "ru";
                AccountRegionComboBox.SelectedItem = accountRegionOptions.FirstOrDefault(option => option.Region == currentRegion)
                    ?? accountRegionOptions[0];
            });

            LaunchAtStartupToggle.IsOn = _settings.LaunchAtStartup;
            ConnectOnStartupToggle.IsOn = _settings.ConnectOnStartup;
            SilentStartupToggle.IsOn = _settings.SilentStartup;
            DiagnosticsModeToggle.IsOn = _settings.DiagnosticsMode;
            ApplyNotificationSettingsStaticText();
            // Cached notification preferences are applied directly. Otherwise, for a signed-in
            // user, a load is started without awaiting, so those controls fill in later.
            if (_notificationPreferences is not null)
            {
                ApplyNotificationPreferencesToUi();
            }
            else if (HasAuthenticatedSession())
            {
                _ = LoadNotificationPreferencesAsync(null);
            }

            // The rows are rebuilt from the saved paths, so any list edits not yet synced to
            // `_settings` are discarded here.
            ReplaceSplitTunnelApps(_settings.SplitTunnelAppPaths);
            UpdateSettingsInteractiveState();
            UpdateSplitTunnelUi();
            UpdateKillSwitchUi();
        }
        finally
        {
            _isApplyingSettingsUi = false;
        }
    }

    private void UpdateSettingsInteractiveState()
    {
        // Connect-on-startup needs both launch-at-startup and a session; silent startup needs only
        // launch-at-startup. Disabling a toggle doesn't change its stored value.
        ConnectOnStartupToggle.IsEnabled = _settings.LaunchAtStartup && HasAuthenticatedSession();
        SilentStartupToggle.IsEnabled = _settings.LaunchAtStartup;
    }

    private void UpdateSplitTunnelUi()
    {
        SplitTunnelModeRow.Description = _settings.SplitTunnelMode switch
        {
            SplitTunnelMode.BypassSelectedApps => _localization["SplitTunnelModeBypassDescription"],
            SplitTunnelMode.OnlySelectedApps => _localization["SplitTunnelModeOnlyDescription"],
            _ => _localization["SplitTunnelModeAllDescription"]
        };

        // In AllTraffic mode the panel is dimmed to 0.62 and made non-hit-testable rather than
        // emptied, so the app list survives a switch back.
        var splitTunnelActive = _settings.SplitTunnelMode != SplitTunnelMode.AllTraffic;
        SplitTunnelAppsPanel.IsHitTestVisible = splitTunnelActive;
        SplitTunnelAppsPanel.Opacity = splitTunnelActive ? 1 : 0.62;
        SplitTunnelEmptyTextBlock.Visibility = _splitTunnelApps.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The warning shows only in a settings view and only when OnlySelectedApps has no usable
        // path. `Visibility` mirrors `IsOpen` so the bar takes no space while closed.
        SplitTunnelSettingsWarningInfoBar.IsOpen = _isSettingsView && HasEmptyOnlySelectedAppsSplitTunnel();
        SplitTunnelSettingsWarningInfoBar.Visibility = SplitTunnelSettingsWarningInfoBar.IsOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
        AddSplitTunnelAppButton.IsEnabled = splitTunnelActive;
        AddRunningSplitTunnelAppButton.IsEnabled = splitTunnelActive;
        var selectedCount = SplitTunnelAppsListView.SelectedItems.Count;
        RemoveSplitTunnelAppButton.IsEnabled = splitTunnelActive && selectedCount > 0;
        // Two or more selected rows switch to a formatted label with the count; zero or one uses
        // the single-app label.
        RemoveSplitTunnelAppButton.Content = selectedCount > 1
            ? _localization.Format("SplitTunnelRemoveSelectedApps", selectedCount)
            : _localization["SplitTunnelRemoveApp"];
    }

    private void UpdateKillSwitchUi()
    {
        KillSwitchModeRow.Description = _settings.KillSwitchMode switch
        {
            KillSwitchMode.Auto => _localization["KillSwitchModeAutoDescription"],
            KillSwitchMode.Always => _localization["KillSwitchModeAlwaysDescription"],
            _ => _localization["KillSwitchModeOffDescription"]
        };
    }

    private bool HasEmptyOnlySelectedAppsSplitTunnel()
    {
        // A null list compares as null against true and counts as empty, as does a list holding
        // only blank or whitespace entries.
        return _settings.SplitTunnelMode == SplitTunnelMode.OnlySelectedApps &&
               _settings.SplitTunnelAppPaths?.Any(path => !string.IsNullOrWhiteSpace(path)) != true;
    }

    private void ReplaceSplitTunnelApps(IEnumerable<string> paths)
    {
        _splitTunnelApps.Clear();
        // Blank paths are dropped and case-insensitive duplicates collapse to their first
        // spelling. "C:\A\app.exe" and "c:\a\APP.EXE" give one row. Rows are ordered by file name
        // only, so same-named files in different folders keep their input order.
        foreach (var path in paths
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            _splitTunnelApps.Add(new SplitTunnelAppItem(path));
        }

        DisambiguateSplitTunnelAppNames();
        LoadSplitTunnelIcons();
    }

    /// <summary>
    /// Two programs can share an executable name while living in different folders
    /// (<c>game.exe</c> in both <c>C:\Games\A</c> and <c>C:\Games\B</c>). The display names are
    /// recomputed from <see cref="SplitTunnelNaming"/> so such rows can be told apart.
    /// </summary>
    private void DisambiguateSplitTunnelAppNames()
    {
        // Display names are matched to rows by index. The loop stops at the shorter count, so rows
        // beyond the returned names keep their old `DisplayName`.
        var names = SplitTunnelNaming.BuildDisplayNames(
            _splitTunnelApps.Select(item => item.Path).ToArray());

        for (var index = 0; index < _splitTunnelApps.Count && index < names.Count; index++)
        {
            _splitTunnelApps[index].DisplayName = names[index];
        }
    }

    private void SortSplitTunnelApps()
    {
        // Duplicate paths keep the first item object, and the order is base name then full path.
        // Existing items are reused, so loaded icons stay. This method starts no icon loading,
        // unlike `ReplaceSplitTunnelApps`.
        var sortedApps = _splitTunnelApps
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.BaseName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _splitTunnelApps.Clear();
        foreach (var item in sortedApps)
        {
            _splitTunnelApps.Add(item);
        }

        DisambiguateSplitTunnelAppNames();
    }

    private void SyncSplitTunnelAppsToSettings()
    {
        // The settings hold the paths in full-path order, which can differ from the base-name
        // order of the visible list.
        _settings.SplitTunnelAppPaths = _splitTunnelApps
            .Select(item => item.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void LoadSplitTunnelIcons()
    {
        foreach (var item in _splitTunnelApps)
        {
            // Rows that already have an icon are skipped. Only missing icons start an extraction.
            if (item.Icon is not null)
            {
                continue;
            }

            // Each task captures its own item, so the thread-pool work and the UI callback both
            // update the row they started for.
            var target = item;
            _ = Task.Run(async () =>
            {
                // Extraction runs on the thread pool. A null result leaves the row without an
                // icon. Only building the image source goes back through `EnqueueOnUiAsync` to the
                // UI thread.
                var iconBytes = TryExtractExecutableIconPng(target.Path);
                if (iconBytes is null)
                {
                    return;
                }

                await EnqueueOnUiAsync(async () =>
                {
                    target.Icon = await CreateImageSourceFromPngBytesAsync(iconBytes);
                });
            });
        }
    }

    private IReadOnlyList<ThemeModeOption> GetThemeModeOptions()
    {
        // Each getter builds fresh option lists with labels from the current localization, so
        // repopulating after a language change shows the new text.
        return
        [
            new ThemeModeOption(AppThemeMode.System, _localization["ThemeSystem"]),
            new ThemeModeOption(AppThemeMode.Light, _localization["ThemeLight"]),
            new ThemeModeOption(AppThemeMode.Dark, _localization["ThemeDark"])
        ];
    }

    private IReadOnlyList<LanguageOption> GetLanguageOptions()
    {
        return
        [
            new LanguageOption(AppLanguage.System, _localization["LanguageSystem"]),
            new LanguageOption(AppLanguage.English, "English"),
            new LanguageOption(AppLanguage.Russian, "Русский"),
            new LanguageOption(AppLanguage.Arabic, "العربية"),
            new LanguageOption(AppLanguage.Chinese, "简体中文")
        ];
    }

    private IReadOnlyList<CloseBehaviorOption> GetCloseBehaviorOptions()
    {
        return
        [
            new CloseBehaviorOption(WindowCloseBehavior.Smart, _localization["CloseBehaviorSmart"]),
            new CloseBehaviorOption(WindowCloseBehavior.MinimizeToTray, _localization["CloseBehaviorMinimize"]),
            new CloseBehaviorOption(WindowCloseBehavior.ExitApplication, _localization["CloseBehaviorExit"])
        ];
    }

    private IReadOnlyList<SplitTunnelModeOption> GetSplitTunnelModeOptions()
    {
        return
        [
            new SplitTunnelModeOption(SplitTunnelMode.AllTraffic, _localization["SplitTunnelModeAll"]),
            new SplitTunnelModeOption(SplitTunnelMode.BypassSelectedApps, _localization["SplitTunnelModeBypass"]),
            new SplitTunnelModeOption(SplitTunnelMode.OnlySelectedApps, _localization["SplitTunnelModeOnly"])
        ];
    }

    private IReadOnlyList<KillSwitchModeOption> GetKillSwitchModeOptions()
    {
        return
        [
            new KillSwitchModeOption(KillSwitchMode.Off, _localization["KillSwitchModeOff"]),
            new KillSwitchModeOption(KillSwitchMode.Auto, _localization["KillSwitchModeAuto"]),
            new KillSwitchModeOption(KillSwitchMode.Always, _localization["KillSwitchModeAlways"])
        ];
    }

    private IReadOnlyList<RegionalBypassOption> GetRegionalBypassOptions()
    {
        return
        [
            new RegionalBypassOption(false, false, false, _localization["RegionalBypassDisabled"]),
            new RegionalBypassOption(true, false, false, _localization["RegionalBypassRussia"]),
            new RegionalBypassOption(false, true, false, _localization["RegionalBypassIran"]),
            new RegionalBypassOption(false, false, true, _localization["RegionalBypassChina"])
        ];
    }

    private IReadOnlyList<RegionAccountOption> GetAccountRegionOptions()
    {
        return
        [
            new RegionAccountOption("ru", _localization["RegionNameRussia"]),
            new RegionAccountOption("cn", _localization["RegionNameChina"]),
            new RegionAccountOption("ir", _localization["RegionNameIran"]),
            new RegionAccountOption("world", _localization["RegionNameWorld"])
        ];
    }

    private void SyncAccountRegionSelection(string region)
    {
        // With no items yet, such as before the first `PopulateSettingsControls`, there is nothing
        // to select.
        if (AccountRegionComboBox.Items.Count == 0)
        {
            return;
        }

        // The earlier flag value is restored rather than reset to false, so a call made while
        // `PopulateSettingsControls` is running doesn't end that outer suppression early.
        var previous = _isApplyingSettingsUi;
        _isApplyingSettingsUi = true;

        try
        {
            RunWithSuppressedAccountRegionSelectionChanged(() =>
            {
                // A region code that matches no option leaves the current selection as it is.
                foreach (var item in AccountRegionComboBox.Items)
                {
                    if (item is RegionAccountOption option && option.Region == region)
                    {
                        AccountRegionComboBox.SelectedItem = item;
                        break;
                    }
                }
            });
        }
        finally
        {
            _isApplyingSettingsUi = previous;
        }
    }

    private bool IsSelectedRegionalBypassOption(RegionalBypassOption option)
    {
        return option.BypassRussianSites == _settings.BypassRussianSites &&
               option.BypassIranianSites == _settings.BypassIranianSites &&
               option.BypassChineseSites == _settings.BypassChineseSites;
    }

    private async Task PersistSettingsAsync()
    {
        // The semaphore makes concurrent saves run one after another, each writing `_settings` as
        // it stands when its turn comes. It is released in `finally`, and exceptions from
        // `SaveAsync` still reach the caller.
        await _settingsSaveLock.WaitAsync();
        try
        {
            await _settingsStore.SaveAsync(_settings);
        }
        finally
        {
            _settingsSaveLock.Release();
        }
    }

    private async Task PersistSettingsSilentlyAsync()
    {
        try
        {
            await PersistSettingsAsync();
        }
        catch (Exception ex)
        {
            // Every exception is caught and only its message is logged, so callers can't tell
            // whether the save succeeded.
            AppendLog($"Settings save error: {ex.Message}");
        }
    }

    private void SelectProfile(VlessProfile? profile, bool persistSelection = false, bool allowConnectedServerSwitch = false)
    {
        _selectedProfile = profile;
        // The row highlight is updated before the null check, so clearing the selection also
        // clears every row's selected state.
        ApplySelectedProfileVisualState(profile);

        if (profile is null)
        {
            UpdateUiState();
            return;
        }

        // Both branches change only the in-memory settings; nothing here writes them to the store.
        // Manual mode keeps per-mode selection state. Other modes remember the variant and the
        // last link and clear the missing-restore flag.
        if (persistSelection)
        {
            if (_settings.ConnectionMode == ConnectionMode.Manual)
            {
                SaveManualSelectionStateForCurrentMode(profile);
            }
            else
            {
                RememberPreferredVariant(profile);
                _settings.LastSelectedProfileOriginalLink = profile.OriginalLink;
                _manualSelectionRestoreMissing = false;
            }
        }

        // A live switch is scheduled only in Manual mode, while connected and not busy, and only
        // when the new candidates differ from the running tunnel pool, so choosing the current
        // server again doesn't reconnect.
        if (allowConnectedServerSwitch &&
            _settings.ConnectionMode == ConnectionMode.Manual &&
            _isConnected &&
            !_isBusy &&
            !IsRunningTunnelPoolSameAs(BuildManualModeCandidates(profile)))
        {
            ScheduleServerSwitch(profile);
        }

        UpdateUiState();
    }

    private void ApplySelectedProfileVisualState(VlessProfile? profile)
    {
        ServerListItem? selectedRow = null;

        foreach (var row in _serverRows)
        {
            // Rows match on location key, case-insensitively. If several rows share the key, each
            // is marked selected and `selectedRow` ends as the last one.
            var isSelected = profile is not null &&
                             string.Equals(row.LocationKey, profile.EffectiveLocationKey, StringComparison.OrdinalIgnoreCase);
            var followsAutomaticSelection = false;
            string? preferredOriginalLink = null;

            if (isSelected)
            {
                // In Manual mode, a location set to follow automatic selection gets its preferred
                // variant resolved from the row's variants, not from the clicked profile.
                followsAutomaticSelection = _settings.ConnectionMode == ConnectionMode.Manual &&
                                           ShouldUseAutomaticSelectionForLocation(profile!.EffectiveLocationKey);
                var preferredProfile = followsAutomaticSelection
                    ? ResolvePreferredProfileForLocation(row.Variants, profile!)
                    : profile!;

                row.TrySetPreferredProfile(preferredProfile);
                row.SetResolvedAddress(TryGetCachedProfileAddress(preferredProfile));
                // A location that follows automatic selection highlights no specific variant
                // (null). Otherwise the chosen profile's link marks its variant.
                preferredOriginalLink = followsAutomaticSelection ? null : preferredProfile.OriginalLink;
                selectedRow = row;
            }

            row.SetSelectionState(isSelected, followsAutomaticSelection);
            // Unselected rows also get null here, which clears any variant highlight left from an
            // earlier selection.
            row.SetPreferredVariantSelection(preferredOriginalLink);
        }

        SyncProfilesListViewSelection(selectedRow);
    }

    private void SyncProfilesListViewSelection(ServerListItem? selectedRow)
    {
        if (ProfilesListView is null)
        {
            return;
        }

        // `SelectedItem` is written only when the reference differs, so repeated calls don't
        // reassign the same selection.
        if (!ReferenceEquals(ProfilesListView.SelectedItem, selectedRow))
        {
            ProfilesListView.SelectedItem = selectedRow;
        }
    }

    private void EnsureManualSelectionVisualState(VlessProfile? selectedProfile, bool isManualMode)
    {
        // Does nothing outside Manual mode, without a profile, or before any server rows exist.
        if (!isManualMode || selectedProfile is null || _serverRows.Count == 0)
        {
            return;
        }

        ApplySelectedProfileVisualState(selectedProfile);
    }

    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        // Returns without touching any state while update interaction is locked, so a running
        // check or download isn't interrupted.
        if (IsUpdateInteractionLocked())
        {
            return;
        }

        _isUpdateCheckRunning = true;
        if (userInitiated)
        {
            // A user-started check clears the previous error before the first UI refresh, so the
            // old error isn't shown during the new check.
            _updateStatusErrorMessage = string.Empty;
        }

        UpdateUpdateUi();

        try
        {
            var release = await _updateService.GetLatestWindowsReleaseAsync();
            // A null result still replaces the earlier release, records the check time and clears
            // the error. Having no published installer counts as a successful check.
            _latestPublishedRelease = release;
            _lastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _updateStatusErrorMessage = string.Empty;

            if (release is null)
            {
                AppendLog("No published Windows installer is available yet.");
                return;
            }

            AppendLog($"Update manifest loaded: {release.Version}.");
        }
        catch (UpdateServiceException ex)
        {
            _updateStatusErrorMessage = ex.Message;
            AppendLog($"Update check error: {ex.Message}");

            if (userInitiated)
            {
                // The error dialog appears only for user-started checks. Background checks just
                // record and log the message.
                await ShowMessageAsync(_localization["ErrorTitle"], _localization.DescribeException(ex));
            }
        }
        finally
        {
            _isUpdateCheckRunning = false;
            // Every check, successful or not, ends with the running flag cleared and
            // `_updateDownloadPercent` set back to -1 before the final UI refresh.
            _updateDownloadPercent = -1;
            UpdateUpdateUi();
        }
    }
}
