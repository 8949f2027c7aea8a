/*
 * Runs the subscription panel in the main window. It loads the account's subscription summary and
 * price quotes, starts card or crypto checkout and polls the resulting order, and promotes,
 * demotes or removes linked devices. Most user actions go through RunSubscriptionActionAsync,
 * whose semaphore lets one action run at a time while a busy message shows. Server calls get a
 * token from EnsureValidAccountSessionAsync, and each AuthApiException goes to
 * HandleSubscriptionApiExceptionAsync, where a 401 signs the user out. A fetched summary is kept
 * in _subscriptionSummary, copied into _authSession and persisted, and then the window is redrawn.
 */
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Clementine.Tray;
using windows_clementine.Models;
using windows_clementine.Services;
using Point = Windows.Foundation.Point;
using WinForms = System.Windows.Forms;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a timestamp in local time with the current culture's short date and time pattern
    /// ("g"). A null value becomes the localized unknown-value text.
    /// </summary>
    private string FormatDeviceTime(DateTimeOffset? value)
    {
        return value?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
               ?? _localization["SubscriptionUnknownValue"];
    }

    /// <summary>
    /// Returns a completed task at once, because the network work runs in
    /// RunSubscriptionActionAsync calls that are not awaited here. If the overlay is already
    /// visible, the existing dialog content is reused. Otherwise new content is built, its
    /// callbacks are wired, and the overlay is shown.
    /// </summary>
    private Task OpenSubscriptionWindowAsync(bool forceRefresh = false, bool showCheckoutStep = false)
    {
        // forceRefresh reloads a summary already held (status, expiry, pending payment) before the checkout's prices load.
        Func<Task> loadCheckout = forceRefresh
            ? async () =>
            {
                // The summary is refreshed before the quotes, so the quotes use a device limit
                // normalized against the latest billing bounds.
                await RefreshSubscriptionManagementAsync(showUserErrors: false);
                await EnsureSubscriptionCheckoutReadyAsync();
            }
            : EnsureSubscriptionCheckoutReadyAsync;

        // Reusing the visible dialog means no second content instance or second set of callbacks
        // is created. The view may switch to the checkout step and is then redrawn.
        if (_subscriptionDialogContent is not null && SubscriptionOverlay.Visibility == Visibility.Visible)
        {
            if (showCheckoutStep)
            {
                _subscriptionDialogContent.ShowCheckoutStep();
                // The returned task is discarded. If another subscription action holds the lock,
                // RunSubscriptionActionAsync returns at once and this load does not happen.
                _ = RunSubscriptionActionAsync(_localization["SubscriptionLoadingPaymentOptions"], loadCheckout);
            }

            UpdateSubscriptionManagementUi();
            return Task.CompletedTask;
        }

        // Each callback except invite, change email and two-factor goes through
        // RunSubscriptionActionAsync, so only those actions share the busy state and the
        // one-at-a-time lock. The three dialog callbacks run directly.
        _subscriptionDialogContent = new SubscriptionDialogContent
        {
            OpenCheckoutRequested = () =>
            {
                _ = RunSubscriptionActionAsync(
                    _localization["SubscriptionLoadingPaymentOptions"],
                    EnsureSubscriptionCheckoutReadyAsync);
            },
            DeviceLimitChanged = deviceLimit =>
            {
                // The choice is saved outside the locked action. Checkout therefore uses the new
                // limit even when the quote refresh is skipped because another action is running.
                _subscriptionSelectedDeviceLimit = deviceLimit;
                _ = RunSubscriptionActionAsync(
                    _localization["SubscriptionRefreshingPrice"],
                    () => RefreshSubscriptionQuotesAsync(null, deviceLimit));
            },
            CardCheckoutRequested = () => _ = RunSubscriptionActionAsync(
                _localization["SubscriptionCreatingPaymentLink"],
                () => StartSubscriptionCheckoutAsync(CardProvider)),
            CryptoCheckoutRequested = () => _ = RunSubscriptionActionAsync(
                _localization["SubscriptionCreatingCryptoCheckout"],
                () => StartSubscriptionCheckoutAsync(CryptoProvider)),
            InviteDeviceRequested = () => _ = ShowInviteDeviceDialogAsync(),
            ChangeEmailRequested = () => _ = ShowChangeEmailDialogAsync(),
            TwoFactorRequested = () =>
            {
                // Picks enable or disable from the session's current two-factor flag. A missing
                // session compares as not-true and leads to the enable dialog.
                if (_authSession?.User.TwoFactorEnabled == true)
                    _ = ShowDisableTwoFactorDialogAsync();
                else
                    _ = ShowEnableTwoFactorDialogAsync();
            },
            DevicePromoteRequested = deviceId => _ = RunSubscriptionActionAsync(
                _localization["SubscriptionPromotingDevice"],
                () => PromoteSubscriptionDeviceAsync(deviceId)),
            DeviceDemoteRequested = deviceId => _ = RunSubscriptionActionAsync(
                _localization["SubscriptionDemotingDevice"],
                () => DemoteSubscriptionDeviceAsync(deviceId)),
            DeviceRemoveRequested = deviceId => _ = RunSubscriptionActionAsync(
                _localization["SubscriptionRemovingDevice"],
                () => RemoveSubscriptionDeviceAsync(deviceId))
        };

        // The dialog content is attached before the window is shown. The checkout step is selected
        // afterwards, so the first redraw shows the right step.
        SubscriptionOverlayContentPresenter.Content = _subscriptionDialogContent;
        ShowSubscriptionWindow();
        if (showCheckoutStep)
            _subscriptionDialogContent.ShowCheckoutStep();
        UpdateSubscriptionManagementUi();

        if (showCheckoutStep)
        {
            _ = RunSubscriptionActionAsync(
                _localization["SubscriptionLoadingPaymentOptions"],
                loadCheckout);
        }
        else if (_subscriptionSummary is null && !_isSubscriptionBusy)
        {
            _ = RunSubscriptionActionAsync(
                _localization["SubscriptionRefreshing"],
                () => RefreshSubscriptionManagementAsync(showUserErrors: false));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes sure a summary exists and then loads both quotes for the selected device limit. If the
    /// summary is still missing after a refresh (no session, no token or an API error), it stops
    /// without quotes.
    /// </summary>
    private async Task EnsureSubscriptionCheckoutReadyAsync()
    {
        if (_subscriptionSummary is null)
        {
            await RefreshSubscriptionManagementAsync(showUserErrors: false);
        }

        if (_subscriptionSummary is null)
        {
            return;
        }

        await RefreshSubscriptionQuotesAsync(null, _subscriptionSelectedDeviceLimit);
    }

    /// <summary>
    /// Fetches the summary and rebuilds all state that depends on it. When showUserErrors is true,
    /// an API error also opens a modal message on top of the inline one.
    /// </summary>
    private async Task RefreshSubscriptionManagementAsync(bool showUserErrors)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            var summary = await _authApiService.GetSubscriptionSummaryAsync(accessToken);
            _subscriptionSummary = summary;
            // Example: the selected limit is 0, CurrentDeviceLimit is null, TrialDeviceLimit is 3
            // and the bounds are 1 to 10, so the result is 3. A kept selection of 15 would be
            // clamped to 10.
            _subscriptionSelectedDeviceLimit = NormalizeSubscriptionSelectedDeviceLimit(
                summary,
                _subscriptionSelectedDeviceLimit <= 0
                    ? summary.CurrentDeviceLimit ?? summary.Billing.TrialDeviceLimit
                    : _subscriptionSelectedDeviceLimit);
            // Quotes priced against the earlier summary are dropped. The checkout path fetches
            // them again when it needs them.
            _subscriptionCardQuote = null;
            _subscriptionCryptoQuote = null;
            // The selected device stays selected only if its id, compared ordinally, still appears
            // in the new device list. Otherwise the selection is cleared.
            _selectedSubscriptionDeviceId = summary.Devices.Any(device => string.Equals(device.Id, _selectedSubscriptionDeviceId, StringComparison.Ordinal))
                ? _selectedSubscriptionDeviceId
                : null;
            // The session is updated before UpdateUiState, so the main UI reads the new status,
            // expiry and device data.
            await SyncAuthSessionWithSubscriptionSummaryAsync(summary);
            ClearSubscriptionMessage();
            UpdateUiState();
            UpdateSubscriptionManagementUi();
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors);
        }
    }

    /// <summary>
    /// When accessToken is null, this method gets its own token, so callers without one can pass
    /// null.
    /// </summary>
    private async Task RefreshSubscriptionQuotesAsync(string? accessToken, int selectedDeviceLimit)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        accessToken ??= await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            // Both requests start before either is awaited, so they run at the same time. Card
            // prices are asked for in RUB and crypto prices in USD, the same pairing used at
            // checkout.
            var cardQuoteTask = _authApiService.GetSubscriptionQuoteAsync(accessToken, selectedDeviceLimit, CardProvider, "RUB");
            var cryptoQuoteTask = _authApiService.GetSubscriptionQuoteAsync(accessToken, selectedDeviceLimit, CryptoProvider, "USD");

            // If either request throws, WhenAll rethrows. The assignments below are then skipped
            // and both quote fields keep their earlier values.
            await Task.WhenAll(cardQuoteTask, cryptoQuoteTask);

            // Both tasks have already finished here, so these awaits only read their results.
            _subscriptionCardQuote = await cardQuoteTask;
            _subscriptionCryptoQuote = await cryptoQuoteTask;
            UpdateSubscriptionManagementUi();
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false);
        }
    }

    /// <summary>
    /// Creates a payment for the selected device limit with the given provider, opens its URL in
    /// the browser and starts watching the order. A missing summary is fetched first. If the fetch
    /// fails, checkout is abandoned.
    /// </summary>
    private async Task StartSubscriptionCheckoutAsync(string provider)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        if (_subscriptionSummary is null)
        {
            await RefreshSubscriptionManagementAsync(showUserErrors: false);
            if (_subscriptionSummary is null)
            {
                return;
            }
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            var currency = provider == CryptoProvider ? "USD" : "RUB";
            var checkout = await _authApiService.CreateSubscriptionCheckoutAsync(
                accessToken,
                _subscriptionSelectedDeviceLimit,
                provider,
                currency);

            await OpenExternalLinkAsync(checkout.PaymentUrl);
            ShowSubscriptionMessage(_localization["SubscriptionPaymentLinkCreated"], isError: false);

            // This call is not awaited. Polling goes on after this method returns and
            // RunSubscriptionActionAsync frees the lock, so other actions can run while the order
            // is watched.
            MonitorSubscriptionOrderAsync(checkout.OrderId);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false);
        }
    }

    /// <summary>
    /// Polls the order status. Each loop waits SubscriptionOrderPollInterval before asking, and it
    /// stops on paid, failed or expired, on sign-out, on a missing token, on an API error, or once
    /// SubscriptionOrderPollTimeout has passed since the start.
    /// </summary>
    private async Task MonitorSubscriptionOrderAsync(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return;
        }

        var startedAt = DateTimeOffset.UtcNow;
        while (HasAuthenticatedSession() && DateTimeOffset.UtcNow - startedAt < SubscriptionOrderPollTimeout)
        {
            try
            {
                await Task.Delay(SubscriptionOrderPollInterval);

                var accessToken = await EnsureValidAccountSessionAsync();
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    break;
                }

                var status = await _authApiService.GetSubscriptionOrderStatusAsync(accessToken, orderId);
                // Server messages are translated and shown. They are marked as errors only for the
                // failed and expired statuses.
                if (!string.IsNullOrWhiteSpace(status.Message))
                {
                    ShowSubscriptionMessage(
                        _localization.TranslateServerError(status.Message),
                        string.Equals(status.Status, "failed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase));
                }

                if (string.Equals(status.Status, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    // Switches back to the management step before the refresh, so the new status
                    // appears once the payment is confirmed.
                    _subscriptionDialogContent?.ShowManagementStep();
                    await RefreshSubscriptionManagementAsync(showUserErrors: false);
                    break;
                }

                if (string.Equals(status.Status, "failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            catch (AuthApiException exception)
            {
                await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false);
                break;
            }
        }
    }

    /// <summary>
    /// currentDeviceRemovalConfirmed lets a caller that has already asked the user skip the second
    /// prompt for removing this machine's own device.
    /// </summary>
    private async Task RemoveSubscriptionDeviceAsync(string deviceId, bool currentDeviceRemovalConfirmed = false)
    {
        if (!HasAuthenticatedSession() || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        // Checked against the cached summary. With no summary, the null CurrentDeviceId never
        // equals the non-empty deviceId, so no prompt is shown.
        var removingCurrentDevice = string.Equals(
            deviceId,
            _subscriptionSummary?.CurrentDeviceId,
            StringComparison.Ordinal);

        if (removingCurrentDevice && !currentDeviceRemovalConfirmed)
        {
            var confirmed = await ShowConfirmationDialogAsync(
                _localization["SubscriptionRemoveCurrentDeviceTitle"],
                _localization["SubscriptionRemoveCurrentDeviceMessage"],
                _localization["SubscriptionRemoveCurrentDeviceAction"],
                null,
                closeSubscriptionWindowOnPrimaryAction: true);

            if (!confirmed)
            {
                return;
            }

            await AppendCategorizedLogAsync("auth", "Current subscription device removal confirmed from subscription window.");
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            await _authApiService.RemoveDeviceAsync(accessToken, deviceId);

            // Removing this machine's device ends its account link. The local state is therefore
            // reset to signed out, with the email kept, and no refresh follows.
            if (removingCurrentDevice)
            {
                await ResetSignedOutStateAsync(
                    _authSession?.User.Email,
                    _localization["SubscriptionCurrentDeviceRemovedMessage"],
                    isError: false);
                return;
            }

            ShowSubscriptionMessage(_localization["SubscriptionDeviceRemovedSuccess"], isError: false);
            await RefreshSubscriptionManagementAsync(showUserErrors: false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false);
        }
    }

    /// <summary>
    /// Only an admin device session may promote. If the server replies admin_limit_reached, the
    /// user is offered a retry that first demotes another admin.
    /// </summary>
    private async Task PromoteSubscriptionDeviceAsync(string deviceId)
    {
        if (!HasAdminDeviceSession() || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            var response = await _authApiService.PromoteManagedDeviceAsync(accessToken, deviceId);
            if (string.Equals(response.Status, "admin_limit_reached", StringComparison.OrdinalIgnoreCase))
            {
                response = await ResolvePromotionAdminLimitAsync(accessToken, deviceId, response);
            }

            // A status that is still admin_limit_reached means the user declined or the limit
            // still applied. The method returns with no message and no refresh.
            if (string.Equals(response.Status, "admin_limit_reached", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _selectedSubscriptionDeviceId = deviceId;
            ShowSubscriptionMessage(_localization["SubscriptionDevicePromotedMessage"], false);
            await RefreshSubscriptionManagementAsync(false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, false);
        }
    }

    /// <summary>
    /// Reads a fresh summary to count the current admins. When the limit really is full and the
    /// user agrees, it demotes one admin and promotes again with forceAdminLimit. Otherwise it
    /// returns the original response so the caller stops.
    /// </summary>
    private async Task<DeviceAdminActionResponse> ResolvePromotionAdminLimitAsync(
        string accessToken,
        string deviceId,
        DeviceAdminActionResponse response)
    {
        var summary = await _authApiService.GetSubscriptionSummaryAsync(accessToken);
        var admins = summary.Devices.Where(d => d.IsAdmin).ToList();
        // If the server gives no maximum, it is half the device limit, capped at 24. For example,
        // a limit of 10 gives 5, and a null limit uses 1024, giving 512 and then 24.
        var maxAdmins = response.MaxAdminDevices ?? Math.Min(24, (summary.CurrentDeviceLimit ?? 1024) / 2);

        if (admins.Count < maxAdmins)
        {
            return response;
        }

        // Builds the confirmation text: the formatted limit message, a header, and one bullet line
        // per current admin.
        var deviceRows = string.Join("\n", admins.Select(d => $"• {d.DisplayLabel}"));
        var message = _localization.Format("SubscriptionAdminLimitConfirmMessage", maxAdmins)
            + "\n\n" + _localization["SubscriptionAdminLimitDeviceListHeader"] + "\n" + deviceRows;

        var confirmed = await ShowConfirmationDialogAsync(
            _localization["SubscriptionAdminLimitConfirmTitle"],
            message,
            _localization["SubscriptionAdminLimitConfirmAction"],
            _localization["DialogCancel"],
            closeSubscriptionWindowOnPrimaryAction: false);

        if (!confirmed)
        {
            return response;
        }

        // The server's suggested device is demoted if it named one. Otherwise the first admin in
        // summary order is demoted.
        var demoteTargetId = response.DemoteTargetDeviceId ?? admins[0].Id;
        await _authApiService.DemoteManagedDeviceAsync(accessToken, demoteTargetId);

        return await _authApiService.PromoteManagedDeviceAsync(accessToken, deviceId, forceAdminLimit: true);
    }

    private async Task DemoteSubscriptionDeviceAsync(string deviceId)
    {
        if (!HasAdminDeviceSession() || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            await _authApiService.DemoteManagedDeviceAsync(accessToken, deviceId);
            // The demoted device stays selected, and the refresh below keeps it selected while it
            // is still listed.
            _selectedSubscriptionDeviceId = deviceId;
            ShowSubscriptionMessage(_localization["SubscriptionDeviceDemotedMessage"], false);
            await RefreshSubscriptionManagementAsync(false);
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, false);
        }
    }

    /// <summary>
    /// A background check that refreshes the summary and session without clearing quotes or the
    /// device selection. It is skipped while a subscription action runs, and it redraws only when
    /// something visible changed.
    /// </summary>
    private async Task ValidateCurrentDeviceSessionAsync()
    {
        if (!HasAuthenticatedSession() || _isSubscriptionBusy)
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            // The earlier summary is kept so HasVisibleSubscriptionSummaryChanges can decide
            // whether a redraw is needed.
            var previousSummary = _subscriptionSummary;
            var summary = await _authApiService.GetSubscriptionSummaryAsync(accessToken);
            _subscriptionSummary = summary;
            _subscriptionSelectedDeviceLimit = NormalizeSubscriptionSelectedDeviceLimit(
                summary,
                _subscriptionSelectedDeviceLimit <= 0
                    ? summary.CurrentDeviceLimit ?? summary.Billing.TrialDeviceLimit
                    : _subscriptionSelectedDeviceLimit);

            await SyncAuthSessionWithSubscriptionSummaryAsync(summary);

            if (HasVisibleSubscriptionSummaryChanges(previousSummary, summary))
            {
                UpdateUiState();
                UpdateSubscriptionManagementUi();
            }
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false);
        }
    }

    /// <summary>
    /// Returns the cached access token when it is still usable, and otherwise asks the session
    /// manager for a valid session. It returns null when there is no session, the manager returns
    /// none, or the refresh throws.
    /// </summary>
    private async Task<string?> EnsureValidAccountSessionAsync()
    {
        var session = _authSession;
        if (session is null)
        {
            return null;
        }

        if (HasUsableAccessToken(session))
        {
            return session.AccessToken;
        }

        // The email is read before the await and passed to the error handler, so the sign-out path
        // does not depend on _authSession after the refresh attempt.
        var preservedEmail = session.User.Email;

        try
        {
            var refreshedSession = await _authSessionManager.RequireValidSessionAsync();
            if (refreshedSession is null)
            {
                return null;
            }

            // The main UI is redrawn because the session manager supplied a refreshed session.
            UpdateUiState();
            return refreshedSession.AccessToken;
        }
        catch (AuthApiException exception)
        {
            await HandleSubscriptionApiExceptionAsync(exception, showUserErrors: false, preservedEmail);
            return null;
        }
    }

    private async Task HandleSubscriptionApiExceptionAsync(
        AuthApiException exception,
        bool showUserErrors,
        string? preservedEmail = null)
    {
        // Any 401 signs the user out. The message text is picked by whether the server's message
        // contains "no longer linked", matched without regard to case.
        if (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            var resetMessage = exception.Message.Contains("no longer linked", StringComparison.OrdinalIgnoreCase)
                ? _localization["SubscriptionCurrentDeviceRemovedMessage"]
                : _localization["AuthSessionExpiredMessage"];

            await ResetSignedOutStateAsync(preservedEmail ?? _authSession?.User.Email, resetMessage, isError: true);
            return;
        }

        // Connectivity failures get a fixed unreachable-server text. Other errors are translated
        // from the server's error.
        var message = exception.IsConnectivityFailure
            ? _localization["AccountApiUnreachableMessage"]
            : _localization.TranslateServerError(exception);

        ShowSubscriptionMessage(message, isError: true);

        if (showUserErrors)
        {
            await ShowMessageAsync(_localization["ErrorTitle"], message);
        }
    }

    private async Task SyncAuthSessionWithSubscriptionSummaryAsync(SubscriptionSummaryResponse summary)
    {
        if (_authSession is null)
        {
            return;
        }

        // Record with-expressions build new session and user values. Only the subscription-related
        // user fields are replaced, and the other fields come from the current session.
        var updatedSession = _authSession with
        {
            User = _authSession.User with
            {
                SubscriptionStatus = summary.Status,
                DeviceLimit = summary.CurrentDeviceLimit,
                ConnectedDevicesCount = summary.ConnectedDevicesCount,
                CurrentDeviceId = summary.CurrentDeviceId,
                SubscriptionExpiresAt = summary.CurrentPeriodEnd,
                IsAdminDevice = summary.IsAdmin
            }
        };

        _authSession = updatedSession;

        try
        {
            // Persistence runs after the in-memory session is replaced, so a failure here leaves
            // the new state in memory.
            await _authSessionManager.PersistCurrentSessionAsync();
        }
        catch
        {
            // Keep the refreshed UI state even if local persistence fails.
        }
    }

    /// <summary>
    /// Runs one subscription action at a time. WaitAsync(0) does not wait, so a call made while
    /// another action runs returns at once and is dropped, not queued.
    /// </summary>
    private async Task RunSubscriptionActionAsync(string busyMessage, Func<Task> action)
    {
        if (!await _subscriptionActionLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            _isSubscriptionBusy = true;
            ShowSubscriptionMessage(busyMessage, isError: false);
            UpdateSubscriptionManagementUi();

            await action();
        }
        finally
        {
            _isSubscriptionBusy = false;
            // The busy message is cleared only if it is still showing and is not an error. A
            // result or error message set by the action stays on screen.
            if (string.Equals(_subscriptionMessage, busyMessage, StringComparison.Ordinal)
                && !_subscriptionMessageIsError)
            {
                ClearSubscriptionMessage();
            }

            UpdateSubscriptionManagementUi();
            // The lock is released last, after the busy flag is reset and the UI is redrawn, so a
            // new action does not start while the UI still shows the old state.
            _subscriptionActionLock.Release();
        }
    }

    private void ShowSubscriptionMessage(string message, bool isError)
    {
        // Blank input becomes null, and the error flag is kept only when there is a message to
        // show. Example: ("  ", true) stores null and false.
        _subscriptionMessage = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        _subscriptionMessageIsError = isError && !string.IsNullOrWhiteSpace(_subscriptionMessage);
        UpdateSubscriptionManagementUi();
    }

    /// <summary>
    /// Does not redraw. Callers run UpdateSubscriptionManagementUi afterwards.
    /// </summary>
    private void ClearSubscriptionMessage()
    {
        _subscriptionMessage = null;
        _subscriptionMessageIsError = false;
    }

    /// <summary>
    /// Decides whether a background summary should trigger a redraw. A missing earlier summary
    /// always does. Otherwise the method compares the top-level fields, the providers in order, and
    /// the devices matched by id.
    /// </summary>
    private static bool HasVisibleSubscriptionSummaryChanges(
        SubscriptionSummaryResponse? previousSummary,
        SubscriptionSummaryResponse currentSummary)
    {
        if (previousSummary is null)
        {
            return true;
        }

        if (!string.Equals(previousSummary.Status, currentSummary.Status, StringComparison.OrdinalIgnoreCase)
            || previousSummary.CurrentPeriodEnd != currentSummary.CurrentPeriodEnd
            || previousSummary.CurrentDeviceLimit != currentSummary.CurrentDeviceLimit
            || previousSummary.ConnectedDevicesCount != currentSummary.ConnectedDevicesCount
            || !string.Equals(previousSummary.CurrentDeviceId, currentSummary.CurrentDeviceId, StringComparison.Ordinal))
        {
            return true;
        }

        if (previousSummary.AllowedProviders.Count != currentSummary.AllowedProviders.Count)
        {
            return true;
        }

        // The provider comparison depends on order, so the same providers listed in a different
        // order count as a change.
        for (var index = 0; index < previousSummary.AllowedProviders.Count; index++)
        {
            if (!string.Equals(
                    previousSummary.AllowedProviders[index],
                    currentSummary.AllowedProviders[index],
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (previousSummary.Devices.Count != currentSummary.Devices.Count)
        {
            return true;
        }

        // With equal counts, looking up each current device by id in the earlier list catches
        // devices that were added and removed in the same refresh.
        var previousDevicesById = previousSummary.Devices.ToDictionary(
            device => device.Id,
            StringComparer.Ordinal);

        foreach (var currentDevice in currentSummary.Devices)
        {
            if (!previousDevicesById.TryGetValue(currentDevice.Id, out var previousDevice))
            {
                return true;
            }

            if (!string.Equals(previousDevice.DeviceName, currentDevice.DeviceName, StringComparison.Ordinal)
                || !string.Equals(previousDevice.DeviceOs, currentDevice.DeviceOs, StringComparison.Ordinal)
                || !string.Equals(previousDevice.OsVersion, currentDevice.OsVersion, StringComparison.Ordinal)
                || !string.Equals(previousDevice.DeviceModel, currentDevice.DeviceModel, StringComparison.Ordinal)
                || previousDevice.BoundAt != currentDevice.BoundAt
                || previousDevice.IsCurrent != currentDevice.IsCurrent)
            {
                return true;
            }

            // LastSeenAt is compared only for other devices. A change to the current device's own
            // last-seen time alone does not trigger a redraw.
            if (!currentDevice.IsCurrent && previousDevice.LastSeenAt != currentDevice.LastSeenAt)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both the requested provider and every allowed provider are normalized before comparing, so
    /// alternative spellings still match.
    /// </summary>
    private bool IsProviderAllowed(SubscriptionSummaryResponse? summary, string provider)
    {
        if (summary is null)
        {
            return false;
        }

        var normalizedProvider = NormalizeSubscriptionProvider(provider);
        return summary.AllowedProviders.Any(allowedProvider =>
            string.Equals(
                NormalizeSubscriptionProvider(allowedProvider),
                normalizedProvider,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims and lowercases the name, maps two other provider spellings onto CardProvider and
    /// CryptoProvider, and returns anything else trimmed and lowercased. A null input becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeSubscriptionProvider(string? provider)
    {
        return provider?.Trim().ToLowerInvariant() switch
        {
            "yookassa" => CardProvider,
            "heleket" => CryptoProvider,
            CardProvider => CardProvider,
            CryptoProvider => CryptoProvider,
            _ => (provider ?? string.Empty).Trim().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Clamps the requested device limit into the billing bounds, using the current or trial limit
    /// when the request is not positive. Example: bounds 1 to 10 with a current limit of 5 turn a
    /// request of 0 into 5 and a request of 20 into 10.
    /// </summary>
    private int NormalizeSubscriptionSelectedDeviceLimit(
        SubscriptionSummaryResponse? summary,
        int requestedDeviceLimit)
    {
        if (summary is null)
        {
            // Without a summary there are no bounds, and only a minimum of 1 is enforced.
            return requestedDeviceLimit <= 0 ? 1 : requestedDeviceLimit;
        }

        // A minimum below 1 is raised to 1, and a maximum below the minimum is raised to the
        // minimum, so Math.Clamp always gets valid bounds.
        var minDeviceLimit = Math.Max(1, summary.Billing.MinDeviceLimit);
        var maxDeviceLimit = Math.Max(minDeviceLimit, summary.Billing.MaxDeviceLimit);
        var preferredDeviceLimit = summary.CurrentDeviceLimit ?? summary.Billing.TrialDeviceLimit;

        return Math.Clamp(
            requestedDeviceLimit > 0 ? requestedDeviceLimit : preferredDeviceLimit,
            minDeviceLimit,
            maxDeviceLimit);
    }

    /// <summary>
    /// Fills the overlay's fixed labels and button captions from the localization table.
    /// </summary>
    private void ApplySubscriptionManagementStaticText()
    {
        SubscriptionOverlayTitleTextBlock.Text = _localization["AccountSectionTitle"];
        SubscriptionStatusLabelTextBlock.Text = _localization["SubscriptionStatusLabel"];
        SubscriptionExpiryLabelTextBlock.Text = _localization["AccountSubscriptionLabel"];
        SubscriptionDevicesOverviewLabelTextBlock.Text = _localization["SubscriptionDevicesLabel"];
        SubscriptionDeviceLimitLabelTextBlock.Text = _localization["SubscriptionCurrentDeviceLimitLabel"];
        SubscriptionRefreshButton.Content = _localization["SubscriptionRefreshAction"];
        SubscriptionOpenCheckoutButton.Content = _localization["SubscriptionCheckoutBuy"];
        SubscriptionDevicesLabelTextBlock.Text = _localization["SubscriptionDevicesLabel"];
        SubscriptionDevicesEmptyTextBlock.Text = _localization["SubscriptionDevicesEmpty"];
    }

    /// <summary>
    /// Rounds the remaining time down to whole days and never goes below zero. Example: 2.9 days
    /// left shows 2, and an expiry in the past shows 0.
    /// </summary>
    private string BuildSubscriptionDaysLeftText(DateTimeOffset expiresAt)
    {
        var daysLeft = Math.Max(0, (int)Math.Floor((expiresAt - DateTimeOffset.UtcNow).TotalDays));
        return _localization.Format("SubscriptionDaysLeft", daysLeft);
    }

    /// <summary>
    /// Button handlers are async void, so each one wraps its work in RunSubscriptionActionAsync
    /// with a matching busy message.
    /// </summary>
    private async void OnSubscriptionRefreshButtonClicked(object sender, RoutedEventArgs e)
    {
        await RunSubscriptionActionAsync(
            _localization["SubscriptionRefreshing"],
            () => RefreshSubscriptionManagementAsync(showUserErrors: false));
    }

    private async void OnSubscriptionCardCheckoutButtonClicked(object sender, RoutedEventArgs e)
    {
        await RunSubscriptionActionAsync(
            _localization["SubscriptionCreatingPaymentLink"],
            () => StartSubscriptionCheckoutAsync(CardProvider));
    }

    private async void OnSubscriptionCryptoCheckoutButtonClicked(object sender, RoutedEventArgs e)
    {
        await RunSubscriptionActionAsync(
            _localization["SubscriptionCreatingCryptoCheckout"],
            () => StartSubscriptionCheckoutAsync(CryptoProvider));
    }

    private async void OnSubscriptionRemoveDeviceButtonClicked(object sender, RoutedEventArgs e)
    {
        // The device id comes from the clicked button's Tag. A button without a string Tag does
        // nothing.
        if (sender is not Button { Tag: string deviceId })
        {
            return;
        }

        try
        {
            // The current-device prompt appears here, before the lock is taken. The confirmed flag
            // is passed on so RemoveSubscriptionDeviceAsync does not ask a second time.
            var summary = _subscriptionSummary;
            var removingCurrentDevice = summary is not null
                                        && string.Equals(deviceId, summary.CurrentDeviceId, StringComparison.Ordinal);

            if (removingCurrentDevice)
            {
                var confirmed = await ShowConfirmationDialogAsync(
                    _localization["SubscriptionRemoveCurrentDeviceTitle"],
                    _localization["SubscriptionRemoveCurrentDeviceMessage"],
                    _localization["SubscriptionRemoveCurrentDeviceAction"],
                    null,
                    closeSubscriptionWindowOnPrimaryAction: true);
                if (!confirmed)
                {
                    return;
                }

                await AppendCategorizedLogAsync("auth", "Current subscription device removal confirmed from subscription window.");
            }

            await RunSubscriptionActionAsync(
                _localization["SubscriptionRemovingDevice"],
                () => RemoveSubscriptionDeviceAsync(deviceId, currentDeviceRemovalConfirmed: removingCurrentDevice));
        }
        catch (Exception exception)
        {
            await AppendCategorizedLogAsync("ui", $"Failed to handle subscription device removal prompt: {exception}");
            await ShowMessageAsync(_localization["ErrorTitle"], _localization.GenericError);
        }
    }

    private async void OnSubscriptionPromoteDeviceButtonClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string deviceId })
        {
            await RunSubscriptionActionAsync(_localization["SubscriptionPromotingDevice"], () => PromoteSubscriptionDeviceAsync(deviceId));
        }
    }

    private async void OnSubscriptionDemoteDeviceButtonClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string deviceId })
        {
            await RunSubscriptionActionAsync(_localization["SubscriptionDemotingDevice"], () => DemoteSubscriptionDeviceAsync(deviceId));
        }
    }

    private void OnSubscriptionOverlayCloseButtonClicked(object sender, RoutedEventArgs e)
    {
        HideSubscriptionWindow();
    }

    /// <summary>
    /// Opening support is ignored while the window is busy or the user is signed out.
    /// </summary>
    private async void OnOpenSupportDialogClicked(object sender, RoutedEventArgs e)
    {
        if (_isBusy || !HasAuthenticatedSession())
        {
            return;
        }

        await SetShellSectionAsync(ShellSection.Support);
    }
}
