/*
 * Keeps one copy of the app running across all sessions through a named mutex, and lets later
 * copies signal the first through two named auto-reset events. The constructor decides
 * IsPrimaryInstance. Only the primary registers thread-pool waits, which raise ActivationRequested
 * or ShutdownRequested whenever another process sets the matching event. A secondary instance
 * calls SignalPrimaryInstance or SignalPrimaryShutdown instead. Handlers run on a thread-pool
 * thread, not on the thread that built the service.
 */
namespace windows_clementine.Services;

internal sealed class SingleInstanceService : IDisposable
{
    private const string MutexName = @"Global\Clementine.SingleInstance";
    private const string ActivationEventName = @"Global\Clementine.SingleInstance.Activate";
    private const string ShutdownEventName = @"Global\Clementine.SingleInstance.Shutdown";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activationEvent;
    private readonly EventWaitHandle _shutdownEvent;
    private readonly RegisteredWaitHandle? _activationWaitHandle;
    private readonly RegisteredWaitHandle? _shutdownWaitHandle;
    private bool _disposed;

    public SingleInstanceService()
    {
        // createdNew is true only for the process that created the mutex, and with initiallyOwned
        // that process also holds it until Dispose; a later process opens the existing mutex
        // without owning it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        IsPrimaryInstance = createdNew;

        // Auto-reset means each Set releases one wait and the event resets itself, so one signal
        // yields one callback.
        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        _shutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShutdownEventName);

        if (IsPrimaryInstance)
        {
            // executeOnlyOnce false keeps the wait registered after each callback, so repeated
            // signals each raise the event; passing this as state lets the lambda stay static.
            _activationWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                _activationEvent,
                static (state, _) => ((SingleInstanceService)state!).OnActivationRequested(),
                this,
                Timeout.Infinite,
                executeOnlyOnce: false);
            _shutdownWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                _shutdownEvent,
                static (state, _) => ((SingleInstanceService)state!).OnShutdownRequested(),
                this,
                Timeout.Infinite,
                executeOnlyOnce: false);
        }
    }

    public bool IsPrimaryInstance { get; }

    public event Action? ActivationRequested;

    public event Action? ShutdownRequested;

    public void SignalPrimaryInstance()
    {
        ThrowIfDisposed();

        try
        {
            _activationEvent.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void SignalPrimaryShutdown()
    {
        ThrowIfDisposed();

        try
        {
            _shutdownEvent.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Waits are unregistered before the events are disposed; a callback already queued still
        // checks _disposed and returns without raising anything.
        _activationWaitHandle?.Unregister(null);
        _shutdownWaitHandle?.Unregister(null);
        _activationEvent.Dispose();
        _shutdownEvent.Dispose();

        if (IsPrimaryInstance)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, for example when Dispose runs on another thread than the constructor;
                // swallowing it lets the handle still be closed.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        _mutex.Dispose();
    }

    private void OnActivationRequested()
    {
        if (_disposed)
        {
            return;
        }

        ActivationRequested?.Invoke();
    }

    private void OnShutdownRequested()
    {
        if (_disposed)
        {
            return;
        }

        ShutdownRequested?.Invoke();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
