/*
 * Starts a connection under two layers of control. ConnectAsync rejects callers without an
 * authenticated session, then lets one connect sequence run at a time through _connectGate,
 * marking the run with ConnectFlowActive so that a connect started inside a running sequence skips
 * the gate instead of waiting on itself. ConnectGuardedAsync wraps ConnectCoreAsync in attempt
 * telemetry: it refuses expired subscriptions and an empty only-selected-apps split tunnel up
 * front, records a classified failure for any exception, and schedules a telemetry flush on every
 * exit.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine;

public sealed partial class MainWindow
{
    private async Task ConnectAsync(
        VlessProfile? explicitProfile = null,
        bool skipSubscriptionRefresh = false,
        bool showUserErrors = true,
        int tunStartupRecoveryAttempt = 0)
    {
        if (!HasAuthenticatedSession())
        {
            throw new InvalidOperationException(_localization["AuthSignInRequiredMessage"]);
        }

        // A nested call made while an outer sequence already holds the gate runs directly; waiting
        // on the gate here would only block until the timeout and then fail.
        if (ConnectFlowActive.Value)
        {
            await ConnectGuardedAsync(
                explicitProfile,
                skipSubscriptionRefresh,
                showUserErrors,
                tunStartupRecoveryAttempt);
            return;
        }

        // A false result means the gate stayed busy for ConnectGateTimeout; the attempt is logged
        // and reported as a generic error rather than queued.
        if (!await _connectGate.WaitAsync(ConnectGateTimeout))
        {
            AppendLog("Connect skipped: another connection sequence has been running for too long.");
            throw new InvalidOperationException(_localization["ErrorUnexpected"]);
        }

        ConnectFlowActive.Value = true;
        try
        {
            await ConnectGuardedAsync(
                explicitProfile,
                skipSubscriptionRefresh,
                showUserErrors,
                tunStartupRecoveryAttempt);
        }
        finally
        {
            ConnectFlowActive.Value = false;
            _connectGate.Release();
        }
    }

    private async Task ConnectGuardedAsync(
        VlessProfile? explicitProfile,
        bool skipSubscriptionRefresh,
        bool showUserErrors,
        int tunStartupRecoveryAttempt)
    {
        BeginConnectionAttemptTelemetry(explicitProfile);
        try
        {
            if (IsSubscriptionExpired())
            {
                RecordConnectionAttemptFailure("subscription");
                throw new InvalidOperationException(
                    _localization["SubscriptionExpiredConnectBlocked"]);
            }

            if (HasEmptyOnlySelectedAppsSplitTunnel())
            {
                RecordConnectionAttemptFailure("unknown");
                throw new InvalidOperationException(
                    _localization["SplitTunnelOnlyEmptyWarningMessage"]);
            }

            await ConnectCoreAsync(
                explicitProfile,
                skipSubscriptionRefresh,
                showUserErrors,
                tunStartupRecoveryAttempt);
        }
        catch (Exception exception)
        {
            // The original exception is rethrown unchanged after classification, so callers still
            // see the real error.
            RecordConnectionAttemptFailure(ClassifyConnectionFailure(exception));
            throw;
        }
        finally
        {
            RecordConnectionAttemptFailure("unknown");
            ScheduleConnectionTelemetryFlush();
        }
    }
}
