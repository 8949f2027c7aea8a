/*
 * Runs the claimant side of device pairing: it starts a pairing on the server, shows the user code
 * and a QR image, then polls in the background until the pairing is approved, expires or is
 * cancelled. _devicePairingPollCts holds the token source of the current attempt. Each start
 * cancels the previous attempt, and every step checks its own source after each await, so a
 * superseded attempt stops without touching the UI. On approval, the poll result becomes a session
 * and the user is signed in.
 */
using windows_clementine.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace windows_clementine;

public sealed partial class MainWindow
{
    private async Task StartDevicePairingClaimantAsync()
    {
        CancelDevicePairing();
        var cts = new CancellationTokenSource();
        _devicePairingPollCts = cts;

        ClearAuthMessage();
        AuthMemberPairingProgress.IsActive = true;
        AuthMemberPairingProgress.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        AuthMemberPairingQrBorder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        AuthMemberPairingCodeText.Text = string.Empty;
        AuthMemberPairingStatusText.Text = string.Empty;
        AuthMemberJoinActionButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        DevicePairingStartResponse start;
        try
        {
            start = await _authApiService.StartDevicePairingAsync(
                GetCurrentHardwareId(),
                GetCurrentDeviceName(),
                cancellationToken: cts.Token);
        }
        catch (Exception ex)
        {
            // A cancelled attempt exits silently, and only a failure of the live attempt shows a
            // translated error.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            AuthMemberPairingProgress.IsActive = false;
            AuthMemberPairingProgress.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ShowAuthMessage(_localization.TranslateServerError(ex), isError: true);
            return;
        }

        if (cts.IsCancellationRequested)
        {
            return;
        }

        // The text code is shown before the QR image is built. A null image leaves the QR border
        // hidden, so only the text code is visible.
        AuthMemberPairingCodeText.Text = start.UserCode;
        var qrImage = await CreateQrCodeImageAsync(start.QrPayload);
        if (cts.IsCancellationRequested)
        {
            return;
        }

        if (qrImage is not null)
        {
            AuthMemberPairingQrImage.Source = qrImage;
            AuthMemberPairingQrBorder.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        AuthMemberPairingProgress.IsActive = false;
        AuthMemberPairingProgress.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        AuthMemberPairingStatusText.Text = _localization["AuthPairingWaiting"];

        // Polling starts without being awaited, so this method returns while the loop runs. An
        // interval of 0 or less becomes 1 second.
        _ = PollDevicePairingLoopAsync(
            start.DeviceCode,
            Math.Max(1, start.PollIntervalSeconds),
            cts);
    }

    private async Task PollDevicePairingLoopAsync(
        string deviceCode,
        int intervalSeconds,
        CancellationTokenSource cts)
    {
        // The token is read once up front, because CancelDevicePairing disposes the source and
        // reading Token from a disposed source throws.
        var token = cts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The first poll comes one interval after the start. Cancellation during the wait
                // throws and ends the loop through the outer catch.
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), token);

                DevicePairingPollResponse poll;
                try
                {
                    poll = await _authApiService.PollDevicePairingAsync(deviceCode, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    // Transient network error — keep polling.
                    continue;
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Approval counts only when both User and Tokens are present. An approved reply
                // missing either one is treated like a pending status, and polling continues.
                if (string.Equals(poll.Status, "approved", StringComparison.OrdinalIgnoreCase)
                    && poll.User is not null
                    && poll.Tokens is not null)
                {
                    // Pairing is cancelled before the session is applied, so the attempt counts as
                    // finished even if the sign-in that follows fails.
                    CancelDevicePairing();
                    var session = new AuthSessionResponse
                    {
                        User = poll.User,
                        Tokens = poll.Tokens
                    };

                    await RunAuthActionAsync(
                        _localization["AuthJoiningMemberStatus"],
                        async () =>
                        {
                            await ApplyAuthenticatedSessionAsync(session, refreshProfiles: true);
                            AppendLog($"Joined {session.User.Email} via device pairing.");
                        });
                    return;
                }

                // Expiry stops polling and shows the join button again with the new-code text. Any
                // status other than approved or expired keeps the loop waiting.
                if (string.Equals(poll.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    AuthMemberPairingStatusText.Text = _localization["AuthPairingExpired"];
                    AuthMemberJoinActionButton.Content = _localization["AuthPairingNewCode"];
                    AuthMemberJoinActionButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    CancelDevicePairing();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Does nothing when no attempt is active. The field is cleared so the next start creates a new
    /// source.
    /// </summary>
    private void CancelDevicePairing()
    {
        _devicePairingPollCts?.Cancel();
        _devicePairingPollCts?.Dispose();
        _devicePairingPollCts = null;
    }
}
