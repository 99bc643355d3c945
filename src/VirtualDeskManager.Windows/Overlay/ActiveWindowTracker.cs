using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Overlay;

/// <summary>
/// Watches the foreground window and reports where its title bar is, via <c>SetWinEvent</c> hooks.
///
/// Both hooks are installed out of context on the message-loop thread and skip events from this
/// process. After starting, the position is re-measured a few more times on a short settle schedule.
/// </summary>
public sealed class ActiveWindowTracker : IActiveWindowTracker, IDisposable
{
    /// <summary>
    /// Delays, in milliseconds after start, at which the anchor is measured again.
    /// </summary>
    private static readonly int[] SettleDelays = [250, 750, 1500, 3000];

    private const uint EventSystemMoveSizeStart = 0x000A;
    private const uint EventObjectReorder = 0x8004;
    private const uint WinEventSkipOwnProcess = 0x0002;

    private readonly Win32MessageLoop _loop;
    private readonly IWindowManager _windows;
    private readonly IAppLogger _logger;
    /// <summary>
    /// The delegate is held in a field so the garbage collector keeps it alive for as long as
    /// native code may call it through the hooks.
    /// </summary>
    private readonly User32.WinEventProcDelegate _callback;
    private readonly uint _ownProcessId;
    private readonly object _gate = new();
    private readonly List<System.Threading.Timer> _settleTimers = [];
    private nint _locationHook;
    private nint _foregroundHook;
    private TitleBarAnchor? _lastAnchor;
    private nint _lastTrackedWindow;
    private bool _hasPublished;
    private bool _disposed;

    /// <summary>
    /// Badge size in percent; used to compute the free caption width the badge needs.
    /// </summary>
    public int SizePercent { get; set; } = 100;

    public ActiveWindowTracker(
        Win32MessageLoop loop,
        IWindowManager windows,
        uint ownProcessId,
        IAppLogger? logger = null)
    {
        _loop = loop;
        _windows = windows;
        _ownProcessId = ownProcessId;
        _logger = logger ?? NullAppLogger.Instance;
        _callback = OnWinEvent;
    }

    public bool IsRunning => _locationHook != 0 || _foregroundHook != 0;

    public int ExtraOffset { get; set; }

