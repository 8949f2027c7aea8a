/*
 * Gathers the main window's fixed settings: timing limits for connecting, reconnecting, failover,
 * subscriptions and telemetry, plus the lists of connectivity and public-address endpoints to
 * probe. A lookup table maps each shell state to the visibility of every section, so changing the
 * state means choosing one row rather than toggling controls one by one. A few thin methods route
 * work to other members: token refresh, session resume, kill-switch settling, the periodic health
 * tick and phase-timing logs. Small nested records and a context class carry dialog options and
 * support-dialog controls.
 */
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Globalization;
using Windows.Networking.Connectivity;
using Windows.Storage.Pickers;
using WinRT.Interop;
using windows_clementine.Models;
using windows_clementine.Services;
using System.Net.NetworkInformation;

namespace windows_clementine
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// AsyncLocal keeps a separate value for each async flow, so setting it in one awaited
        /// chain does not change what other chains read, even though the field is static.
        /// </summary>
        private static readonly AsyncLocal<bool> ConnectFlowActive = new();
        /// <summary>
        /// The launch limit of 30 minutes is twice the 15-minute connect limit below, so cached
        /// data that is fine at launch can still be too old at connect time.
        /// </summary>
        private static readonly TimeSpan LaunchSubscriptionMaxAge = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan BackgroundSubscriptionRefreshInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan ConnectSubscriptionMaxAge = TimeSpan.FromMinutes(15);
        /// <summary>
        /// The 2-second debounce is shorter than the 6-second throttle that follows, so several
        /// quick network events collapse to one trigger and are then spaced at least 6 seconds
        /// apart.
        /// </summary>
        private static readonly TimeSpan NetworkReconnectDebounce = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ReconnectAttemptThrottle = TimeSpan.FromSeconds(6);
        /// <summary>
        /// This 30-second window is shorter than the 45-second probe cooldown below.
        /// </summary>
        private static readonly TimeSpan NetworkChangeSelfNoiseWindow = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan InterfaceSwitchProbeCooldown = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan ServerSwitchDebounce = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan StartupConnectRetryDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ConnectionHealthCheckInterval = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan AutoFailoverConfirmDelay = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan NetworkChangeSettleDelay = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan TunnelTrafficProbeWindow = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan AutoFailoverRequestCooldown = TimeSpan.FromSeconds(12);
        /// <summary>
        /// At 40 ms, this is the shortest interval in the class.
        /// </summary>
        private static readonly TimeSpan VariantSwitchHysteresis = TimeSpan.FromMilliseconds(40);
        private static readonly TimeSpan KillSwitchHeartbeatInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// The 5-second grace spans two full 2-second heartbeats plus one second.
        /// </summary>
        private static readonly TimeSpan KillSwitchNotifyGraceDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SupportSendCooldownDuration = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ResumeReconnectInitialDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ResumeReconnectRetryDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The ordering is 2 minutes for recovery episodes, 90 seconds for the connect gate and 3
        /// minutes for stuck busy state, so the busy limit outlasts the other two.
        /// </summary>
        private static readonly TimeSpan ConnectGateTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan StuckBusyTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan StuckRecoveryEpisodeTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// These probe timeouts run from 200 ms to 3 s, well below the connect gate.
        /// </summary>
        private static readonly TimeSpan DirectConnectivityTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan AutoPreferredProbeTimeout = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan AutoRaceGraceWindow = TimeSpan.FromMilliseconds(200);
        private static readonly TimeSpan AutoGeoLookupTimeout = TimeSpan.FromMilliseconds(650);
        /// <summary>
        /// One warmup attempt plus its retry delay takes 2.35 s. The guard window and the maximum
        /// duration are both 16 s.
        /// </summary>
        private static readonly TimeSpan ConnectionWarmupAttemptTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ConnectionWarmupRetryDelay = TimeSpan.FromMilliseconds(350);
        private static readonly TimeSpan ConnectionWarmupGuardWindow = TimeSpan.FromSeconds(16);
        /// <summary>
        /// Its 90 seconds matches ConnectGateTimeout.
        /// </summary>
        private static readonly TimeSpan UplinkChangeBlamesTransportWindow = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan ConnectionWarmupMaxDuration = TimeSpan.FromSeconds(16);
        private static readonly TimeSpan PublicIpRefreshRetryInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// These endpoints use plain HTTP. The two generate_204 endpoints answer with an empty 204
        /// response. The connecttest endpoint answers with a short text body, so a check has to
        /// accept both kinds of reply.
        /// </summary>
        private static readonly Uri[] DirectConnectivityCheckUris =
        {
            new("http://connectivitycheck.gstatic.com/generate_204"),
            new("http://www.msftconnecttest.com/connecttest.txt"),
            new("http://cp.cloudflare.com/generate_204")
        };
        /// <summary>
        /// The first four endpoints return the caller's address as plain text. The Cloudflare trace
        /// endpoint returns key=value lines, with the address on the ip= line, so its reply has to
        /// be parsed differently.
        /// </summary>
        private static readonly Uri[] PublicIpCheckUris =
        {
            new("https://api.ipify.org/"),
            new("https://checkip.amazonaws.com/"),
            new("https://icanhazip.com/"),
            new("https://ifconfig.me/ip"),
            new("https://www.cloudflare.com/cdn-cgi/trace")
        };
        /// <summary>
        /// The delays double each step (1, 2, 4 s), giving three retries that add up to 7 seconds
        /// of waiting.
        /// </summary>
        private static readonly TimeSpan[] RegionChangeRefreshRetryDelays =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4)
        };
        /// <summary>
        /// A 45-second failover wait polled every 3 seconds allows at most 15 polls.
        /// </summary>
        private static readonly TimeSpan CoreSelectionPollInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan AutoServerSwitchBannerLifetime = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan CoreFailoverWaitTimeout = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan CoreFailoverPollInterval = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan ConnectionTelemetryFlushCooldown = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DeviceNetworkIdleProbeInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Episodes less than 30 seconds apart fall inside the merge window, and no single episode
        /// is meant to exceed 5 minutes.
        /// </summary>
        private static readonly TimeSpan RecoveryEpisodeMaxDuration = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RecoveryEpisodeMergeWindow = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Each pair is a displayed key label and a localization key. The labels are only for
        /// display: "Ctrl+1…5" stands for five shortcuts, so the strings cannot be parsed back into
        /// key bindings.
        /// </summary>
        private static readonly (string KeySpec, string LocKey)[] ShortcutHelp =
        {
            ("Ctrl+Shift+A", "ShortcutsConnectAuto"),
            ("Ctrl+Shift+M", "ShortcutsConnectSelected"),
            ("Ctrl+Shift+D", "ShortcutsDisconnect"),
            ("Ctrl+K", "ShortcutsToggle"),
            ("Ctrl+R", "ShortcutsRefreshServers"),
            ("Ctrl+1…5", "ShortcutsSections"),
            ("Ctrl+,", "ShortcutsSettings"),
            ("Ctrl+/", "ShortcutsThisWindow")
        };
        /// <summary>
        /// A 3-second poll within a 10-minute timeout gives at most 200 polls.
        /// </summary>
        private static readonly TimeSpan SubscriptionOrderPollInterval = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan SubscriptionOrderPollTimeout = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan SubscriptionSummaryRefreshThrottle = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan TelemetryPollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan EffectiveRegionPinDuration = TimeSpan.FromSeconds(45);

        /// <summary>The mutually-exclusive states that drive which shell sections
        /// are visible at any one time.</summary>
        private enum ShellVisualState
        {
            /// <summary>Not signed in.</summary>
            NotAuthenticated,
            /// <summary>Signed in, Auto mode selected. Manual servers hidden.</summary>
            Auto,
            /// <summary>Signed in, Manual mode selected.</summary>
            Manual,
            /// <summary>
            /// In the layout table this state shows navigation, the settings scroll and the account
            /// panel. It hides the section header and sets the header spacer to 0.
            /// </summary>
            Account,
            /// <summary>
            /// This state shares the settings scroll with Account but shows the app settings panel
            /// instead of the account panel.
            /// </summary>
            AppSettings,
            /// <summary>
            /// Only navigation and the support panel are visible here. Unlike Account and
            /// AppSettings, the settings scroll is collapsed.
            /// </summary>
            Support
        }

        /// <summary>
        /// The fields are positional, and every field except HeaderSpacerHeight has the same type.
        /// Reordering the parameters would therefore compile cleanly yet silently remap every row
        /// of the table below. HeaderSpacerHeight is 14 in the rows that show the section header
        /// and 0 in the rows that hide it.
        /// </summary>
        private readonly record struct ShellSectionVisuals(
            Microsoft.UI.Xaml.Visibility Navigation,
            Microsoft.UI.Xaml.Visibility SectionHeader,
            double HeaderSpacerHeight,
            Microsoft.UI.Xaml.Visibility HeaderActions,
            Microsoft.UI.Xaml.Visibility AutoPanel,
            Microsoft.UI.Xaml.Visibility ManualPanel,
            Microsoft.UI.Xaml.Visibility ProfilesList,
            Microsoft.UI.Xaml.Visibility SettingsScroll,
            Microsoft.UI.Xaml.Visibility AccountPanel,
            Microsoft.UI.Xaml.Visibility AppSettingsPanel,
            Microsoft.UI.Xaml.Visibility SupportPanel,
            Microsoft.UI.Xaml.Visibility FooterActions,
            Microsoft.UI.Xaml.Visibility PingProfilesButton);

        /// <summary>
        /// The table has one row for each of the six ShellVisualState values. A state added to the
        /// enum but not here would make an indexer lookup throw KeyNotFoundException. For example,
        /// the Manual row shows navigation, header, header actions, manual panel, profiles list,
        /// footer and the ping button, and hides the auto panel and settings panels. The footer is
        /// visible only in Auto and Manual. The ping button is visible only in Manual.
        /// </summary>
        private static readonly IReadOnlyDictionary<ShellVisualState, ShellSectionVisuals> ShellSectionLayouts =
            new Dictionary<ShellVisualState, ShellSectionVisuals>
            {
                [ShellVisualState.NotAuthenticated] = new(
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    14,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed),
                [ShellVisualState.Auto] = new(
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    14,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed),
                [ShellVisualState.Manual] = new(
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    14,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible),
                [ShellVisualState.Account] = new(
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    0,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed),
                [ShellVisualState.AppSettings] = new(
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    0,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed),
                [ShellVisualState.Support] = new(
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    0,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Visible,
                    Microsoft.UI.Xaml.Visibility.Collapsed,
                    Microsoft.UI.Xaml.Visibility.Collapsed)
            };

        /// <summary>
        /// An 8-second timeout polled every 250 ms allows up to 32 polls.
        /// </summary>
        private static readonly TimeSpan VpnConflictClearTimeout = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan VpnConflictClearPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Returns EnsureValidAccountSessionAsync's task directly, so the token string and any
        /// exception come straight from that method.
        /// </summary>
        private Task<string> EnsureValidTokenAsync(CancellationToken ct)
            => EnsureValidAccountSessionAsync();

        /// <summary>
        /// The method group is passed, not an already running task, so bootstrapping starts only
        /// when EnqueueOnUiAsync invokes it. The returned task is whatever EnqueueOnUiAsync
        /// produces.
        /// </summary>
        private Task ResumeSessionSafeAsync()
            => EnqueueOnUiAsync(BootstrapLiveAccountStateAsync);

        private void OnKillSwitchSettled(object? sender, object e)
        {
            EnsureKillSwitchStateAsync();
            // The rescan task is discarded, so the handler returns without waiting, and any
            // failure in that task is not observed here.
            _ = _killSwitchService.RescanIfEngagedAsync();
        }

        /// <summary>
        /// Each tick runs these seven checks in this fixed order, one after another on the calling
        /// thread.
        /// </summary>
        private void HealthMonitorTimer_Tick(object? sender, object e)
        {
            UpdateAdvancedConnectionInfo();
            RetryActivePublicIpIfNeeded();
            RefreshCoreTelemetryIfNeeded();
            FollowCoreBalancerIfNeeded();
            FlushPendingEpisodeOutcomeIfDue();
            ClearStuckBusyStateIfNeeded();
            ExpireStuckRecoveryEpisodeIfNeeded();
        }

        /// <summary>
        /// Logs the time since the last restart and then restarts the timer, so each checkpoint
        /// measures only its own phase. For example, if phase "Load" took 120 ms after the previous
        /// checkpoint, the log reads "Load: 120 ms" and timing starts again from zero.
        /// </summary>
        private void AppendCheckpoint(string phaseName, ref Stopwatch phaseTimer)
        {
            AppendLog($"{phaseName}: {phaseTimer.ElapsedMilliseconds} ms");
            phaseTimer.Restart();
        }

        /// <summary>
        /// As records, these compare by value, so two options with the same label and flags are
        /// equal.
        /// </summary>
        private sealed record NotificationChannelOption(string Label, bool Email, bool InApp);
        private sealed record SupportModeOption(string Label, SupportNotificationMode Mode);
        /// <summary>
        /// The required init members must all be set in the object initializer that creates the
        /// context. Dialog and the two flags stay settable afterwards because they change while the
        /// dialog is open.
        /// </summary>
        private sealed class SupportDialogContext
        {
            public required InfoBar StatusInfoBar { get; init; }
            public required ProgressRing LoadingRing { get; init; }
            public required TextBlock EmailTextBlock { get; init; }
            public required TextBlock DeviceTextBlock { get; init; }
            public required ComboBox NotificationModeComboBox { get; init; }
            public required ListView MessagesListView { get; init; }
            public required TextBox ComposerTextBox { get; init; }
            public required Button SendButton { get; init; }
            public ContentDialog? Dialog { get; set; }
            public bool IsApplyingNotificationMode { get; set; }
            public bool IsBusy { get; set; }
        }

        /// <summary>
        /// Wraps a raw window handle in the WinForms IWin32Window interface, so WinForms dialogs
        /// that take an owner window can be parented to that handle.
        /// </summary>
        private sealed class SupportAttachmentDialogOwner : System.Windows.Forms.IWin32Window
        {
            public SupportAttachmentDialogOwner(nint handle)
            {
                Handle = handle;
            }

            public nint Handle { get; }
        }

        private sealed record ThemeModeOption(AppThemeMode Mode, string Label);
        private sealed record LanguageOption(AppLanguage Language, string Label);
    }
}
