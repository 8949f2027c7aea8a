/*
 * Ranks the server variants of a location, restores a saved manual server choice against a fresh
 * profile list, and writes that choice into `_settings`. It also holds window plumbing: a
 * size-rotated log file, dialog helpers, reconnect, and a replaced window procedure that enforces
 * a minimum size and passes on theme, session-end and power messages. Selection state lives in
 * `_settings` (snapshot, location key, legacy link, preferred fingerprints). The
 * `_manualSelectionRestoreMissing` flag sits beside it: every Save method clears the flag, and
 * MarkManualSelectionUnavailable sets it so the unavailable message is logged once.
 * `ConfigureMinimumWindowSizeHook` must run before `WindowProc` sees messages, and
 * `RestoreOriginalWindowProc` undoes it. Recovery notifications follow an order:
 * `BeginRecoveryEpisode` opens an episode, `HoldEpisodeOutcome` queues one outcome with a due
 * time, and `FlushPendingEpisodeOutcomeIfDue` shows it only once the episode is closed.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.Graphics;
using Windows.UI;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using windows_clementine.Models;
using windows_clementine.Services;
using WinRT.Interop;
using static Clementine.Tray.NativeInterop;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sorts by variant priority first, then protocol and endpoint ignoring case, then the raw link
    /// ordinally, so the order is stable when priorities tie; for example, two tcp+tls variants
    /// (priority 2) are ordered by protocol, then endpoint.
    /// </summary>
    private static VlessProfile[] OrderLocationVariants(IEnumerable<VlessProfile> variants)
    {
        return variants
            .OrderBy(GetVariantPriority)
            .ThenBy(profile => profile.Protocol, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.Endpoint, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.OriginalLink, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Lower values are preferred: tcp+reality 0, xhttp+reality 1, tcp+tls 2, any Hysteria2 profile
    /// 3, everything else 10, so a Hysteria2 variant outranks a ws+tls one.
    /// </summary>
    private static int GetVariantPriority(VlessProfile profile)
    {
        if (profile.IsHysteria2)
        {
            return 3;
        }

        // "raw" is folded into "tcp" so a raw+reality profile gets the same rank 0 as tcp+reality.
        var network = profile.NormalizedNetworkType.Equals("raw", StringComparison.OrdinalIgnoreCase)
            ? "tcp"
            : profile.NormalizedNetworkType;
        // The switch patterns are exact lowercase strings, so " REALITY " must be trimmed and
        // lowered to match.
        var security = profile.Security.Trim().ToLowerInvariant();

        return (network, security) switch
        {
            ("tcp", "reality") => 0,
            ("xhttp", "reality") => 1,
            ("tcp", "tls") => 2,
            _ => 10
        };
    }

    /// <summary>
    /// Builds an upper-cased "protocol network security" label, appending the route hint unchanged
    /// after a bullet; a Hysteria2 profile with blank security and hint "EU" gives "HYSTERIA2 UDP
    /// NONE • EU".
    /// </summary>
    private string BuildVariantMenuLabel(VlessProfile profile)
    {
        var network = profile.IsHysteria2
            ? "udp"
            : profile.NormalizedNetworkType.Equals("raw", StringComparison.OrdinalIgnoreCase)
                ? "tcp"
                : profile.NormalizedNetworkType;
        var security = string.IsNullOrWhiteSpace(profile.Security) ? "none" : profile.Security;
        var protocol = profile.IsHysteria2 ? "hysteria2" : profile.Protocol;
        var baseLabel = $"{protocol} {network} {security}".ToUpperInvariant();

        return string.IsNullOrWhiteSpace(profile.RouteHint)
            ? baseLabel
            : $"{baseLabel} • {profile.RouteHint}";
    }

    /// <summary>
    /// Only variants with a cached probe latency compete; the lowest latency wins, ties fall to
    /// variant priority, then protocol and endpoint. At 80 ms each, a priority-0 variant beats a
    /// priority-2 one. Returns null when none has a cached latency.
    /// </summary>
    private VlessProfile? TryResolveFastestReachableVariant(IReadOnlyList<VlessProfile> variants)
    {
        return variants
            .Select(profile => new { Profile = profile, Latency = TryGetCachedProbeLatency(profile) })
            .Where(item => item.Latency.HasValue)
            .OrderBy(item => item.Latency!.Value)
            .ThenBy(item => GetVariantPriority(item.Profile))
            .ThenBy(item => item.Profile.Protocol, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Profile.Endpoint, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Profile)
            .FirstOrDefault();
    }

    /// <summary>
    /// The cache is keyed by OriginalLink, so profiles sharing a link share one latency; a missing
    /// entry means no recorded successful probe.
    /// </summary>
    private TimeSpan? TryGetCachedProbeLatency(VlessProfile profile)
    {
        return _profileProbeLatencyByOriginalLink.TryGetValue(profile.OriginalLink, out var latency)
            ? latency
            : null;
    }

    private bool HasSuccessfulProbe(VlessProfile profile)
    {
        return TryGetCachedProbeLatency(profile).HasValue;
    }

    /// <summary>
    /// Re-localizes the rows after a language change, keeping both the subscription selection hint
    /// and the active profile's link; an empty list has nothing to relocalize.
    /// </summary>
    private void RefreshServerRowsForCurrentLanguage()
    {
        if (_profiles.Count == 0)
        {
            return;
        }

        var activeProfileLink = _activeProfile?.OriginalLink;
        var selectionHint = GetSubscriptionSelectionHint();
        var localizedProfiles = _subscriptionService.RelocalizeProfiles(_profiles);
        ApplyProfiles(localizedProfiles, selectionHint);

        if (!string.IsNullOrWhiteSpace(activeProfileLink))
        {
            // Looks the active profile up again in `_profiles` by exact link; if no entry has that
            // link, `_activeProfile` becomes null.
            _activeProfile = _profiles.FirstOrDefault(profile =>
                string.Equals(profile.OriginalLink, activeProfileLink, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// With `pinVariant` false, only LocationKey and DisplayName survive and the transport fields
    /// are blank or zero. Restore therefore cannot match a transport from such a snapshot and must
    /// rely on a fingerprint or an automatic pick within the location.
    /// </summary>
    private ManualProfileSelectionSnapshot CreateManualSelectionSnapshot(VlessProfile profile, bool pinVariant)
    {
        return new ManualProfileSelectionSnapshot
        {
            OriginalLink = pinVariant ? profile.OriginalLink : string.Empty,
            LocationKey = profile.EffectiveLocationKey,
            VariantFingerprint = pinVariant ? profile.VariantFingerprint : string.Empty,
            ServerGroupKey = pinVariant ? profile.ServerGroupKey : string.Empty,
            Endpoint = pinVariant ? profile.Endpoint : string.Empty,
            Host = pinVariant ? profile.Host : string.Empty,
            Port = pinVariant ? profile.Port : 0,
            Protocol = pinVariant ? profile.Protocol : string.Empty,
            NetworkType = pinVariant ? profile.NormalizedNetworkType : string.Empty,
            ServerName = pinVariant ? (profile.ServerName ?? string.Empty) : string.Empty,
            DisplayName = profile.DisplayName
        };
    }

    /// <summary>
    /// Pins the exact variant: a full snapshot, the legacy link and the per-location preferred
    /// variant; clearing the flag lets a later restore failure be logged again.
    /// </summary>
    private void SaveManualSelectionSnapshot(VlessProfile profile)
    {
        _settings.ManualSelectionSnapshot = CreateManualSelectionSnapshot(profile, pinVariant: true);
        _settings.LastSelectedProfileOriginalLink = profile.OriginalLink;
        RememberPreferredVariant(profile);
        _manualSelectionRestoreMissing = false;
    }

    /// <summary>
    /// Clears the legacy link as well, so the link-based fallbacks in ResolveManualSelectedProfile
    /// have no old variant to pin.
    /// </summary>
    private void SaveAutomaticLocationSelection(VlessProfile profile)
    {
        _settings.ManualSelectionSnapshot = CreateManualSelectionSnapshot(profile, pinVariant: false);
        _settings.LastSelectedProfileOriginalLink = string.Empty;
        RememberAutomaticLocationSelection(profile.EffectiveLocationKey);
        _manualSelectionRestoreMissing = false;
    }

    /// <summary>
    /// Picks the location-only or the pinned form depending on whether the profile's location is
    /// set to automatic selection.
    /// </summary>
    private void SaveManualSelectionStateForCurrentMode(VlessProfile profile)
    {
        if (ShouldUseAutomaticSelectionForLocation(profile.EffectiveLocationKey))
        {
            SaveAutomaticLocationSelection(profile);
            return;
        }

        SaveManualSelectionSnapshot(profile);
    }

    /// <summary>
    /// Updates the in-memory settings before the awaited silent write, so the written state
    /// includes this choice.
    /// </summary>
    private async Task PersistManualSelectionSnapshotAsync(VlessProfile profile)
    {
        SaveManualSelectionSnapshot(profile);
        await PersistSettingsSilentlyAsync();
    }

    private async Task PersistAutomaticLocationSelectionAsync(VlessProfile profile)
    {
        SaveAutomaticLocationSelection(profile);
        await PersistSettingsSilentlyAsync();
    }

    /// <summary>
    /// Drops the preferred fingerprints of every location, not just one;
    /// LastSelectedProfileOriginalLink is left as it is, so HasSavedManualSelection can still
    /// return true afterwards.
    /// </summary>
    private void ClearManualSelectionSnapshot()
    {
        _settings.ManualSelectionSnapshot = null;
        _settings.SelectedLocationKey = string.Empty;
        _settings.PreferredVariantFingerprintsByLocationKey.Clear();
        _manualSelectionRestoreMissing = false;
    }

    /// <summary>
    /// True when any of the four stored keys is non-blank; a null snapshot counts as blank through
    /// the null-conditional access.
    /// </summary>
    private bool HasSavedManualSelection()
    {
        return !string.IsNullOrWhiteSpace(_settings.ManualSelectionSnapshot?.OriginalLink)
               || !string.IsNullOrWhiteSpace(_settings.ManualSelectionSnapshot?.LocationKey)
               || !string.IsNullOrWhiteSpace(_settings.LastSelectedProfileOriginalLink)
               || !string.IsNullOrWhiteSpace(_settings.SelectedLocationKey);
    }

    /// <summary>
    /// Logs the unavailable status only on the first failed restore; repeats stay silent until a
    /// Save method resets the flag. With nothing saved there is nothing to report, so the flag is
    /// just reset.
    /// </summary>
    private void MarkManualSelectionUnavailable()
    {
        if (!HasSavedManualSelection())
        {
            _manualSelectionRestoreMissing = false;
            return;
        }

        if (_manualSelectionRestoreMissing)
        {
            return;
        }

        _manualSelectionRestoreMissing = true;
        AppendLog(_localization["StatusManualSelectionUnavailable"]!);
    }

    /// <summary>
    /// Fallback order: location-based choice, exact link match, snapshot transport, snapshot group
    /// plus endpoint, then transport or endpoint parsed from candidate links. Returns null for an
    /// empty list or when nothing matches.
    /// </summary>
    private VlessProfile? ResolveManualSelectedProfile(IReadOnlyList<VlessProfile> profiles, string? selectionHint)
    {
        if (profiles.Count == 0)
        {
            return null;
        }

        var snapshot = _settings.ManualSelectionSnapshot;
        var snapshotLocationKey = snapshot?.LocationKey;
        var settingsLocationKey = _settings.SelectedLocationKey;
        var legacyStoredLink = _settings.LastSelectedProfileOriginalLink;
        var hintProfile = TryParseSelectionHintProfile(selectionHint);

        // The location key comes from the first non-blank of the snapshot, the settings, then the
        // location of the profile parsed from the hint.
        var locationKey = new[]
            {
                snapshotLocationKey,
                settingsLocationKey,
                hintProfile?.EffectiveLocationKey
            }
            .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));

        if (!string.IsNullOrWhiteSpace(locationKey))
        {
            var variants = GetOrderedLocationVariants(profiles, locationKey);
            // Once the location has variants, the method returns from this block and never reaches
            // link matching; a location with no variants falls through to it.
            if (variants.Length > 0)
            {
                var preferredFingerprint = snapshot?.VariantFingerprint;
                // A snapshot without a fingerprint (the location-only form) falls back to the
                // fingerprint remembered for this location.
                if (string.IsNullOrWhiteSpace(preferredFingerprint))
                {
                    preferredFingerprint = GetSavedPreferredVariantFingerprint(locationKey);
                }

                var exactLocationVariant = variants.FirstOrDefault(profile =>
                    profile.MatchesVariantFingerprint(preferredFingerprint));
                if (exactLocationVariant is not null)
                {
                    return exactLocationVariant;
                }

                if (IsAutomaticLocationSelection(snapshot))
                {
                    return ResolveAutomaticProfileForLocation(variants);
                }

                // A transport match needs host, a positive port, protocol and network; the stored
                // network is normalized to compare with NormalizedNetworkType.
                if (snapshot is not null
                    && !string.IsNullOrWhiteSpace(snapshot.Host)
                    && snapshot.Port > 0
                    && !string.IsNullOrWhiteSpace(snapshot.Protocol)
                    && !string.IsNullOrWhiteSpace(snapshot.NetworkType))
                {
                    var transportInLocation = variants.FirstOrDefault(profile =>
                        string.Equals(profile.Host, snapshot.Host, StringComparison.OrdinalIgnoreCase)
                        && profile.Port == snapshot.Port
                        && string.Equals(profile.Protocol, snapshot.Protocol, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(
                            profile.NormalizedNetworkType,
                            VlessProfile.NormalizeTransportNetwork(snapshot.NetworkType),
                            StringComparison.OrdinalIgnoreCase));
                    if (transportInLocation is not null)
                    {
                        return transportInLocation;
                    }
                }

                // Stays within the saved location: with no exact or transport match, the automatic
                // pick for that location is used.
                return ResolveAutomaticProfileForLocation(variants);
            }
        }

        // Candidate links in priority order: current selection, hint, snapshot link, legacy link.
        // Blank entries are dropped and duplicates keep their first position.
        var profileLinks = new[]
            {
                GetSelectedProfile()?.OriginalLink,
                selectionHint,
                snapshot?.OriginalLink,
                legacyStoredLink
            }
            .Where(hint => !string.IsNullOrWhiteSpace(hint))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        foreach (var profileLink in profileLinks)
        {
            var exactMatch = NodeLinkIdentity.FindInList(profiles, profileLink!);
            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        // Same transport test as inside the location, now over every profile, for snapshots whose
        // location no longer resolves.
        if (snapshot is not null
            && !string.IsNullOrWhiteSpace(snapshot.Host)
            && snapshot.Port > 0
            && !string.IsNullOrWhiteSpace(snapshot.Protocol)
            && !string.IsNullOrWhiteSpace(snapshot.NetworkType))
        {
            var transportMatch = profiles.FirstOrDefault(profile =>
                string.Equals(profile.Host, snapshot.Host, StringComparison.OrdinalIgnoreCase)
                && profile.Port == snapshot.Port
                && string.Equals(profile.Protocol, snapshot.Protocol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    profile.NormalizedNetworkType,
                    VlessProfile.NormalizeTransportNetwork(snapshot.NetworkType),
                    StringComparison.OrdinalIgnoreCase));
            if (transportMatch is not null)
            {
                return transportMatch;
            }

            // The endpoint fallback runs only when both the group key and the endpoint were
            // stored, so blank values cannot match blank profiles.
            if (!string.IsNullOrWhiteSpace(snapshot.ServerGroupKey)
                && !string.IsNullOrWhiteSpace(snapshot.Endpoint))
            {
                var endpointMatch = profiles.FirstOrDefault(profile =>
                    string.Equals(profile.ServerGroupKey, snapshot.ServerGroupKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(profile.Endpoint, snapshot.Endpoint, StringComparison.OrdinalIgnoreCase));
                if (endpointMatch is not null)
                {
                    return endpointMatch;
                }
            }
        }

        // Last resort: each candidate link that parses is matched first on its transport, then on
        // group key plus endpoint; links that fail to parse are skipped.
        foreach (var link in profileLinks)
        {
            var parsedHintProfile = TryParseSelectionHintProfile(link);
            if (parsedHintProfile is null)
            {
                continue;
            }

            var transportMatch = profiles.FirstOrDefault(profile =>
                string.Equals(profile.Protocol, parsedHintProfile.Protocol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(profile.Host, parsedHintProfile.Host, StringComparison.OrdinalIgnoreCase)
                && profile.Port == parsedHintProfile.Port
                && string.Equals(
                    profile.NormalizedNetworkType,
                    parsedHintProfile.NormalizedNetworkType,
                    StringComparison.OrdinalIgnoreCase));
            if (transportMatch is not null)
            {
                return transportMatch;
            }

            var endpointMatch = profiles.FirstOrDefault(profile =>
                string.Equals(profile.ServerGroupKey, parsedHintProfile.ServerGroupKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(profile.Endpoint, parsedHintProfile.Endpoint, StringComparison.OrdinalIgnoreCase));
            if (endpointMatch is not null)
            {
                return endpointMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Outside Manual mode, or with no profiles, only reports whether a profile is selected. An
    /// existing selection is kept as is; otherwise restore runs, and the result is true only when a
    /// profile ends up selected.
    /// </summary>
    private bool EnsureManualSelectionRestoredIfNeeded(bool persistSettings)
    {
        if (_settings.ConnectionMode != ConnectionMode.Manual || _profiles.Count == 0)
        {
            return GetSelectedProfile() is not null;
        }

        if (GetSelectedProfile() is not null)
        {
            return true;
        }

        var restoredProfile = ResolveManualSelectedProfile(_profiles, GetSubscriptionSelectionHint());
        if (restoredProfile is null)
        {
            MarkManualSelectionUnavailable();
            return false;
        }

        // The selection state is saved before selecting, so a location set to automatic stays
        // location-only rather than pinned.
        SaveManualSelectionStateForCurrentMode(restoredProfile);
        SelectProfile(restoredProfile, false, false);

        if (persistSettings)
        {
            // The settings write is started without being awaited, so this method stays
            // synchronous.
            _ = PersistSettingsSilentlyAsync();
        }

        _manualSelectionRestoreMissing = false;
        AppendLog($"Restored manual server selection: {restoredProfile.DisplayName}.");
        return true;
    }

    private void AppendLog(string message)
    {
        // Timestamps use local time, hours to seconds.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

        try
        {
            AppPaths.EnsureDirectories();
            lock (_logLock)
            {
                var logPath = AppPaths.AppLogPath;
                // A negative counter means the size has not been read yet, so it is seeded once
                // from the existing file length, or 0.
                if (_logBytesWritten < 0L)
                {
                    _logBytesWritten = File.Exists(logPath) ? new FileInfo(logPath).Length : 0L;
                }

                // Rotation is checked before writing, so the file can pass the threshold by one
                // line. The archive ".1" is overwritten, keeping at most one old log.
                if (_logBytesWritten > LogRotationThresholdBytes)
                {
                    var archivedPath = logPath + ".1";
                    File.Move(logPath, archivedPath, overwrite: true);
                    _logBytesWritten = 0L;
                }

                var serialized = line + Environment.NewLine;
                File.AppendAllText(logPath, serialized);
                // Counts UTF-8 bytes, which matches AppendAllText's default encoding, so the
                // counter tracks the file size without re-reading it.
                _logBytesWritten += Encoding.UTF8.GetByteCount(serialized);
            }
        }
        catch
        {
        }
    }

    private async Task<ContentDialogResult> ShowMessageAsync(string title, string message, string? primaryButtonText = null, string? closeButtonText = null)
    {
        // A ContentDialog needs the window's XamlRoot to show; the close button defaults to the
        // localized OK text.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeButtonText ?? _localization["DialogOk"]!,
            XamlRoot = Content.XamlRoot
        };

        return await ShowDialogAsync(dialog);
    }

    private async Task ShowReconnectNoticeAsync(string title, string message)
    {
        var result = await ShowMessageAsync(
            title,
            message,
            primaryButtonText: _localization["ButtonReconnect"]!,
            closeButtonText: _localization["ButtonLater"]!);
        // The state is checked after the dialog closes, because the connection may have dropped or
        // gone busy while the dialog was open.
        if (result != ContentDialogResult.Primary || !_isConnected || _isBusy)
        {
            return;
        }

        await RunBusyActionAsync(_localization["StatusReconnecting"]!, ReconnectActiveConnectionAsync);
    }

    /// <summary>
    /// Prefers the live profile over the list selection and throws the localized server-required
    /// error when both are null.
    /// </summary>
    private async Task ReconnectActiveConnectionAsync()
    {
        var targetProfile = _activeProfile ?? GetSelectedProfile();
        if (targetProfile is null)
        {
            throw new InvalidOperationException(_localization["ErrorServerRequired"]!);
        }

        // The flag is cleared only after infrastructure is stopped, just before connecting again.
        await StopConnectionInfrastructureAsync();
        _disconnectRequested = false;
        await ConnectAsync(targetProfile, true, showUserErrors: true);
    }

    private async Task RetryConnectionAsync(bool showUserErrors)
    {
        // Refreshes first; with no profiles afterwards, connecting is skipped.
        await RefreshProfilesAsync(showUserErrors);
        if (_profiles.Count == 0)
        {
            return;
        }

        await ConnectAsync(showUserErrors: showUserErrors);
    }

    /// <summary>
    /// Converts the window's native handle into a WindowId to obtain its AppWindow.
    /// </summary>
    private AppWindow GetAppWindow()
    {
        var handle = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(handle);
        return AppWindow.GetFromWindowId(windowId);
    }

    /// <summary>
    /// A creation failure is logged and null returned, so callers must handle a missing listener.
    /// </summary>
    private Microsoft.UI.System.ThemeSettings? CreateThemeSettings()
    {
        try
        {
            return Microsoft.UI.System.ThemeSettings.CreateForWindowId(_appWindow.Id);
        }
        catch (Exception ex)
        {
            AppendLog("Theme settings listener could not be created: " + ex.Message);
            return null;
        }
    }

    private void ConfigureMinimumWindowSizeHook()
    {
        _windowHandle = WindowNative.GetWindowHandle(this);
        // The delegate is kept in a field so the garbage collector keeps it alive while native
        // code holds its function pointer. The previous procedure is saved for CallWindowProc and
        // for restoring.
        _wndProcDelegate = WindowProc;
        _originalWndProc = SetWindowLongPtr(
            _windowHandle,
            -4,
            Marshal.GetFunctionPointerForDelegate(_wndProcDelegate));
    }

    private void RefreshWindowChrome()
    {
        // Does nothing before the hook is installed or after it is removed.
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        SetWindowPos(
            _windowHandle,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            55u);
        RedrawWindow(
            _windowHandle,
            IntPtr.Zero,
            IntPtr.Zero,
            1409u);
    }

    /// <summary>
    /// True only when the window is visible, not minimized, and is the foreground window.
    /// </summary>
    private bool IsMainWindowActivelyVisible()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return false;
        }

        if (!IsWindowVisible(_windowHandle) || IsIconic(_windowHandle))
        {
            return false;
        }

        var foregroundWindow = GetForegroundWindow();
        return foregroundWindow == _windowHandle;
    }

    /// <summary>
    /// The minimum is the larger of the base size and a share of the work area, capped at the work
    /// area minus a margin, but never below 640. If the work area is narrower than 640 plus the
    /// margin, the minimum becomes at most 640 and can exceed the screen.
    /// </summary>
    private void UpdateMinimumWindowSize(RectInt32 workArea)
    {
        var preferredWidth = Math.Max(
            MinimumWindowBaseWidth,
            (int)(workArea.Width * MinimumWindowWidthRatio));
        var preferredHeight = Math.Max(
            MinimumWindowBaseHeight,
            (int)(workArea.Height * MinimumWindowHeightRatio));

        _minimumWindowWidth = Math.Min(
            preferredWidth,
            Math.Max(640, workArea.Width - MinimumWindowScreenMargin));
        _minimumWindowHeight = Math.Min(
            preferredHeight,
            Math.Max(640, workArea.Height - MinimumWindowScreenMargin));
    }

    /// <summary>
    /// Clears the stored handles after restoring, so a second call does nothing and the
    /// handle-guarded helpers return early.
    /// </summary>
    private void RestoreOriginalWindowProc()
    {
        if (_windowHandle == IntPtr.Zero || _originalWndProc == IntPtr.Zero)
        {
            return;
        }

        _ = SetWindowLongPtr(_windowHandle, -4, _originalWndProc);
        _windowHandle = IntPtr.Zero;
        _originalWndProc = IntPtr.Zero;
        _wndProcDelegate = null;
    }

    private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        if (message == WmGetMinMaxInfo)
        {
            // Recomputed on every size query from the current display area, falling back to the
            // primary display, so moving to another monitor updates the limit.
            var workArea = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            UpdateMinimumWindowSize(workArea);

            var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            minMaxInfo.ptMinTrackSize.X = _minimumWindowWidth;
            minMaxInfo.ptMinTrackSize.Y = _minimumWindowHeight;
            Marshal.StructureToPtr(minMaxInfo, lParam, fDeleteOld: false);

            // The adjusted structure is the answer, so this message is not passed to the previous
            // procedure.
            return IntPtr.Zero;
        }

        if (message == WmQueryEndSession)
        {
            // Always agrees to let the session end.
            return new IntPtr(1);
        }

        // A non-zero wParam means the session is really ending; shutdown is started without
        // waiting.
        if (message == WmEndSession && wParam != IntPtr.Zero)
        {
            _ = ShutdownAndCloseAsync();
            return IntPtr.Zero;
        }

        // Theme messages only queue a refresh, tagged with the message id, and still fall through
        // to the previous procedure.
        var isThemeMessage = message is 0x001A or 0x031A || message == WmDwmColorizationColorChanged;
        if (isThemeMessage)
        {
            QueueSystemThemeRefresh($"window message 0x{message:X}");
        }

        // The power event code in wParam is queued, and the message is still passed on.
        if (message == WmPowerBroadcast)
        {
            QueuePowerBroadcast((int)wParam);
        }

        return CallWindowProc(_originalWndProc, hWnd, message, wParam, lParam);
    }

    private void BeginRecoveryEpisode(string reason)
    {
        // Stale episodes are expired first, so an old active flag cannot swallow this start.
        ExpireStaleRecoveryEpisode();

        if (_recoveryEpisodeActive)
        {
            AppendLog($"Recovery episode already running; {reason} joins it instead of raising its own notification.");
            return;
        }

        // A held outcome not yet shown is discarded and the episode reopens, keeping its original
        // start time and profile.
        if (_pendingEpisodeOutcome is not null)
        {
            AppendLog($"Recovery episode resumed ({reason}) before its outcome was announced; both are reported as one.");
            _pendingEpisodeOutcome = null;
            _recoveryEpisodeActive = true;
            return;
        }

        _recoveryEpisodeActive = true;
        _recoveryEpisodeStartedUtc = DateTimeOffset.UtcNow;
        _recoveryEpisodeProfile = _activeProfile;
        AppendLog($"Recovery episode started ({reason}). Intermediate notifications are held until it ends.");
    }

    private void FlushPendingEpisodeOutcomeIfDue()
    {
        // Shows the held outcome only when no episode is active and the due time has passed; it is
        // cleared before showing, so it cannot show twice.
        if (_pendingEpisodeOutcome is null
            || _recoveryEpisodeActive
            || DateTimeOffset.UtcNow < _pendingEpisodeOutcomeDueUtc)
        {
            return;
        }

        var outcome = _pendingEpisodeOutcome.Value;
        _pendingEpisodeOutcome = null;
        ShowEpisodeOutcomeToast(outcome.Title, outcome.Message, outcome.IsWarning);
    }

    /// <summary>
    /// Overwrites any earlier held outcome, so only the latest is announced. The due time gives a
    /// new episode a merge window to absorb it.
    /// </summary>
    private void HoldEpisodeOutcome(string title, string message, bool isWarning)
    {
        _pendingEpisodeOutcome = (title, message, isWarning);
        _pendingEpisodeOutcomeDueUtc = DateTimeOffset.UtcNow + RecoveryEpisodeMergeWindow;
    }

    /// <summary>
    /// Force-closes an episode open longer than the timeout, measured from its start; a held
    /// outcome stays queued for the next flush.
    /// </summary>
    private void ExpireStuckRecoveryEpisodeIfNeeded()
    {
        if (!_recoveryEpisodeActive)
        {
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - _recoveryEpisodeStartedUtc;
        if (elapsed < StuckRecoveryEpisodeTimeout)
        {
            return;
        }

        _recoveryEpisodeActive = false;
        _recoveryEpisodeProfile = null;
        AppendLog(
            $"Recovery episode was still open after {elapsed.TotalSeconds:F0}s and has been closed. " +
            "Held notifications are released so the person is not left without an explanation.");

        // An engaged kill switch would otherwise go unexplained once the episode is dropped, so
        // its notification is scheduled.
        if (_killSwitchService.IsEngaged)
        {
            ScheduleKillSwitchEngagedNotification();
        }
    }
}
