/*
 * Covers window shutdown, marshalling work onto the UI thread, live server events, and grouping
 * server profiles into location rows for the list and the tray menu. Each live event is run on the
 * UI thread through EnqueueOnUiAsync and dispatched by type into refreshes of notifications,
 * profile, subscription or servers, or into sign-out. Profiles are grouped by effective location
 * key. ResolvePreferredProfileForLocation picks each group's shown variant from the current
 * selection, the saved fingerprint, the manual snapshot or the fastest probe, in that order.
 * Settings remember a selected location key plus an optional fingerprint per location, where a
 * missing fingerprint means automatic selection.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using windows_clementine.Models;
using windows_clementine.Services;
using windows_clementine.ViewModels;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    private async Task ShutdownAndCloseAsync()
    {
        // The guard makes shutdown run only once; a second call returns before anything is stopped
        // again.
        if (_shutdownStarted)
        {
            return;
        }

        _shutdownStarted = true;
        // Marks the coming teardown as a requested disconnect, alongside the shutdown flag that
        // other methods here check.
        _disconnectRequested = true;

        // Timers are stopped and pending operations cancelled before any teardown, so none of them
        // starts new work while the infrastructure goes down.
        _subscriptionRefreshTimer.Stop();
        _connectionHealthTimer.Stop();
        _connectionDurationTimer.Stop();
        _supportSendCooldownTimer.Stop();
        _killSwitchHeartbeatTimer.Stop();
        _networkChangeReconnectCts?.Cancel();
        _serverSwitchCts?.Cancel();
        _resumeReconnectCts?.Cancel();
        _publicIpRefreshCts?.Cancel();
        _autoFailoverConfirmCts?.Cancel();
        _killSwitchNotifyDelayCts?.Cancel();
        // Live events are stopped before cleanup, so no incoming event queues refreshes during
        // teardown.
        await _liveEventsClient.StopAsync();

        // Cleanup runs in order: save settings, stop the connection, restore the system proxy,
        // then release the kill switch if it is engaged. The first exception skips the remaining
        // steps and is only logged.
        try
        {
            await PersistSettingsSilentlyAsync();
            await StopConnectionInfrastructureAsync(true);
            await _systemProxyService.RestoreAsync();
            if (_killSwitchService.IsEngaged)
            {
                await _killSwitchService.DisengageAsync();
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Shutdown cleanup error: {ex.Message}");
        }
        finally
        {
            // The finally block runs whether cleanup succeeded or not, so the theme handler is
            // detached and the tray icon removed either way.
            RootLayout.ActualThemeChanged -= OnRootLayoutActualThemeChanged;
            DisposeTrayIcon();
        }

        // Closing goes through the UI thread, and _allowWindowClose is set right before Close on
        // that same thread.
        await EnqueueOnUiAsync(() =>
        {
            _allowWindowClose = true;
            Close();
        });
    }

    private void DisposeTrayIcon()
    {
        // The flag limits disposal to once, even when several paths call this method.
        if (_trayDisposed)
        {
            return;
        }

        _trayDisposed = true;
        _trayIconService.Dispose();
    }

    private Task EnqueueOnUiAsync(Action action)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from continuing inline inside the
        // queued UI callback.
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // An exception from the action goes into the returned task rather than into the
        // dispatcher, so the caller sees it at its await.
        if (!DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    completionSource.SetResult();
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            }))
        {
            // If the queue refuses the work, the task faults at once instead of never completing.
            completionSource.SetException(new InvalidOperationException("Could not enqueue a UI operation."));
        }

        return completionSource.Task;
    }

    private Task EnqueueOnUiAsync(Func<Task> action)
    {
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // This overload completes only after the action's own task has finished, not as soon as
        // the action has started.
        if (!DispatcherQueue.TryEnqueue(() => RunQueuedUiActionAsync(action, completionSource)))
        {
            completionSource.SetException(new InvalidOperationException("Could not enqueue a UI operation."));
        }

        return completionSource.Task;
    }

    private void EnqueueOnUiAndForget(
        Func<Task> action,
        string failureContext,
        DispatcherQueuePriority priority = DispatcherQueuePriority.Normal)
    {
        // Fire and forget: a refused enqueue is logged with failureContext, and nothing is thrown
        // back to the caller.
        if (!DispatcherQueue.TryEnqueue(priority, () => RunQueuedUiActionAsync(action, failureContext)))
        {
            AppendLog($"{failureContext}: UI dispatcher is not available.");
        }
    }

    private async Task RunQueuedUiActionAsync(
        Func<Task> action,
        TaskCompletionSource completionSource)
    {
        try
        {
            await action();
            completionSource.SetResult();
        }
        catch (Exception ex)
        {
            completionSource.SetException(ex);
        }
    }

    /// <summary>
    /// Unlike the completion-source overload, cancellation is swallowed here and any other error is
    /// logged by message with failureContext in front; nothing reaches the caller.
    /// </summary>
    private async Task RunQueuedUiActionAsync(
        Func<Task> action,
        string failureContext)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Shutdown/navigation cancelation is expected for queued UI work.
        }
        catch (Exception ex)
        {
            AppendLog($"{failureContext}: {ex.Message}");
        }
    }

    /// <summary>
    /// The field is taken by ref so the caller's own field is nulled after cancel and dispose. A
    /// null field is a no-op, and so is a second call.
    /// </summary>
    private void CancelAndDispose(ref CancellationTokenSource? cancellationTokenSource)
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
    }

    private void DisposeOwnedServices()
    {
        // The flag makes each owned service be disposed only once.
        if (_ownedServicesDisposed)
        {
            return;
        }

        _ownedServicesDisposed = true;
        _authSessionManager.Dispose();
        _authApiService.Dispose();
        _liveEventsClient.Dispose();
        _subscriptionService.Dispose();
        _geoCountryResolver.Dispose();
        _updateService.Dispose();
        _xrayService.Dispose();
    }

    private void StartLiveEventsDelivery()
    {
        // Live delivery starts only when there is a signed-in session and shutdown has not begun.
        if (!HasAuthenticatedSession() || _shutdownStarted)
        {
            return;
        }

        _liveEventsClient.Start();
    }

    private async Task StopLiveEventsDeliveryAsync()
    {
        await _liveEventsClient.StopAsync();
    }

    private async Task BootstrapLiveAccountStateAsync()
    {
        if (!HasAuthenticatedSession() || _shutdownStarted)
        {
            return;
        }

        // Notification preferences and polling apply only to admin device sessions. Preferences
        // load only when a non-blank access token comes back, but polling runs either way.
        if (HasAdminDeviceSession())
        {
            var preferencesAccessToken = await EnsureValidAccountSessionAsync();
            if (!string.IsNullOrWhiteSpace(preferencesAccessToken))
            {
                await LoadNotificationPreferencesAsync(preferencesAccessToken);
            }

            await PollNotificationsAsync();
        }

        // Device-session validation and support-state priming run for every authenticated session.
        await ValidateCurrentDeviceSessionAsync();
        await PrimeSupportNotificationStateAsync();
    }

    private async Task RefreshCurrentUserProfileAsync(string? authoritativeRegion = null)
    {
        if (!HasAuthenticatedSession() || _shutdownStarted)
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        // A blank token ends the refresh quietly, with no API call.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            var me = await _authApiService.GetCurrentUserAsync(accessToken);
            await ApplyUpdatedUserProfileAsync(me.User, true, true, authoritativeRegion);
        }
        catch (AuthApiException ex)
        {
            // API errors go to the subscription error handler with showUserErrors false.
            await HandleSubscriptionApiExceptionAsync(ex, showUserErrors: false);
        }
    }

    private async Task HandleLiveEventAsync(LiveEventEnvelope envelope)
    {
        // Each event is handled on the UI thread. The returned task completes only after the whole
        // handler has finished, so a caller that awaits it waits for that work.
        await EnqueueOnUiAsync(async () =>
        {
            // Unknown event types fall through the switch and are ignored; system.connected is
            // matched but does nothing.
            switch (envelope.Type)
            {
                case "notification.created":
                    await HandleNotificationCreatedEventAsync(envelope);
                    break;
                case "notification.read":
                    if (!HasAdminDeviceSession())
                    {
                        break;
                    }

                    await PollNotificationsAsync();
                    break;
                case "support.message.created":
                    await HandleSupportMessageCreatedEventAsync(envelope);
                    break;
                case "profile.updated":
                    // The profile refresh runs for every session, while notification preferences
                    // are reloaded only for admin device sessions.
                    await RefreshCurrentUserProfileAsync();
                    if (!HasAdminDeviceSession())
                    {
                        break;
                    }

                    await LoadNotificationPreferencesAsync();
                    break;
                case "devices.updated":
                    await RefreshCurrentUserProfileAsync();
                    await RefreshSubscriptionManagementAsync(false);
                    break;
                case "subscription.updated":
                    string? authoritativeRegion = null;
                    // Only a payload whose reason is exactly region_changed passes a region on.
                    // For example, {"reason":"region_changed","region":"eu"} sets _effectiveRegion
                    // to eu and hands eu to the profile refresh as authoritative. Any other reason
                    // refreshes without a region.
                    if (IsRegionChangedEvent(envelope.Payload))
                    {
                        authoritativeRegion = GetRegionFromPayload(envelope.Payload);
                        if (!string.IsNullOrEmpty(authoritativeRegion))
                        {
                            _effectiveRegion = authoritativeRegion;
                        }
                    }
                    await RefreshCurrentUserProfileAsync(authoritativeRegion);
                    await RefreshSubscriptionManagementAsync(false);
                    break;
                case "session.invalidated":
                    // A server-side invalidation becomes an Unauthorized AuthApiException with a
                    // localized message, so it takes the same sign-out path as other authorization
                    // failures.
                    await HandleLiveAuthorizationFailureAsync(
                        new AuthApiException(
                            ResolveLiveInvalidationMessage(envelope.Payload),
                            HttpStatusCode.Unauthorized));
                    break;
                case "release.available":
                    // The update check is started but not awaited.
                    CheckForUpdatesAsync(false);
                    break;
                case "servers.updated":
                    await RefreshProfilesAsync(false);
                    break;
                case "system.connected":
                    break;
            }
        });
    }

    private async Task HandleLiveAuthorizationFailureAsync(AuthApiException exception)
    {
        await EnqueueOnUiAsync(async () =>
        {
            // The session is re-checked on the UI thread; if it is already gone, nothing is reset.
            if (!HasAuthenticatedSession())
            {
                return;
            }

            // The email is read before the reset and passed along to it.
            var email = _authSession?.User.Email;
            await ResetSignedOutStateAsync(email, _localization.TranslateServerError(exception), true);
        });
    }

    private static string? GetRegionFromPayload(System.Text.Json.JsonElement? payload)
    {
        // The region is returned only when the payload is an object whose region property is a
        // JSON string; a missing or non-string value gives null.
        if (payload is { ValueKind: System.Text.Json.JsonValueKind.Object } element
            && element.TryGetProperty("region", out var regionElement)
            && regionElement.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return regionElement.GetString();
        }
        return null;
    }

    private static bool IsRegionChangedEvent(System.Text.Json.JsonElement? payload)
    {
        if (payload is { ValueKind: System.Text.Json.JsonValueKind.Object } element
            && element.TryGetProperty("reason", out var reasonElement)
            && reasonElement.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // The match is ordinal, so it is case-sensitive.
            return string.Equals(reasonElement.GetString(), "region_changed", StringComparison.Ordinal);
        }
        return false;
    }

    private string ResolveLiveInvalidationMessage(System.Text.Json.JsonElement? payload)
    {
        var reason = payload is { ValueKind: System.Text.Json.JsonValueKind.Object } element
                     && element.TryGetProperty("reason", out var reasonElement)
                     && reasonElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? reasonElement.GetString()
            : null;

        // The reason is trimmed, lower-cased and matched by substring. For example, Device_Removed
        // or admin_demoted give the device-removed message, while any other reason, or none, gives
        // the session-expired message.
        var normalizedReason = reason?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalizedReason.Contains("device", StringComparison.Ordinal)
            || normalizedReason.Contains("removed", StringComparison.Ordinal)
            || normalizedReason.Contains("kicked", StringComparison.Ordinal)
            || normalizedReason.Contains("demote", StringComparison.Ordinal))
        {
            return _localization["SubscriptionCurrentDeviceRemovedMessage"];
        }

        return _localization["AuthSessionExpiredMessage"];
    }

    private IReadOnlyList<IReadOnlyList<VlessProfile>> BuildOrderedLocationGroups(IEnumerable<VlessProfile> profiles)
    {
        // The groups list keeps the first-seen order of location keys, while groupMap finds groups
        // case-insensitively, so de-fra and DE-FRA end up in one group.
        var groups = new List<IReadOnlyList<VlessProfile>>();
        var groupMap = new Dictionary<string, List<VlessProfile>>(StringComparer.OrdinalIgnoreCase);

        foreach (var profile in profiles)
        {
            var key = profile.EffectiveLocationKey;
            if (!groupMap.TryGetValue(key, out var group))
            {
                group = [];
                groupMap[key] = group;
                groups.Add(group);
            }

            group.Add(profile);
        }

        // OrderLocationVariants runs first, so variants[0] is each group's leading variant. Groups
        // whose leading variant has Gaming sort first, then by location sort key, then by trimmed
        // route hint.
        return groups
            .Select(OrderLocationVariants)
            .OrderByDescending(variants => variants[0].Gaming is not null)
            .ThenBy(GetLocationSortKey, StringComparer.InvariantCultureIgnoreCase)
            .ThenBy(variants => variants[0].RouteHint?.Trim() ?? string.Empty, StringComparer.InvariantCultureIgnoreCase)
            .ToArray();
    }

    private static string GetLocationSortKey(IReadOnlyList<VlessProfile> variants)
    {
        return LocationGrouping.SortKey(variants.Select(variant => variant.DisplayName).ToArray());
    }

    private VlessProfile[] GetOrderedLocationVariants(IEnumerable<VlessProfile> profiles, string locationKey)
    {
        return OrderLocationVariants(profiles.Where(profile =>
            string.Equals(profile.EffectiveLocationKey, locationKey, StringComparison.OrdinalIgnoreCase)));
    }

    private VlessProfile ResolvePreferredProfileForLocation(
        IReadOnlyList<VlessProfile> variants,
        VlessProfile? selectedProfile = null)
    {
        // An empty group is rejected, because every later step reads variants[0].
        if (variants.Count == 0)
        {
            throw new InvalidOperationException("Location group cannot be empty.");
        }

        var locationKey = variants[0].EffectiveLocationKey;

        // A selected profile wins only when it belongs to this location and the location is not in
        // automatic mode.
        if (selectedProfile is not null &&
            !ShouldUseAutomaticSelectionForLocation(locationKey) &&
            string.Equals(selectedProfile.EffectiveLocationKey, locationKey, StringComparison.OrdinalIgnoreCase))
        {
            return selectedProfile;
        }

        var fastestReachableVariant = TryResolveFastestReachableVariant(variants);

        // A saved variant is used only when it matches a variant and either no variant probed
        // reachable or that variant itself probed successfully. For example, with saved B, fastest
        // A reachable and no successful probe for B, selection falls through.
        var savedFingerprint = GetSavedPreferredVariantFingerprint(locationKey);
        if (!string.IsNullOrWhiteSpace(savedFingerprint))
        {
            var savedVariant = variants.FirstOrDefault(profile => profile.MatchesVariantFingerprint(savedFingerprint));
            if (savedVariant is not null &&
                (fastestReachableVariant is null || HasSuccessfulProbe(savedVariant)))
            {
                return savedVariant;
            }
        }

        var manualSelectionSnapshot = _settings.ManualSelectionSnapshot;
        // The manual snapshot gets the same reachability test, but only for its own location and
        // only when it has a fingerprint.
        if (manualSelectionSnapshot is not null &&
            string.Equals(manualSelectionSnapshot.LocationKey, locationKey, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(manualSelectionSnapshot.VariantFingerprint))
        {
            var manualVariant = variants.FirstOrDefault(profile => profile.MatchesVariantFingerprint(manualSelectionSnapshot.VariantFingerprint));
            if (manualVariant is not null &&
                (fastestReachableVariant is null || HasSuccessfulProbe(manualVariant)))
            {
                return manualVariant;
            }
        }

        // Otherwise the fastest reachable variant is used, and failing that the group's first
        // variant.
        return fastestReachableVariant ?? variants[0];
    }

    private VlessProfile ResolveAutomaticProfileForLocation(IReadOnlyList<VlessProfile> variants)
    {
        if (variants.Count == 0)
        {
            throw new InvalidOperationException("Location group cannot be empty.");
        }

        // Automatic selection probes the variants instead of relying on the
        // user's saved variant preference.
        return TryResolveFastestReachableVariant(variants) ?? variants[0];
    }

    private bool ApplyPreferredProfileToServerRow(VlessProfile profile)
    {
        var row = FindServerRowByLocationKey(profile.EffectiveLocationKey);
        if (row is null)
        {
            return false;
        }

        // The resolved address is refreshed only when the row's preferred profile actually
        // changed.
        var updated = row.TrySetPreferredProfile(profile);
        if (updated)
        {
            row.SetResolvedAddress(TryGetCachedProfileAddress(profile));
        }

        return updated;
    }

    private ServerListItem? FindServerRowByLocationKey(string? locationKey)
    {
        // Null or blank keys never match a row.
        if (string.IsNullOrWhiteSpace(locationKey))
        {
            return null;
        }

        return _serverRows.FirstOrDefault(row => string.Equals(row.LocationKey, locationKey, StringComparison.OrdinalIgnoreCase));
    }


    private void RememberPreferredVariant(VlessProfile profile)
    {
        var locationKey = profile.EffectiveLocationKey;
        if (string.IsNullOrWhiteSpace(locationKey))
        {
            return;
        }

        _settings.SelectedLocationKey = locationKey;
        // Remembering a specific variant stores its fingerprint.
        // RememberAutomaticLocationSelection removes it instead, and that absence is what
        // ShouldUseAutomaticSelectionForLocation reads as automatic mode.
        _settings.PreferredVariantFingerprintsByLocationKey[locationKey] = profile.VariantFingerprint;
    }

    private void RememberAutomaticLocationSelection(string? locationKey)
    {
        if (string.IsNullOrWhiteSpace(locationKey))
        {
            return;
        }

        _settings.SelectedLocationKey = locationKey;
        _settings.PreferredVariantFingerprintsByLocationKey.Remove(locationKey);
    }

    private string? GetSavedPreferredVariantFingerprint(string? locationKey)
    {
        if (string.IsNullOrWhiteSpace(locationKey))
        {
            return null;
        }

        return _settings.PreferredVariantFingerprintsByLocationKey.TryGetValue(locationKey, out var fingerprint)
            ? fingerprint
            : null;
    }


    private bool ShouldUseAutomaticSelectionForLocation(string? locationKey)
    {
        if (string.IsNullOrWhiteSpace(locationKey))
        {
            return false;
        }

        var manualSelectionSnapshot = _settings.ManualSelectionSnapshot;
        // A manual snapshot for this location decides on its own: it means automatic only when it
        // has a location key and no fingerprint. Otherwise the location must be the selected one
        // and have no saved fingerprint.
        if (manualSelectionSnapshot is not null &&
            string.Equals(manualSelectionSnapshot.LocationKey, locationKey, StringComparison.OrdinalIgnoreCase))
        {
            return IsAutomaticLocationSelection(manualSelectionSnapshot);
        }

        return string.Equals(_settings.SelectedLocationKey, locationKey, StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrWhiteSpace(GetSavedPreferredVariantFingerprint(locationKey));
    }


    private static bool IsAutomaticLocationSelection(ManualProfileSelectionSnapshot? snapshot)
    {
        return snapshot is not null &&
               !string.IsNullOrWhiteSpace(snapshot.LocationKey) &&
               string.IsNullOrWhiteSpace(snapshot.VariantFingerprint);
    }

    private void RebuildServerRows(VlessProfile? selectedProfile = null)
    {
        _serverRows.Clear();

        var orderedLocations = BuildOrderedLocationGroups(_profiles);
        // Titles are built for all groups in a single call and indexed the same way as
        // orderedLocations.
        var fallbackTitles = LocationGrouping.BuildTitles(orderedLocations.Select(variants => new LocationGroupSource(
            variants[0].LocationFlagEmoji,
            variants[0].RouteHint,
            variants.Select(variant => variant.DisplayName).ToArray())).ToArray());

        for (var index = 0; index < orderedLocations.Count; index++)
        {
            var variants = orderedLocations[index];
            var preferredProfile = ResolvePreferredProfileForLocation(variants, selectedProfile);
            // A gaming row shows its preferred variant's own name under the gaming section header.
            // Row 1 gets the gaming-locations header only when group 0 is gaming and row 1 is not.
            // For example, groups Gaming, DE, FR give headers on rows 0 and 1 only.
            var isGamingRow = preferredProfile.Gaming is not null;
            _serverRows.Add(new ServerListItem(
                variants,
                preferredProfile,
                _settings.DiagnosticsMode,
                IsManualLocationModeActive(),
                TryGetCachedProfileAddress(preferredProfile),
                isGamingRow ? preferredProfile.DisplayName : fallbackTitles[index],
                isGamingRow
                    ? _localization["GamingSection"]
                    : index == 1 && orderedLocations[0][0].Gaming is not null ? _localization["GamingLocations"] : null));
        }

        if (selectedProfile is not null)
        {
            ApplySelectedProfileVisualState(selectedProfile);
        }
    }


    private TrayServerItem[] BuildTrayServerItems(VlessProfile selectedProfile)
    {
        var orderedLocations = BuildOrderedLocationGroups(_profiles);
        if (orderedLocations.Count == 0)
        {
            return Array.Empty<TrayServerItem>();
        }

        var titles = LocationGrouping.BuildTitles(orderedLocations.Select(variants => new LocationGroupSource(
            variants[0].LocationFlagEmoji,
            variants[0].RouteHint,
            variants.Select(variant => variant.DisplayName).ToArray())).ToArray());

        var trayItems = new TrayServerItem[orderedLocations.Count];

        for (var index = 0; index < orderedLocations.Count; index++)
        {
            var variants = orderedLocations[index];
            var preferredProfile = ResolvePreferredProfileForLocation(variants, selectedProfile);
            // A location counts as selected when any of its variants has the selected profile's
            // link, compared ordinally.
            var isLocationSelected = selectedProfile is not null &&
                                     variants.Any(variant => string.Equals(variant.OriginalLink, selectedProfile.OriginalLink, StringComparison.Ordinal));

            trayItems[index] = new TrayServerItem(
                preferredProfile.OriginalLink,
                titles[index],
                variants[0].CountryCode,
                isLocationSelected,
                BuildTrayVariants(variants, selectedProfile));
        }

        return trayItems;
    }

    private IReadOnlyList<TrayServerVariant> BuildTrayVariants(
        IReadOnlyList<VlessProfile> variants,
        VlessProfile? selectedProfile)
    {
        // Per-variant entries appear only in diagnostics mode and only for locations with at least
        // two variants.
        if (!_settings.DiagnosticsMode || variants.Count < 2)
        {
            return Array.Empty<TrayServerVariant>();
        }

        return variants.Select(variant => new TrayServerVariant(
            variant.OriginalLink,
            BuildVariantMenuLabel(variant),
            selectedProfile is not null &&
            string.Equals(variant.OriginalLink, selectedProfile.OriginalLink, StringComparison.Ordinal))).ToArray();
    }

    private string ResolveLocationTitle(VlessProfile profile)
    {
        // All profiles are regrouped to find the title. A profile that is not in the current list
        // falls back to its own display name, as does an empty list.
        var orderedLocations = BuildOrderedLocationGroups(_profiles);
        if (orderedLocations.Count == 0)
        {
            return profile.DisplayName;
        }

        var titles = LocationGrouping.BuildTitles(orderedLocations.Select(variants => new LocationGroupSource(
            variants[0].LocationFlagEmoji,
            variants[0].RouteHint,
            variants.Select(variant => variant.DisplayName).ToArray())).ToArray());

        for (var index = 0; index < orderedLocations.Count; index++)
        {
            if (orderedLocations[index].Any(variant => string.Equals(variant.OriginalLink, profile.OriginalLink, StringComparison.Ordinal)))
            {
                return titles[index];
            }
        }

        return profile.DisplayName;
    }
}
