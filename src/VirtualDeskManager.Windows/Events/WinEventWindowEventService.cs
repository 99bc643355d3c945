using System.Runtime.InteropServices;
using System.Threading.Channels;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Events;

using static VirtualDeskManager.Windows.Native.User32;

/// <summary>
/// Windows implementation of <see cref="IWindowEventService"/>, driven by Win32 WinEvents.
///
/// <para>The callback does the minimum — it decodes the event and queues it — because the pump
/// thread is shared with message delivery and an exception escaping the callback would be
/// swallowed, leaving the application deaf without ever reporting why. All real work (inspecting
/// the window, raising <see cref="WindowCreated"/>) happens on an ordinary thread-pool thread fed
/// by a bounded channel, so a burst of windows opening cannot fill the pump's queue.</para>
/// </summary>
public sealed class WinEventWindowEventService : IWindowEventService
{
    /// <summary>
    /// A launcher, installer or a single application frequently creates, destroys and re-creates
    /// the same window within a few milliseconds. Acting on each of those would let a rule fire
    /// several times for what the user perceives as one window opening.
    /// </summary>
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(200);

    /// <summary>Bounded so a flood of events cannot grow without limit while we are paused elsewhere.</summary>
    private const int ChannelCapacity = 2048;

    /// <summary>Upper bound on remembered handles; beyond it the dedup table is rebuilt from recent events only.</summary>
    private const int MaxTrackedWindows = 1024;

    private readonly Win32MessageLoop _loop;
    private readonly IWindowManager _windows;
    private readonly IAppLogger _logger;
    private readonly WinEventProcDelegate _callback;
    private readonly Channel<PendingEvent> _channel;
    private readonly Dictionary<(nint Handle, WindowEventKind Kind), DateTimeOffset> _lastSeen = [];
    private readonly object _gate = new();

    private nint _objectHook;
    private nint _foregroundHook;
    private CancellationTokenSource? _cancellation;
    private Task? _worker;
    private bool _disposed;

    public WinEventWindowEventService(Win32MessageLoop loop, IWindowManager windows, IAppLogger? logger = null)
    {
        _loop = loop;
        _windows = windows;
        _logger = logger ?? NullAppLogger.Instance;
        _callback = OnWinEvent;
        // With DropOldest, a flood keeps the newest events and never blocks the pump thread.
        // TryWrite on a bounded channel in this mode always succeeds while the writer is open.
        _channel = Channel.CreateBounded<PendingEvent>(new BoundedChannelOptions(ChannelCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
    }

    public event EventHandler<WindowDetectedEventArgs>? WindowCreated;
    public event EventHandler<WindowDetectedEventArgs>? WindowShown;
    public event EventHandler<WindowDetectedEventArgs>? ForegroundWindowChanged;
    public event EventHandler<WindowDetectedEventArgs>? WindowDestroyed;

    public bool IsRunning => _objectHook != 0 || _foregroundHook != 0;

    public void Start()
    {
        if (_disposed || IsRunning)
        {
            return;
        }

        _cancellation = new CancellationTokenSource();
        // The worker starts before the hooks so that nothing queued by the first callback waits
        // unread.
        _worker = Task.Run(() => ProcessAsync(_cancellation.Token));

        int lastError = 0;
        _loop.Invoke(() =>
        {
            // One hook covers the contiguous event range from ObjectCreate to ObjectShow.
            // ObjectDestroy is still mapped in the callback, but only if it falls inside that
            // range.
            _objectHook = SetWinEventHook(
                (uint)NativeEvent.ObjectCreate,
                (uint)NativeEvent.ObjectShow,
                nint.Zero,
                _callback,
                processId: 0u,
                threadId: 0u,
                flags: WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);

            _foregroundHook = SetWinEventHook(
                (uint)NativeEvent.SystemForeground,
                (uint)NativeEvent.SystemForeground,
                nint.Zero,
                _callback,
                processId: 0u,
                threadId: 0u,
                flags: WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);

            // The error is captured on the pump thread at once, because the last-error value
            // belongs to the thread that made the call.
            if (_objectHook == 0 || _foregroundHook == 0)
            {
                lastError = Marshal.GetLastWin32Error();
            }
        });

        // Because IsRunning is an OR, one hook installing on its own counts as started and logs no
        // error.
        if (!IsRunning)
        {
            _logger.Error("NativeApiError",
                "SetWinEventHook failed; automatic rules will not react to new windows.",
                ("Error", lastError));
            // The worker started above ends again, so a retried Start is the channel's only reader.
            _cancellation.Cancel();
            _cancellation.Dispose();
            _cancellation = null;
            _worker = null;
            return;
        }

        _logger.Info("WindowEventServiceStarted");
    }

    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        try
        {
            _loop.Invoke(() =>
            {
                if (_objectHook != 0)
                {
                    UnhookWinEvent(_objectHook);
                    _objectHook = 0;
                }
                if (_foregroundHook != 0)
                {
                    UnhookWinEvent(_foregroundHook);
                    _foregroundHook = 0;
                }
            });
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", nameof(Stop)));
            _objectHook = 0;
            _foregroundHook = 0;
        }

        try
        {
            _cancellation?.Cancel();
            // The wait is bounded at two seconds, so a handler that hangs cannot block Stop for
            // ever. After that the worker is simply abandoned.
            _worker?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // Cancellation is expected; anything else was already logged as it happened.
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            _worker = null;
        }

        lock (_gate)
        {
            // After a restart, old timestamps would otherwise suppress the first events for
            // windows seen before the stop.
            _lastSeen.Clear();
        }

        _logger.Info("WindowEventServiceStopped");
    }

    /// <remarks>Runs synchronously on the pump thread; it only decodes the event and queues it.</remarks>
    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime)
    {
        // Container events (idObject != OBJID_WINDOW) and child-object events name visuals or
        // items inside a window rather than the window itself; only the window matters here.
        if (hwnd == 0 || idObject != OBJID_WINDOW || idChild != CHILDID_SELF)
        {
            return;
        }

        WindowEventKind kind;
        switch (eventType)
        {
            case (uint)NativeEvent.ObjectCreate:
                kind = WindowEventKind.Created;
                break;
            case (uint)NativeEvent.ObjectShow:
                kind = WindowEventKind.Shown;
                break;
            case (uint)NativeEvent.ObjectDestroy:
                kind = WindowEventKind.Destroyed;
                break;
            case (uint)NativeEvent.SystemForeground:
                kind = WindowEventKind.ForegroundChanged;
                break;
            default:
                return;
        }

        _channel.Writer.TryWrite(new PendingEvent(hwnd, kind));
    }

