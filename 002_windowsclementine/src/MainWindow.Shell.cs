/*
 * Holds the shared state of the main window's shell partial class: Win32 message identifiers,
 * sizing constants, legal links, a log size limit, and the mutable fields for window lifecycle,
 * tray, theme refresh, shell navigation, settings, update checks and the log view. The class's
 * other parts read and write these fields. `_lifecycleGate` is the one lock object declared here.
 */
using System;
using System.Threading;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using windows_clementine.Models;

namespace windows_clementine;

// The window, shell, settings, updates and logs state of MainWindow.
public sealed partial class MainWindow
{
    private const uint WmGetMinMaxInfo = 0x0024;
    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;
    private const uint WmDwmColorizationColorChanged = 0x0320;
    private const uint WmPowerBroadcast = 0x0218;

    // Window sizes are physical pixels, weighed against the display's work area.
    private const int MinimumWindowBaseWidth = 760;
    private const int MinimumWindowBaseHeight = 640;
    /// <summary>
    /// Fractions rather than pixels: 0.4 stands for 40 percent. Per the comment above, they are
    /// weighed against the display's work area.
    /// </summary>
    private const double MinimumWindowWidthRatio = 0.4;
    private const double MinimumWindowHeightRatio = 0.55;
    private const int MinimumWindowScreenMargin = 48;
    private const double DefaultWindowWidthRatio = 0.55;
    private const double DefaultWindowHeightRatio = 0.8;
    /// <summary>
    /// Upper caps in physical pixels for the default size, next to the ratio-based values above.
    /// </summary>
    private const int DefaultWindowMaxWidth = 1280;
    private const int DefaultWindowMaxHeight = 960;

    private const string PrivacyPolicyUrl = "https://account.example/privacy";
    private const string TermsOfServiceUrl = "https://account.example/terms";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. The `L` suffix makes the multiplication run in long.
    /// </summary>
    private const long LogRotationThresholdBytes = 5L * 1024 * 1024;

    private readonly AppWindow _appWindow;
    private readonly object _lifecycleGate = new();
    private nint _windowHandle;
    private nint _originalWndProc;
    private WndProcDelegate? _wndProcDelegate;
    private bool _initialWindowShown;
    private bool _allowWindowClose;
    private bool _shutdownStarted;
    private bool _trayDisposed;
    private bool _trayHintShown;
    private bool _ownedServicesDisposed;
    private bool _themeRefreshQueued;
    /// <summary>
    /// Null until a theme refresh is scheduled.
    /// </summary>
    private CancellationTokenSource? _themeRefreshCts;

    private ShellSection _currentShellSection;
    private bool _isSettingsView;
    private bool _isApplyingShellNavigationUi;
    private bool _isApplyingSettingsUi;
    private bool _isShortcutsDialogOpen;

    private UpdateReleaseManifest? _latestPublishedRelease;
    private DateTimeOffset? _lastUpdateCheckUtc;
    private bool _isUpdateCheckRunning;
    private bool _isUpdateInstallRunning;
    private bool _isUpdateInstallHandoffPending;
    private bool _isUpdateInstallConfirmationOpen;

    private double? _logScrollOffset;
}
