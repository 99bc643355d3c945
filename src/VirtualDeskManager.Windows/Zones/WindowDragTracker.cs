using System;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Zones;

/// <summary>
/// Reports when the user starts and finishes dragging a window.
///
/// A zone list has to act while the window is being dragged, not when it is
/// dropped: the overlay appears under the cursor as it moves and the snap
/// happens on mouse-up. Windows tells processes about this through two event
/// constants, <see cref="NativeConstants.EVENT_SYSTEM_MOVESIZESTART"/> when the
/// drag begins and <see cref="NativeConstants.EVENT_SYSTEM_MOVESIZEEND"/> when it
/// ends, which is what this class listens for.
///
/// The hook is owned by the UI thread: <see cref="Win32MessageLoop"/> gives it a
/// running message pump, which is what makes it possible to unhook on the same
/// thread. Both callbacks are forwarded to whoever subscribed so that the zone
/// logic itself stays free of native code.
/// </summary>
public sealed class WindowDragTracker : IDisposable
{
    /// <summary>
    /// The loop is kept so that install and removal of the hook both run on the thread that owns
    /// it.
    /// </summary>
    private readonly Win32MessageLoop _loop;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Held in a field so the garbage collector cannot reclaim the delegate while native code still
    /// calls it.
    /// </summary>
    private readonly User32.WinEventProcDelegate _callback;

    private nint _hook;
    private bool _disposed;

    public WindowDragTracker(Win32MessageLoop loop, IAppLogger? logger = null)
    {
        _loop = loop;
        _logger = logger ?? NullAppLogger.Instance;

        // One delegate instance for the whole lifetime: the delegate has to stay
        // rooted while the hook is installed, and a single field makes that
        // obvious.
        _callback = OnWinEvent;
    }

    /// <summary>Raised with the handle of the window when the drag begins.</summary>
    public event EventHandler<nint>? DragStarted;

    /// <summary>Raised with the handle of the window when the drag ends.</summary>
    public event EventHandler<nint>? DragEnded;

    /// <summary>True once the native hook has been installed.</summary>
    public bool IsRunning => _hook != 0;

    /// <summary>
    /// Installs the hook. The install happens on the UI thread; if the loop
    /// cannot be reached the tracker simply stays off and logs why.
    /// </summary>
    public void Start()
    {
        // Start after Dispose is a no-op, and a second Start never installs a second hook.
        if (_disposed || IsRunning)
        {
            return;
        }

        try
        {
            _loop.Invoke(() =>
            {
                // OUTOFCONTEXT: the callback runs in this process, on the thread that
                // called SetWinEventHook, which is the UI thread. SKIPOWNPROCESS
                // keeps windows of this very process - the settings window, the zone
                // overlay - out of the stream: the drag of one of our own windows is
                // not a drag of a user window.
                _hook = User32.SetWinEventHook(
                    NativeConstants.EVENT_SYSTEM_MOVESIZESTART,
                    NativeConstants.EVENT_SYSTEM_MOVESIZEEND,
                    hmodWinEventProc: 0,
                    _callback,
                    processId: 0,
                    threadId: 0,
                    NativeConstants.WINEVENT_OUTOFCONTEXT | NativeConstants.WINEVENT_SKIPOWNPROCESS);
            });
        }
        catch (Exception ex)
        {
            // The loop is gone, as in Stop; the tracker stays off and says so below.
            _logger.Error("NativeApiError", ex, ("Where", nameof(Start)));
        }

        // SetWinEventHook returns zero on failure, so IsRunning after the invoke is the only
        // success signal.
        if (IsRunning)
        {
            _logger.Info("ZoneDragTrackerStarted");
        }
        else
        {
            _logger.Warn("ZoneDragTrackerUnavailable", "No se ha podido vigilar el arrastre de ventanas.");
        }
    }

    public void Stop()
    {
        // Stop on a tracker that never started, or already stopped, does nothing and does not
        // touch the loop.
        if (!IsRunning)
        {
            return;
        }

        try
        {
            _loop.Invoke(() =>
            {
                // Re-checked on the loop thread, so two Stop calls that both passed the outer
                // check unhook only once.
                if (_hook != 0)
                {
                    User32.UnhookWinEvent(_hook);
                    _hook = 0;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(Stop)));

            // The loop said it is gone; the hook dies with its thread either way.
            _hook = 0;
        }
    }

    private void OnWinEvent(
        nint hook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint eventThread,
        uint eventTime)
    {
        // Only the window itself: child objects, menus and cursors raise the same
        // events and would otherwise start a drag on every menu opened.
        if (hwnd == 0 || idObject != NativeConstants.OBJID_WINDOW || idChild != NativeConstants.CHILDID_SELF)
        {
            return;
        }

        // The hook covers only the start and end events, so any other event type is simply
        // ignored.
        if (eventType == NativeConstants.EVENT_SYSTEM_MOVESIZESTART)
        {
            DragStarted?.Invoke(this, hwnd);
        }
        else if (eventType == NativeConstants.EVENT_SYSTEM_MOVESIZEEND)
        {
            DragEnded?.Invoke(this, hwnd);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop so a Start racing with disposal cannot reinstall the hook.
        _disposed = true;
        Stop();
    }
}