    private async Task ProcessAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The worker drains every item ready before awaiting again. The loop ends when the
            // writer completes or the token is cancelled.
            while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (_channel.Reader.TryRead(out var pending))
                {
                    Process(pending);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", nameof(ProcessAsync)));
        }
    }

    private void Process(PendingEvent pending)
    {
        // Duplicates are checked per handle and per kind together, so a Shown event that follows a
        // Created event for the same window within 200 ms is still delivered.
        if (IsDuplicate(pending))
        {
            return;
        }

        if (pending.Kind == WindowEventKind.Destroyed)
        {
            // The handle's records are dropped before anything is raised, so a reused handle's
            // next Created event passes straight through. The window is gone, so there is no info
            // and null is passed.
            Forget(pending.Handle);
            Raise(WindowDestroyed, new WindowDetectedEventArgs(pending.Handle, pending.Kind, null));
            return;
        }

        // A window the manager cannot manage gives a rule nothing to act on.
        if (!_windows.IsManageableWindow(pending.Handle))
        {
            return;
        }

        // The window can close between the manageability check and this call, so a null result is
        // simply skipped.
        WindowInfo? info = _windows.GetWindowInfo(pending.Handle);
        if (info is null)
        {
            return;
        }

        _logger.Trace("WindowDetected",
            ("Kind", pending.Kind), ("Window", pending.Handle), ("Process", info.ProcessName), ("Title", info.Title));

        var args = new WindowDetectedEventArgs(pending.Handle, pending.Kind, info);
        switch (pending.Kind)
        {
            case WindowEventKind.Created:
                Raise(WindowCreated, args);
                break;
            case WindowEventKind.Shown:
                Raise(WindowShown, args);
                break;
            case WindowEventKind.ForegroundChanged:
                Raise(ForegroundWindowChanged, args);
                break;
        }
    }

    /// <summary>Raises an event, logging a failing handler instead of letting it reach the worker.</summary>
    private void Raise(EventHandler<WindowDetectedEventArgs>? handler, WindowDetectedEventArgs args)
    {
        if (handler is null)
        {
            return;
        }

        try
        {
            handler(this, args);
        }
        catch (Exception exception)
        {
            _logger.Error("WindowDetected", exception,
                ("Window", args.Handle), ("Kind", args.Kind));
        }
    }

    /// <summary>
    /// Returns <c>true</c> when the same window produced an identical event moments ago.
    /// The table is pruned once it grows past its bound rather than trusting destroy events to
    /// always arrive, since a window can vanish without its destroy event being observed.
    /// </summary>
    private bool IsDuplicate(PendingEvent pending)
    {
        var now = DateTimeOffset.UtcNow;
        var key = (pending.Handle, pending.Kind);

        lock (_gate)
        {
            if (_lastSeen.TryGetValue(key, out DateTimeOffset previous)
                && now - previous < DuplicateWindow)
            {
                return true;
            }

            // Pruning runs only after the count passes 1024. It first removes entries older than
            // one minute, and it empties the whole table only if more than 1024 still remain.
            if (_lastSeen.Count > MaxTrackedWindows)
            {
                foreach (var stale in _lastSeen
                             .Where(pair => now - pair.Value > TimeSpan.FromMinutes(1))
                             .Select(pair => pair.Key)
                             .ToList())
                {
                    _lastSeen.Remove(stale);
                }

                if (_lastSeen.Count > MaxTrackedWindows)
                {
                    _lastSeen.Clear();
                }
            }

            // A suppressed event does not refresh its timestamp, so a steady stream of repeats
            // fires again once every 200 ms.
            _lastSeen[key] = now;
            return false;
        }
    }

    /// <summary>
    /// Handles are reused by Win32 once a window closes, so a fresh window can reappear at a
    /// recently used value; its <see cref="WindowEventKind.Created"/> event must not be folded
    /// into that stale record.
    /// </summary>
    private void Forget(nint handle)
    {
        lock (_gate)
        {
            // Every kind is removed, including Destroyed itself, so nothing recorded for the old
            // window survives.
            foreach (WindowEventKind kind in Enum.GetValues<WindowEventKind>())
            {
                _lastSeen.Remove((handle, kind));
            }
        }
    }

    /// <summary>A queued event, inspected later on the worker thread.</summary>
    private readonly record struct PendingEvent(nint Handle, WindowEventKind Kind);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        // Completing the writer comes after Stop, so callbacks can no longer arrive by the time
        // the channel is sealed.
        _channel.Writer.TryComplete();
        _disposed = true;
    }
}
