using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using VirtualDeskManager.Core.Diagnostics;

using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Messaging;

/// <summary>
/// Runs a dedicated Windows message loop on an APARTMENTTHREADED thread and
/// provides safe same-thread invocation.
/// </summary>
public sealed class Win32MessageLoop : IDisposable
{
    /// <summary>
    /// The Win32 message identifier reserved for marshalled invocation.
    /// </summary>
    public const uint WM_INVOKE = 0x8001;

    private static readonly TimeSpan InvokeTimeout = TimeSpan.FromSeconds(5);

    private readonly IAppLogger _logger;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly ConcurrentQueue<WorkItem> _queue = new();
    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot collect it while native code
    /// still calls it through the window class.
    /// </summary>
    private readonly User32.WndProcDelegate _wndProc;
    /// <summary>
    /// A unique class name per instance lets several loops register their classes in one process
    /// without colliding.
    /// </summary>
    private readonly string _className = "VirtualDeskManager_MessageWindow_" + Guid.NewGuid().ToString("N");

    private nint _hwnd;
    private nint _instance;
    private Exception? _startupError;
    private volatile bool _disposed;

    /// <summary>
    /// Creates the message loop and waits until its window exists.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The window or its class could not be created.
    /// </exception>
    /// <param name="logger">An optional logger used for native API errors.</param>
    public Win32MessageLoop(IAppLogger? logger = null)
    {
        _logger = logger ?? NullAppLogger.Instance;
        _wndProc = WndProc;

        _thread = new Thread(ThreadMain)
        {
            Name = "VirtualDeskManager.MessageLoop",
            IsBackground = true
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        // The constructor blocks until the thread has either created the window or recorded why it
        // could not.
        _ready.Wait();
        if (_startupError is not null)
        {
            // Rethrows on the caller's thread with the original stack trace kept.
            ExceptionDispatchInfo.Capture(_startupError).Throw();
        }
    }

    /// <summary>
    /// The native handle of the message window.
    /// </summary>
    public nint Handle => _hwnd;

    /// <summary>
    /// <see langword="true" /> while the message window exists.
    /// </summary>
    public bool IsRunning => !_disposed && _hwnd != 0;

    /// <summary>
    /// Raised on the message loop thread for every received message the
    /// default window procedure handles itself.
    /// </summary>
    public event EventHandler<Win32Message>? MessageReceived;

    /// <summary>
    /// Invokes the action on the message loop thread and blocks until it completed.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the message loop is not running or the work item could not be posted.
    /// </exception>
    /// <exception cref="TimeoutException">
    /// Thrown when the message loop did not answer in time.
    /// </exception>
    /// <param name="action">The action to invoke.</param>
    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Running inline on the loop thread avoids a deadlock, since waiting for a message this
        // same thread must pump would never end.
        if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId)
        {
            action();
            return;
        }

        if (_disposed || _hwnd == 0)
        {
            throw new InvalidOperationException("The Win32 message loop is not running.");
        }

        var item = new WorkItem(action);
        // The item is queued before posting so that when the message arrives, the drain already
        // finds it.
        _queue.Enqueue(item);

        if (!User32.PostMessage(_hwnd, WM_INVOKE, 0, 0))
        {
            // The item stays in the queue after a failed post, so it is cancelled rather than
            // disposed: a later drain skips its action and its Set still has a live event.
            item.Cancel();
            throw new InvalidOperationException("The work item could not be posted to the message loop.");
        }

        // After a timeout the item is still queued and may run later; it is not disposed here, so
        // its late Set still has a live event.
        if (!item.Completed.Wait(InvokeTimeout))
        {
            throw new TimeoutException("The Win32 message loop did not answer in time.");
        }

        var error = item.Error;
        item.Dispose();
        if (error is not null)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    /// <summary>
    /// Invokes the function on the message loop thread and returns its result.
    /// </summary>
    /// <typeparam name="T">The result type.</typeparam>
    /// <param name="function">The function to invoke.</param>
    public T Invoke<T>(Func<T> function)
    {
        ArgumentNullException.ThrowIfNull(function);

        var result = default(T);
        // The lambda writes into the captured local, which Invoke has fully set by the time it
        // returns normally.
        Invoke(() => result = function());
        return result!;
    }