    /// <inheritdoc />
    public nint LastTrackedWindow
    {
        get
        {
            lock (_gate)
            {
                return _lastTrackedWindow;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler<TitleBarAnchorEventArgs>? AnchorChanged;

    public void Start()
    {
        // Start is a no-op once disposed or while either hook is installed, so a second call never
        // installs duplicate hooks.
        if (_disposed || IsRunning) return;

        // The hooks are installed on the message-loop thread because out-of-context WinEvent
        // callbacks are delivered to the thread that set them, and that thread must pump messages.
        _loop.Invoke(() =>
        {
            // Everything from the start of a move or resize up to location changes.
            _locationHook = User32.SetWinEventHook(
                EventSystemMoveSizeStart, User32.EVENT_OBJECT_LOCATIONCHANGE, 0, _callback,
                0, 0, WinEventSkipOwnProcess);

            _foregroundHook = User32.SetWinEventHook(
                User32.EVENT_SYSTEM_FOREGROUND, User32.EVENT_SYSTEM_FOREGROUND, 0, _callback,
                0, 0, WinEventSkipOwnProcess);
        });
        // Both hooks may fail; if at least one was installed the tracker counts as running and
        // carries on with what it has.
        if (!IsRunning)
        {
            _logger.Warn("TitleBarTrackerUnavailable",
                "The window could not be tracked; the title bar button stays hidden.");
            return;
        }

        _logger.Info("TitleBarTrackerStarted");
        // An initial measurement is published right away, without waiting for the first window
        // event.
        Refresh();
        ScheduleSettleRefreshes();
    }

    /// <summary>
    /// Re-measures once at each of the <see cref="SettleDelays"/>.
    /// </summary>
    private void ScheduleSettleRefreshes()
    {
        lock (_gate)
        {
            foreach (int delay in SettleDelays)
            {
                // Each timer fires once, because its period is Timeout.Infinite. It runs on a
                // thread-pool thread, so Refresh can run alongside the hook callback, and
                // Publish's lock covers that.
                var timer = new System.Threading.Timer(_ =>
                {
                    if (!_disposed && IsRunning) Refresh();
                }, null, delay, Timeout.Infinite);
                _settleTimers.Add(timer);
            }
        }
    }

    private void CancelSettleRefreshes()
    {
        lock (_gate)
        {
            foreach (var timer in _settleTimers) timer.Dispose();
            _settleTimers.Clear();
        }
    }

    public void Stop()
    {
        // Pending settle timers are cancelled before the hooks go, so a late timer cannot publish
        // again after the null anchor below.
        CancelSettleRefreshes();
        if (!IsRunning) return;

        try
        {
            _loop.Invoke(() =>
            {
                if (_locationHook != 0) { User32.UnhookWinEvent(_locationHook); _locationHook = 0; }
                if (_foregroundHook != 0) { User32.UnhookWinEvent(_foregroundHook); _foregroundHook = 0; }
            });
        }
        catch (Exception ex)
        {
            // The tracker still counts as stopped; never propagate out of Dispose.
            _logger.Error("NativeApiError", ex, ("Where", "Stop"));
            _locationHook = 0;
            _foregroundHook = 0;
        }

        // Publishing null tells subscribers to hide the button; it only raises the event if the
        // last anchor was not already null.
        Publish(null);
        _logger.Info("TitleBarTrackerStopped");
    }

    /// <summary>
    /// Re-measures against the current foreground window and always republishes the result.
    /// </summary>
    public void Refresh() => Publish(ComputeForForegroundWindow(), force: true);

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild,
        uint eventThread, uint eventTime)
    {
        // A reorder event is handled before the filters below, because it may be reported for a
        // child object or a window other than the foreground one.
        if (eventType == EventObjectReorder)
        {
            Publish(ComputeForForegroundWindow());
            return;
        }

        // Only events about the foreground window itself count.
        if (idObject != User32.OBJID_WINDOW || idChild != User32.CHILDID_SELF) return;
        // A zero handle is let through and leads to a re-measure of whatever window is in the
        // foreground now.
        if (hwnd != 0 && hwnd != User32.GetForegroundWindow()) return;

        Publish(ComputeForForegroundWindow());
    }

    /// <summary>
    /// Computes the anchor for the foreground window: the free caption width is measured with
    /// <see cref="CaptionProbe"/>, falling back to the DWM caption button bounds.
    /// </summary>
    private TitleBarAnchor? ComputeForForegroundWindow()
    {
        try
        {
            nint hwnd = _windows.GetForegroundWindow();
            if (hwnd == 0 || !User32.IsWindowVisible(hwnd) || User32.IsIconic(hwnd))
            {
                _logger.Trace("TitleBarAnchorSkipped", ("Window", hwnd), ("Reason", "not a visible window"));
                return null;
            }

            if (_windows.GetWindowProcessId(hwnd) == _ownProcessId)
            {
                _logger.Trace("TitleBarAnchorSkipped", ("Window", hwnd), ("Reason", "our own window"));
                return null;
            }

            if (!TryGetTitleBar(hwnd, out var titleBar))
            {
                _logger.Trace("TitleBarAnchorSkipped", ("Window", hwnd), ("Reason", "no visible caption"));
                return null;
            }

            // The room the badge needs, sized from the caption height and the badge size.
            int requiredFreeWidth = TitleBarLayout.ComputeRequiredFreeWidth(titleBar.Height, SizePercent);

            // The gap right of the free caption band, read from the window itself; the DWM caption
            // button bounds are only the fallback for a window that did not answer the probe.
            int? measured = CaptionProbe.MeasureReservedRight(hwnd, titleBar, requiredFreeWidth);
            // Either source may be null; the null is passed on to TitleBarLayout.Compute as it is.
            int? reservedRight = measured ?? Dwmapi.TryGetCaptionButtonsWidth(hwnd);
            return TitleBarLayout.Compute(hwnd, titleBar, _windows.IsAlwaysOnTop(hwnd), ExtraOffset, reservedRight,
                SizePercent);
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", "ComputeForForegroundWindow"));
            return null;
        }
    }

    /// <summary>
    /// Title bar rectangle from <c>TITLEBARINFO.rcTitleBar</c>; <c>false</c> when the window has no
    /// visible, non-empty one.
    /// </summary>
    private static bool TryGetTitleBar(nint hwnd, out WindowBounds titleBar)
    {
        titleBar = WindowBounds.Empty;

        // GetTitleBarInfo needs cbSize set to the struct size, and rgstate is allocated with the
        // six elements the native struct holds.
        var info = new TITLEBARINFO { cbSize = (uint)Marshal.SizeOf<TITLEBARINFO>(), rgstate = new uint[6] };
        if (!User32.GetTitleBarInfo(hwnd, ref info)) return false;

        // rgstate[0] describes the title bar as a whole; if it is invisible, the window gets no
        // anchor.
        if ((info.rgstate[0] & User32.STATE_SYSTEM_INVISIBLE) != 0) return false;

        RECT caption = info.rcTitleBar;
        titleBar = new WindowBounds(caption.Left, caption.Top, caption.Width, caption.Height);
        return !titleBar.IsEmpty;
    }

    /// <summary>
    /// Raises <see cref="AnchorChanged"/> only when the anchor changed, unless forced. An anchor on a
    /// topmost window is always republished.
    /// </summary>
    private void Publish(TitleBarAnchor? anchor, bool force = false)
    {
        lock (_gate)
        {
            // Once the hooks are gone only the null anchor goes out, so a settle refresh still
            // running when Stop came cannot show the button again after it.
            if (anchor is not null && !IsRunning) return;
            // A topmost anchor bypasses the equality check, so an unchanged topmost position is
            // still pushed to subscribers.
            bool invalidateTopmost = anchor is { IsTopMost: true };
            // Until the first publish, even a null anchor is raised, so subscribers always receive
            // an initial state.
            if (!force && !invalidateTopmost && _hasPublished && Nullable.Equals(_lastAnchor, anchor)) return;
            _lastAnchor = anchor;
            if (anchor is { } shown) _lastTrackedWindow = shown.Handle;
            _hasPublished = true;
        }

        try
        {
            _logger.Debug("TitleBarAnchorPublished",
                ("Window", anchor?.Handle ?? 0), ("Shown", anchor.HasValue), ("Forced", force));
            // Subscribers are invoked outside the lock so a slow or re-entrant handler cannot
            // block the hook or timer threads.
            AnchorChanged?.Invoke(this, new TitleBarAnchorEventArgs(anchor));
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", "Publish"));
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        // The flag is set only after Stop, so settle timers that are already running can still see
        // it as false for a moment; Publish drops what they measure, since the hooks are gone.
        _disposed = true;
    }
}
