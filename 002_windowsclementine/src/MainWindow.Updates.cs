/*
 * Drives the main window's self-update flow and its prompts for VPN adapter conflicts.
 * OnInstallUpdateClicked asks the user to confirm, then InstallAvailableUpdateAsync downloads the
 * installer on a worker thread while holding _actionLock, launches it elevated and shuts the
 * window down. The flags _isUpdateInstallRunning, _isUpdateInstallHandoffPending and
 * _isUpdateInstallConfirmationOpen, together with _updateDownloadPercent, are the shared state
 * that UpdateUpdateUi and the text helpers read, so the UI is refreshed after each change to them.
 * TryClearVpnConflictAsync finds adapters that own internet egress, asks the user how to resolve
 * the conflict, then polls until it clears or a timeout passes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs the whole install: it downloads the installer, starts it with an elevation request,
    /// then closes this app. It returns early without taking the lock when nothing newer is
    /// published, and it is awaited by OnInstallUpdateClicked after the user confirms.
    /// </summary>
    private async Task InstallAvailableUpdateAsync()
    {
        // This cheap check runs before the lock, so a click with no newer release never waits on
        // other actions.
        if (_latestPublishedRelease is null || !HasUpdateAvailable())
        {
            return;
        }

        // Serializes the install with any other action that shares _actionLock. The matching
        // Release is in the finally block, so every exit path frees the lock.
        await _actionLock.WaitAsync();
        try
        {
            // A build that fails this check is rejected inside the try, so the catch below logs
            // the localized message and shows it to the user.
            if (!CanSelfUpdateCurrentBuild())
            {
                throw new InvalidOperationException(_localization["SettingsUpdateInstalledBuildOnlyMessage"]);
            }

            _isUpdateInstallRunning = true;
            _updateStatusErrorMessage = string.Empty;
            // A value of -1 means no percentage is known yet. GetUpdateStatusText then shows the
            // preparing text and the progress bar stays indeterminate.
            _updateDownloadPercent = -1;
            SetBusy(true, _localization["SettingsUpdatePreparingStatus"]);
            UpdateUpdateUi();
            // Yields so the dispatcher can render the busy state before the download starts.
            await Task.Yield();

            // Progress<T> runs this callback on the context captured here, which is the UI thread,
            // even though the download itself runs inside Task.Run.
            var progress = new Progress<UpdateDownloadProgress>(currentProgress =>
            {
                // Reports that arrive after the install state has been reset are ignored, so a
                // late callback cannot bring the busy text back.
                if (!_isUpdateInstallRunning)
                {
                    return;
                }

                // Drops repeated mid-range percentages. For example, a second report of 42 is
                // skipped, while repeated 0 or 100 still pass through and refresh the state.
                if (_updateDownloadPercent == currentProgress.Percent
                    && currentProgress.Percent > 0
                    && currentProgress.Percent < 100)
                {
                    return;
                }

                _updateDownloadPercent = currentProgress.Percent;
                // Until shutdown starts, the percentage is shown only through the busy overlay
                // text. UpdateUpdateUi is reached only once shutdown has begun.
                if (!_shutdownStarted)
                {
                    SetBusy(true, _localization.Format("SettingsUpdateDownloadingProgress", currentProgress.Percent));
                    return;
                }

                UpdateUpdateUi();
            });

            // Task.Run moves the download off the UI thread. The returned path is where the
            // installer file was saved.
            var installerPath = await Task.Run(
                () => _updateService.DownloadInstallerAsync(_latestPublishedRelease, progress));
            AppendLog($"Installer update downloaded to {installerPath}.");
            _updateDownloadPercent = -1;
            // The handoff flag makes the status and button text switch to the restarting message
            // instead of download or install progress.
            _isUpdateInstallHandoffPending = true;
            SetBusy(true, _localization["SettingsUpdateRestartingStatus"]);
            UpdateUpdateUi();
            await Task.Yield();

            // Pauses 150 ms after showing the restarting status and before the installer is
            // started.
            await Task.Delay(150);

            // UseShellExecute is required for the "runas" verb, which requests elevation. If the
            // installer path has no directory part, the app's base directory is used as the
            // working directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = BuildSilentInstallerArguments(),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? AppContext.BaseDirectory,
            };

            // Process.Start can return null without throwing. That case is turned into an
            // exception so it shows up as a launch failure.
            var launchedProcess = Process.Start(startInfo);
            if (launchedProcess is null)
            {
                throw new InvalidOperationException(_localization["SettingsUpdateLaunchFailedMessage"]);
            }

            AppendLog($"Installer update launched: {_latestPublishedRelease.Version}.");
            await Task.Yield();

            // Closes this app once the installer is running. After this, _shutdownStarted keeps
            // the finally block from resetting the state.
            await ShutdownAndCloseAsync();
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Win32 cancellation code raised when the user declines the
            // elevation prompt. This path only records the message and shows no dialog.
            _updateStatusErrorMessage = _localization["SettingsUpdateCancelledMessage"];
            AppendLog("Installer update elevation was canceled by the user.");
            ResetUpdateInstallState();
        }
        catch (Exception exception)
        {
            // The raw exception message becomes the status text, while the dialog below shows the
            // localized description.
            _updateStatusErrorMessage = exception.Message;
            AppendLog(BuildUpdateErrorLogMessage(exception));
            ResetUpdateInstallState();
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.DescribeException(exception));
        }
        finally
        {
            // Skipped once shutdown has begun, so the restarting UI stays in place while the
            // window closes. This reset also runs after the catch blocks, which already reset the
            // state.
            if (!_shutdownStarted)
            {
                ResetUpdateInstallState();
            }

            _actionLock.Release();
        }
    }

    /// <summary>
    /// Clears every install flag and the busy overlay, returning the update controls to their idle
    /// state on the next refresh.
    /// </summary>
    private void ResetUpdateInstallState()
    {
        _isUpdateInstallRunning = false;
        _isUpdateInstallHandoffPending = false;
        _updateDownloadPercent = -1;
        SetBusy(false);
    }

    /// <summary>
    /// Adds the inner exception's message when it has text. For example, a failed download might
    /// log "Installer update error: X Inner: Y".
    /// </summary>
    private static string BuildUpdateErrorLogMessage(Exception exception)
    {
        var innerMessage = exception.InnerException?.Message;
        if (!string.IsNullOrWhiteSpace(innerMessage))
        {
            return $"Installer update error: {exception.Message} Inner: {innerMessage}";
        }

        return $"Installer update error: {exception.Message}";
    }

    /// <summary>
    /// Recomputes the text, enablement and visibility of every update control from the current
    /// flags. canInstallNow requires an available update, a build that can update itself, and no
    /// check, install or confirmation in progress.
    /// </summary>
    private void UpdateUpdateUi()
    {
        var updateStatusText = GetUpdateStatusText();
        var localizedReleaseNotes = GetLocalizedReleaseNotes();
        var canInstallUpdate = HasUpdateAvailable();
        var canSelfUpdateBuild = CanSelfUpdateCurrentBuild();
        var isUpdateInteractionLocked = IsUpdateInteractionLocked();
        var canInstallNow = canInstallUpdate && canSelfUpdateBuild && !isUpdateInteractionLocked;

        CurrentVersionValueTextBlock.Text = ApplicationVersionService.CurrentVersion;
        LatestVersionValueTextBlock.Text = _latestPublishedRelease?.Version ?? _localization["SettingsUpdateNotPublishedValue"];
        LastUpdateCheckValueTextBlock.Text = GetLastUpdateCheckText();
        UpdateStatusValueTextBlock.Text = updateStatusText;
        UpdateReleaseNotesTextBlock.Text = string.IsNullOrWhiteSpace(localizedReleaseNotes)
            ? _localization["SettingsUpdateReleaseNotesEmptyValue"]
            : localizedReleaseNotes;
        UpdateReleaseNotesPanel.Visibility = string.IsNullOrWhiteSpace(localizedReleaseNotes)
            ? Visibility.Collapsed
            : Visibility.Visible;

        CheckForUpdatesButton.Content = _isUpdateCheckRunning
            ? _localization["SettingsUpdateCheckingStatus"]
            : _localization["SettingsCheckForUpdatesButton"];
        InstallUpdateButton.Content = GetInstallUpdateButtonText();
        FooterInstallUpdateButton.Content = GetInstallUpdateButtonText();
        AuthInstallUpdateButton.Content = GetInstallUpdateButtonText();
        CheckForUpdatesButton.IsEnabled = !isUpdateInteractionLocked;
        // The check button is hidden for the whole install, not only disabled.
        CheckForUpdatesButton.Visibility = _isUpdateInstallRunning ? Visibility.Collapsed : Visibility.Visible;
        InstallUpdateButton.IsEnabled = canInstallNow;
        // The settings install button stays visible during an install even after the release state
        // changes, so it can display progress text.
        InstallUpdateButton.Visibility = canInstallUpdate || _isUpdateInstallRunning
            ? Visibility.Visible
            : Visibility.Collapsed;
        FooterInstallUpdateButton.IsEnabled = canInstallNow;
        // The footer and auth buttons hide while the confirmation dialog is open or an install
        // runs. Their state is shown through the info bars instead.
        FooterInstallUpdateButton.Visibility = canInstallUpdate && canSelfUpdateBuild && !_isUpdateInstallRunning && !_isUpdateInstallConfirmationOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
        AuthInstallUpdateButton.IsEnabled = canInstallNow;
        AuthInstallUpdateButton.Visibility = canInstallUpdate && canSelfUpdateBuild && !_isUpdateInstallRunning && !_isUpdateInstallConfirmationOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
        var showUpdateOperationPanel = _isUpdateCheckRunning || _isUpdateInstallRunning;
        UpdateOperationPanel.Visibility = showUpdateOperationPanel ? Visibility.Visible : Visibility.Collapsed;
        UpdateOperationTextBlock.Text = updateStatusText;
        UpdateOperationProgressBar.Visibility = showUpdateOperationPanel ? Visibility.Visible : Visibility.Collapsed;
        // Indeterminate while checking, before any percentage is known (-1), or at 100 or more.
        // For example, 37 gives a determinate bar at 37, and -1 gives an indeterminate bar with
        // value 0.
        UpdateOperationProgressBar.IsIndeterminate = _isUpdateCheckRunning
            || _updateDownloadPercent < 0
            || _updateDownloadPercent >= 100;
        UpdateOperationProgressBar.Value = _updateDownloadPercent is >= 0 and <= 100 ? _updateDownloadPercent : 0;

        var footerInfoBarMessage = GetFooterUpdateInfoBarMessage();
        var authInfoBarMessage = GetAuthUpdateInfoBarMessage();
        UpdateAvailableInfoBar.Message = footerInfoBarMessage;
        // The footer bar opens only for a signed-in session outside the settings view. Its
        // Visibility mirrors IsOpen so a closed bar takes no space.
        UpdateAvailableInfoBar.IsOpen = !string.IsNullOrWhiteSpace(footerInfoBarMessage)
            && HasAuthenticatedSession()
            && !_isSettingsView;
        UpdateAvailableInfoBar.Visibility = UpdateAvailableInfoBar.IsOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
        AuthUpdateInfoBar.Message = authInfoBarMessage;
        // The auth info bar opens only while the auth overlay itself is visible.
        AuthUpdateInfoBar.IsOpen = !string.IsNullOrWhiteSpace(authInfoBarMessage)
            && AuthOverlay.Visibility == Visibility.Visible;
        AuthUpdateInfoBar.Visibility = AuthUpdateInfoBar.IsOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Needs a published release whose version ApplicationVersionService reports as newer than the
    /// running one.
    /// </summary>
    private bool HasUpdateAvailable()
    {
        return _latestPublishedRelease is not null
            && ApplicationVersionService.IsUpdateAvailable(_latestPublishedRelease.Version);
    }

    private string GetLastUpdateCheckText()
    {
        if (_lastUpdateCheckUtc is null)
        {
            return _localization["SettingsUpdateLastCheckedNeverValue"];
        }

        // The stored UTC time is shown in local time using the current culture's short date and
        // time pattern.
        return _localization.Format(
            "SettingsUpdateLastCheckedValue",
            _lastUpdateCheckUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Picks one status string in priority order: install phases, then the running check, then any
    /// stored error, then the missing release, then builds that cannot update themselves, then up
    /// to date, then update available. An error message hides the release status until it is
    /// cleared.
    /// </summary>
    private string GetUpdateStatusText()
    {
        if (_isUpdateInstallRunning)
        {
            if (_isUpdateInstallHandoffPending)
            {
                return _localization["SettingsUpdateRestartingStatus"];
            }

            if (_updateDownloadPercent < 0)
            {
                return _localization["SettingsUpdatePreparingStatus"];
            }

            // Percentages from 0 to 99 show download progress, and 100 or more shows the
            // installing text.
            return _updateDownloadPercent is >= 0 and < 100
                ? _localization.Format("SettingsUpdateDownloadingProgress", _updateDownloadPercent)
                : _localization["SettingsUpdateInstallingStatus"];
        }

        if (_isUpdateCheckRunning)
        {
            return _localization["SettingsUpdateCheckingStatus"];
        }

        if (!string.IsNullOrWhiteSpace(_updateStatusErrorMessage))
        {
            return _updateStatusErrorMessage;
        }

        if (_latestPublishedRelease is null)
        {
            // Without a release, "not checked" and "not published" are told apart by whether any
            // check has ever completed.
            return _lastUpdateCheckUtc is null
                ? _localization["SettingsUpdateNotCheckedStatus"]
                : _localization["SettingsUpdateNotPublishedStatus"];
        }

        if (HasUpdateAvailable() && !CanSelfUpdateCurrentBuild())
        {
            return _localization["SettingsUpdateInstalledBuildOnlyMessage"];
        }

        if (!HasUpdateAvailable())
        {
            return _localization["SettingsUpdateCurrentStatus"];
        }

        return _localization.Format("SettingsUpdateAvailableStatus", _latestPublishedRelease.Version);
    }

    private string BuildSilentInstallerArguments()
    {
        return "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1";
    }

    /// <summary>
    /// Returns trimmed notes for the API locale of the current language, or an empty string with no
    /// release. An empty result hides the notes panel.
    /// </summary>
    private string GetLocalizedReleaseNotes()
    {
        if (_latestPublishedRelease is null)
        {
            return string.Empty;
        }

        return _latestPublishedRelease
            .GetReleaseNotesForLocale(_localization.GetApiLocale())
            .Trim();
    }

    private async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // Checks are ignored while an install runs or the confirmation dialog is open.
        if (_isUpdateInstallRunning || _isUpdateInstallConfirmationOpen)
        {
            return;
        }

        await CheckForUpdatesAsync(userInitiated: true);
    }

    /// <summary>
    /// Confirms with the user before installing. It bails out when busy, locked, or when nothing
    /// newer exists.
    /// </summary>
    private async void OnInstallUpdateClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || IsUpdateInteractionLocked() || !HasUpdateAvailable() || _latestPublishedRelease is null)
        {
            return;
        }

        // Setting this flag before the dialog locks the update controls and hides the footer and
        // auth buttons, so a second click cannot open another confirmation.
        _isUpdateInstallConfirmationOpen = true;
        UpdateUpdateUi();

        var shouldInstall = false;
        try
        {
            var result = await ShowMessageAsync(
                _localization["UpdateInstallDialogTitle"],
                _localization.Format("UpdateInstallDialogMessage", _latestPublishedRelease.Version),
                _localization["ButtonInstallUpdate"],
                _localization["ButtonLater"]);
            shouldInstall = result == ContentDialogResult.Primary;
        }
        finally
        {
            _isUpdateInstallConfirmationOpen = false;
            if (!_shutdownStarted)
            {
                UpdateUpdateUi();
            }
        }

        if (!shouldInstall)
        {
            return;
        }

        // Yields so the UI refresh after the dialog is processed before the install begins.
        await Task.Yield();
        await InstallAvailableUpdateAsync();
    }

    private bool IsUpdateInteractionLocked()
    {
        return _isUpdateCheckRunning || _isUpdateInstallRunning || _isUpdateInstallConfirmationOpen;
    }

    /// <summary>
    /// Self-update is allowed only when the version service judges this to be an installed build.
    /// </summary>
    private static bool CanSelfUpdateCurrentBuild()
    {
        return ApplicationVersionService.IsLikelyInstalledBuild();
    }

    /// <summary>
    /// Mirrors the install branch of GetUpdateStatusText, so all three install buttons show the
    /// same phase text. When idle it shows the plain install label.
    /// </summary>
    private string GetInstallUpdateButtonText()
    {
        if (_isUpdateInstallRunning)
        {
            if (_isUpdateInstallHandoffPending)
            {
                return _localization["SettingsUpdateRestartingStatus"];
            }

            if (_updateDownloadPercent < 0)
            {
                return _localization["SettingsUpdatePreparingStatus"];
            }

            return _updateDownloadPercent is >= 0 and < 100
                ? _localization.Format("SettingsUpdateDownloadingProgress", _updateDownloadPercent)
                : _localization["SettingsUpdateInstallingStatus"];
        }

        return _localization["ButtonInstallUpdate"];
    }

    /// <summary>
    /// Stays empty during a check or an install, so the footer bar closes while either runs.
    /// </summary>
    private string GetFooterUpdateInfoBarMessage()
    {
        if (_isUpdateInstallRunning || _isUpdateCheckRunning)
        {
            return string.Empty;
        }

        if (!HasUpdateAvailable() || !CanSelfUpdateCurrentBuild() || _latestPublishedRelease is null)
        {
            return string.Empty;
        }

        return _localization.Format("UpdateInfoBarMessage", _latestPublishedRelease.Version);
    }

    /// <summary>
    /// Unlike the footer message, this one reports live install progress while an install is
    /// running.
    /// </summary>
    private string GetAuthUpdateInfoBarMessage()
    {
        if (_isUpdateInstallRunning)
        {
            return GetUpdateStatusText();
        }

        if (!HasUpdateAvailable() || !CanSelfUpdateCurrentBuild() || _latestPublishedRelease is null)
        {
            return string.Empty;
        }

        return _localization.Format("UpdateInfoBarMessage", _latestPublishedRelease.Version);
    }

    /// <summary>
    /// Returns true when the primary TUN interface has no competing adapter, or once the user has
    /// resolved the conflict. When showUserErrors is false, a conflict throws VpnConflictException
    /// instead of prompting. The branch depends on whether any other VPN process was passed in.
    /// </summary>
    private async Task<bool> TryClearVpnConflictAsync(IReadOnlyList<string> otherVpnProcesses, bool showUserErrors)
    {
        var conflicts = _tunRoutingService.DetectActiveConflicts(XrayService.PrimaryTunInterfaceName);
        if (conflicts.Count == 0)
        {
            return true;
        }

        AppendLog("Another VPN's adapter currently owns internet egress: " + string.Join(", ", conflicts) + ".");
        var conflictMessage = BuildVpnConflictMessage(conflicts);

        if (!showUserErrors)
        {
            throw new VpnConflictException(conflictMessage);
        }

        if (otherVpnProcesses.Count == 0)
        {
            // No other VPN process is known, so offer to disable the conflicting adapter directly instead.
            var disable = await AskToDisableConflictingAdapterAsync(conflictMessage);
            if (!disable)
            {
                AppendLog("The user declined to turn off the conflicting adapter. Connection was not started.");
                return false;
            }

            if (await WaitForVpnConflictToClearAsync())
            {
                AppendLog("The conflicting adapter released internet egress. Continuing with the connection.");
                return true;
            }

            await ShowMessageAsync(_localization["ErrorConflictTitle"], _localization["ConflictAdapterStillActiveMessage"]);
            return false;
        }

        var closeOtherVpn = await AskAboutVpnConflictAsync(conflictMessage);
        if (!closeOtherVpn)
        {
            AppendLog("The user chose to keep the other VPN running. Connection was not started.");
            return false;
        }

        // Closes other VPN processes, excluding the one at the Xray executable path, then clears
        // any system proxy they may have left behind.
        var closedVpnProcesses = await _tunRoutingService.CloseOtherVpnProcessesAsync(AppPaths.XrayExecutablePath);
        AppendLog(closedVpnProcesses.Count == 0
            ? "No other VPN process could be closed."
            : "Closed other VPN process(es) at the user's request: " + string.Join(", ", closedVpnProcesses) + ".");
        await ClearAbandonedSystemProxyAsync();

        // Closing a process does not free its adapter at once, so the route is polled until the
        // conflict clears or the timeout passes.
        if (await WaitForVpnConflictToClearAsync())
        {
            AppendLog("The conflicting adapter released internet egress. Continuing with the connection.");
            return true;
        }

        await ShowMessageAsync(_localization["ErrorConflictTitle"], _localization["ConflictCloseFailedMessage"]);
        return false;
    }

    /// <summary>
    /// Each pass checks for conflicts before the deadline, so one more check runs after the final
    /// delay. The method can wait slightly longer than VpnConflictClearTimeout.
    /// </summary>
    private async Task<bool> WaitForVpnConflictToClearAsync()
    {
        var deadline = DateTimeOffset.UtcNow + VpnConflictClearTimeout;
        while (true)
        {
            if (_tunRoutingService.DetectActiveConflicts(XrayService.PrimaryTunInterfaceName).Count == 0)
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(VpnConflictClearPollInterval);
        }
    }

    /// <summary>
    /// Produces the localized header, a blank line, then one dashed line per conflict. For example,
    /// ["A", "B"] becomes the header followed by "- A" and "- B" on separate lines.
    /// </summary>
    private string BuildVpnConflictMessage(IReadOnlyList<string> conflicts)
    {
        var conflictList = string.Join(Environment.NewLine, conflicts.Select(conflict => "- " + conflict));
        return _localization["ErrorConflictMessage"] + Environment.NewLine + Environment.NewLine + conflictList;
    }

    /// <summary>
    /// Returns true whenever the user picks the primary button, even if the network connections
    /// panel fails to open, because the caller then polls for the conflict to clear.
    /// </summary>
    private async Task<bool> AskToDisableConflictingAdapterAsync(string message)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = _localization["ConflictUnknownAppMessage"],
            TextWrapping = TextWrapping.Wrap
        });

        var dialog = new ContentDialog
        {
            Title = _localization["ErrorConflictTitle"],
            Content = panel,
            PrimaryButtonText = _localization["ConflictOpenNetworkConnections"],
            CloseButtonText = _localization["DialogCancel"],
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await ShowDialogAsync(dialog);
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        try
        {
            // Disposing the returned Process frees only this app's handle. The launched panel
            // keeps running, and a null result is fine for the using statement.
            using var _ = Process.Start(new ProcessStartInfo
            {
                FileName = "ncpa.cpl",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            AppendLog("Could not open Windows network connections: " + exception.Message);
        }

        return true;
    }

    private async Task<bool> AskAboutVpnConflictAsync(string message)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = _localization["ConflictDialogMessage"],
            TextWrapping = TextWrapping.Wrap
        });

        // When the conflicting app can be named, the primary button names it. Otherwise it uses a
        // generic close label.
        var conflictingApp = _tunRoutingService.DetectConflictingVpnAppName(AppPaths.XrayExecutablePath);
        var dialog = new ContentDialog
        {
            Title = _localization["ErrorConflictTitle"],
            Content = panel,
            PrimaryButtonText = conflictingApp is null
                ? _localization["ConflictDialogCloseOtherVpn"]
                : _localization.Format("ConflictDialogClose", conflictingApp),
            CloseButtonText = _localization["DialogCancel"],
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await ShowDialogAsync(dialog);
        return result == ContentDialogResult.Primary;
    }
}