    private void ThreadMain()
    {
        try
        {
            _instance = Kernel32.GetModuleHandle(null);

            WNDCLASSEX cls = new()
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = _wndProc,
                hInstance = _instance,
                lpszClassName = _className
            };

            if (User32.RegisterClassEx(ref cls) == 0)
            {
                throw new InvalidOperationException(
                    $"RegisterClassEx failed (error {Marshal.GetLastWin32Error()}).");
            }

            // A hidden top-level window rather than a message-only one (HWND_MESSAGE): it is never
            // shown, and it still receives the broadcasts (WM_DISPLAYCHANGE, WM_POWERBROADCAST)
            // that the window layouts listen for.
            _hwnd = User32.CreateWindowEx(
                0,
                _className,
                "VirtualDeskManager",
                0,
                0, 0, 0, 0,
                0,
                0,
                _instance,
                0);

            if (_hwnd == 0)
            {
                throw new InvalidOperationException(
                    $"CreateWindowEx failed (error {Marshal.GetLastWin32Error()}).");
            }
        }
        catch (Exception exception)
        {
            _startupError = exception;
            // Signal even on failure, or the waiting constructor would block forever.
            _ready.Set();
            return;
        }

        _ready.Set();

        int result;
        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
        while ((result = User32.GetMessage(out var message, 0, 0, 0)) != 0 && result != -1)
        {
            User32.TranslateMessage(ref message);
            User32.DispatchMessage(ref message);
        }

        Cleanup();
    }

    private void Cleanup()
    {
        try
        {
            if (_hwnd != 0)
            {
                User32.DestroyWindow(_hwnd);
                _hwnd = 0;
            }

            User32.UnregisterClass(_className, _instance);
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", "Cleanup"));
        }

        // Items queued after the window is gone still run here, so waiters on them are released
        // instead of timing out.
        DrainQueue();
    }

    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_INVOKE)
        {
            // One posted message may find several items queued, so all of them are run.
            DrainQueue();
            return 0;
        }

        if (msg == NativeConstants.WM_DESTROY)
        {
            // Clearing the handle first makes IsRunning false and stops new Invoke calls from
            // posting to a dying window.
            _hwnd = 0;
            User32.PostQuitMessage(0);
            return 0;
        }

        try
        {
            MessageReceived?.Invoke(this, new Win32Message(hwnd, msg, wParam, lParam));
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Message", msg));
        }

        // Every message other than WM_INVOKE and WM_DESTROY goes on to the default procedure,
        // which destroys the window on WM_CLOSE.
        return User32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void DrainQueue()
    {
        while (_queue.TryDequeue(out var item))
        {
            item.Run();
        }
    }

    /// <summary>
    /// Stops the message loop and releases the native window.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var hwnd = _hwnd;
        if (hwnd != 0)
        {
            // WM_CLOSE leads to WM_DESTROY, which posts the quit message that ends the loop on its
            // own thread.
            User32.PostMessage(hwnd, NativeConstants.WM_CLOSE, 0, 0);
        }

        // The thread is a background thread, so if it hangs here it does not keep the process
        // alive.
        if (!_thread.Join(TimeSpan.FromSeconds(3)))
        {
            _logger.Warn("NativeApiError", "The message loop thread did not stop within three seconds.");
        }

        _ready.Dispose();
    }

    private sealed class WorkItem : IDisposable
    {
        private readonly Action _action;
        private volatile bool _cancelled;

        public WorkItem(Action action)
        {
            _action = action;
        }

        public ManualResetEventSlim Completed { get; } = new(false);

        public Exception? Error { get; private set; }

        public void Cancel() => _cancelled = true;

        public void Run()
        {
            try
            {
                if (!_cancelled) _action();
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                Completed.Set();
            }
        }

        public void Dispose()
        {
            Completed.Dispose();
        }
    }
}
