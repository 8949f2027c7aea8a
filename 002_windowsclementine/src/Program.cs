/*
 * Decides at launch whether this process becomes the running Clementine app, hands its launch to
 * an instance that is already running, or exits, and otherwise starts the WinUI application. It
 * parses the command-line switches first, then applies two guards in order: SingleInstanceService,
 * which forwards an activation or shutdown signal, and an AppInstance key, which redirects the
 * activation arguments. The preview switch skips both guards. In the primary instance, signals
 * from other processes are stored as two flags under a lock. They are passed to App when
 * Application.Current is an App, and FlushPendingSingleInstanceSignals lets App collect signals
 * that arrived before it existed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using windows_clementine.Services;
using WinRT;

namespace windows_clementine;

public static class Program
{
    /// <summary>
    /// Key registered with AppInstance; the first process to register it owns it and receives later
    /// redirected activations.
    /// </summary>
    private const string AppInstanceKey = "Clementine.SingleInstance";
    private static SingleInstanceService? _singleInstanceService;
    /// <summary>
    /// Set by the service's event handlers and cleared only by FlushPendingSingleInstanceSignals;
    /// both pending flags are read and written under SingleInstanceSignalLock.
    /// </summary>
    private static bool _pendingSingleInstanceActivation;
    private static bool _pendingSingleInstanceShutdown;
    private static bool _usePreviewInstance;
    private static bool _startupLaunchRequested;
    private static bool _shutdownLaunchRequested;
    private static readonly object SingleInstanceSignalLock = new();
    internal static bool StartupLaunchRequested => _startupLaunchRequested;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
    [DllImport("kernel32.dll")]
    static extern bool SetEvent(IntPtr hEvent);
    [DllImport("ole32.dll")]
    static extern uint CoWaitForMultipleObjects(uint dwFlags, uint dwMilliseconds, ulong nHandles, IntPtr[] pHandles, out uint dwIndex);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [global::System.STAThreadAttribute]
    static int Main(string[] args)
    {
        StartupTrace.Mark("main enter");

        // COM wrapper support is set up before any WinRT object is created below.
        StartupTrace.Step("InitializeComWrappers", () => ComWrappersSupport.InitializeComWrappers());
        // The application identity is applied before any notification code runs.
        StartupTrace.Step("NotificationIdentity.Apply",
            () => NotificationIdentity.Apply("Clementine"));
        // Switches match anywhere in args and ignore case, so "--STARTUP" also sets the startup
        // flag.
        _usePreviewInstance = args.Any(argument => string.Equals(argument, "--preview-instance", StringComparison.OrdinalIgnoreCase));
        _startupLaunchRequested = args.Any(argument => string.Equals(argument, "--startup", StringComparison.OrdinalIgnoreCase));
        _shutdownLaunchRequested = args.Any(argument => string.Equals(argument, "--shutdown", StringComparison.OrdinalIgnoreCase));

        // A startup launch exits when autostart has been switched off in Task Manager.
        if (_startupLaunchRequested && !AutoStartService.IsApprovedForStartupLaunch())
        {
            StartupTrace.Mark("autostart is switched off in Task Manager, exiting");
            return 0;
        }

        var handledBySingleInstance = false;
        // Step takes an action, so the result is passed out through the captured local.
        StartupTrace.Step("SingleInstanceGuard", () => handledBySingleInstance = InitializeSingleInstanceGuard());
        if (handledBySingleInstance)
        {
            StartupTrace.Mark("handed over to the running instance, exiting");
            return 0;
        }

        // --shutdown only asks a running instance to quit; with none running it starts nothing.
        if (_shutdownLaunchRequested)
        {
            StartupTrace.Mark("no running instance to shut down, exiting");
            return 0;
        }

        var redirected = false;
        StartupTrace.Step("DecideRedirection", () => redirected = DecideRedirection());
        if (!redirected)
        {
            StartupTrace.Mark("Application.Start ...");
            // Start blocks for the life of the app; the callback runs on the new UI thread.
            Application.Start(p =>
            {
                // Installing the dispatcher context makes awaits inside App resume on the UI
                // thread.
                var context = new DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread());
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);

                StartupTrace.Mark("App ctor ...");
                _ = new App();
                StartupTrace.Mark("App ctor ok");
            });
            StartupTrace.Mark("Application.Start returned");
        }
        return 0;
    }

    /// <summary>
    /// Returns true when another instance is primary and this process should exit. For a secondary,
    /// --shutdown asks the primary to quit, --startup sends nothing, and a plain launch asks it to
    /// activate.
    /// </summary>
    private static bool InitializeSingleInstanceGuard()
    {
        if (_usePreviewInstance)
            return false;

        _singleInstanceService = new SingleInstanceService();
        if (_singleInstanceService.IsPrimaryInstance)
        {
            // Only the primary subscribes; these events can fire before App exists, which is why
            // the handlers only set flags.
            _singleInstanceService.ActivationRequested += OnSingleInstanceActivationRequested;
            _singleInstanceService.ShutdownRequested += OnSingleInstanceShutdownRequested;
            return false;
        }

        try
        {
            // A shutdown request takes priority; a startup launch exits without
            // signalling the running instance.
            if (_shutdownLaunchRequested)
            {
                _singleInstanceService.SignalPrimaryShutdown();
            }
            else if (!_startupLaunchRequested)
            {
                _singleInstanceService.SignalPrimaryInstance();
            }
        }
        finally
        {
            // Runs even if signalling throws, so a secondary never keeps the service.
            _singleInstanceService.Dispose();
            _singleInstanceService = null;
        }

        return true;
    }

    /// <summary>
    /// Returns true when another process owns the key and this launch was redirected to it.
    /// </summary>
    private static bool DecideRedirection()
    {
        if (_usePreviewInstance)
            return false;

        var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        var keyInstance = AppInstance.FindOrRegisterForKey(AppInstanceKey);

        if (keyInstance.IsCurrent)
        {
            keyInstance.Activated += OnActivated;
            return false;
        }

        RedirectActivationTo(activationArgs, keyInstance);
        return true;
    }

    private static void RedirectActivationTo(AppActivationArguments activationArguments, AppInstance keyInstance)
    {
        // Manual-reset, initially unsignalled, unnamed event used only to end the wait below.
        _redirectEventHandle = CreateEvent(IntPtr.Zero, true, false, null);

        // The redirect runs on a pool thread while the STA main thread waits in
        // CoWaitForMultipleObjects instead of blocking on the task.
        Task.Run(() =>
        {
            try
            {
                keyInstance.RedirectActivationToAsync(activationArguments).AsTask().Wait();
            }
            finally
            {
                // Set in finally so the wait below ends even if the redirect fails.
                SetEvent(_redirectEventHandle);
            }
        });

        // Flags 0 and an infinite timeout: waits until the event is set.
        CoWaitForMultipleObjects(0, uint.MaxValue, 1, [_redirectEventHandle], out _);

        try
        {
            // Brings the owning instance's window forward; any failure, such as the process having
            // exited, is ignored.
            using var process = Process.GetProcessById((int)keyInstance.ProcessId);
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                SetForegroundWindow(process.MainWindowHandle);
            }
        }
        catch
        {
        }
    }

    private static IntPtr _redirectEventHandle = IntPtr.Zero;

    /// <summary>
    /// Raised in the key owner for redirected activations; these are dropped while
    /// Application.Current is not yet an App.
    /// </summary>
    private static void OnActivated(object? sender, AppActivationArguments activationArguments)
    {
        if (Application.Current is App app)
        {
            app.HandleActivatedArguments(activationArguments);
        }
    }

    private static void OnSingleInstanceActivationRequested()
    {
        lock (SingleInstanceSignalLock)
        {
            // Shutdown wins: never resurrect a window for an instance that was asked
            // to quit in the same breath.
            if (_pendingSingleInstanceShutdown)
                return;

            _pendingSingleInstanceActivation = true;
        }

        TryDispatchPendingSingleInstanceSignals();
    }

    private static void OnSingleInstanceShutdownRequested()
    {
        lock (SingleInstanceSignalLock)
        {
            _pendingSingleInstanceShutdown = true;
            // A pending activation is cancelled so a later flush reports shutdown alone.
            _pendingSingleInstanceActivation = false;
        }

        TryDispatchPendingSingleInstanceSignals();
    }

    private static void TryDispatchPendingSingleInstanceSignals()
    {
        if (Application.Current is App app)
        {
            FlushPendingSingleInstanceSignals(app);
        }
    }

    /// <summary>
    /// Takes a snapshot of both flags and clears them under the lock, then calls App outside the
    /// lock. With both flags set, only the shutdown call is made. With only activation set, App
    /// gets requestShutdown false. With neither set, nothing is called.
    /// </summary>
    internal static void FlushPendingSingleInstanceSignals(App app)
    {
        var shutdownRequested = false;
        var activationRequested = false;

        lock (SingleInstanceSignalLock)
        {
            shutdownRequested = _pendingSingleInstanceShutdown;
            activationRequested = _pendingSingleInstanceActivation && !shutdownRequested;
            _pendingSingleInstanceShutdown = false;
            _pendingSingleInstanceActivation = false;
        }

        if (shutdownRequested)
        {
            app.HandlePrimaryInstanceSignal(requestShutdown: true);
            return;
        }

        if (activationRequested)
        {
            app.HandlePrimaryInstanceSignal(requestShutdown: false);
        }
    }
}
