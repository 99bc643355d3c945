using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using VirtualDeskManager.App.Overlay;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Console;
using VirtualDeskManager.Windows.Events;

namespace VirtualDeskManager.App;

/// <summary>
/// Owns the drop down console: a terminal docked to a screen edge that slides
/// in and out, and the button that pins it there.
/// </summary>
public sealed class DropDownConsoleService : IDropDownConsole, IDisposable
{
    // One frame of the slide. Sixty hertz keeps the motion smooth without the
    // timer costing anything measurable when the console is closed.
    private static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(16);

    // Focus arrives a beat after the console is placed, and Windows raises
    // several foreground events on the way to it. Hiding the console on the
    // first of those would make every summon vanish.
    private static readonly TimeSpan FocusGrace = TimeSpan.FromMilliseconds(400);

    private readonly Dispatcher _dispatcher;
    private readonly Func<DropDownConsoleSettings> _settings;
    private readonly WinEventWindowEventService _windowEvents;
    private readonly IWindowManager _windows;
    private readonly IAppLogger _logger;
    private readonly DropDownTerminal _terminal;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = new();
    private readonly Action? _save;
    private ConsolePinWindow? _pin;
    private readonly Dictionary<ConsoleResizeEdge, ConsoleResizeGrip> _grips = [];

    // The panel's size when the drag began — every event reports the total
    // travel since then, so the arithmetic is against this, never the moving
    // rectangle.
    private LayoutRect _resizeFrom;

    // The screen the console slides on, captured when it is summoned.
    private LayoutRect _screen;
    private bool _opening;

    // Where the slide stands, from 0 closed to 1 open, and the part of a slide already behind it
    // when the clock restarted, so a new slide takes up from there.
    private double _progress;
    private TimeSpan _head;
    private bool _disposed;

    // When the console last placed itself, to tell the focus it just asked for
    // apart from a click that has no business being answered.
    private DateTime _openedAtUtc;

    // Read and written across threads, so a console that is asked twice while
    // its process is still starting starts it once.
    private int _starting;

    public DropDownConsoleService(Dispatcher dispatcher, Func<DropDownConsoleSettings> settings,
        WinEventWindowEventService windowEvents, IWindowManager windows, IAppLogger? logger = null,
        Action? saveSettings = null)
    {
        _save = saveSettings;
        _dispatcher = dispatcher;
        _settings = settings;
        _windowEvents = windowEvents;
        _windows = windows;
        _logger = logger ?? NullAppLogger.Instance;
        _terminal = new DropDownTerminal(_logger);

        // Send priority: it carries the slide between an edge and the screen.
        _timer = new DispatcherTimer(DispatcherPriority.Send, dispatcher) { Interval = Frame };
        _timer.Tick += OnTick;

        _windowEvents.ForegroundWindowChanged += OnForegroundChanged;
    }

    /// <inheritdoc />
    public bool IsOpen { get; private set; }

    /// <inheritdoc />
    public bool IsPinned { get; private set; }

    /// <inheritdoc />
    public OperationResult TogglePin()
    {
        return OnDispatcher(() =>
        {
            IsPinned = !IsPinned;
            _pin?.SetPinned(IsPinned);
            _logger.Info("DesktopOperation", ("Operation", IsPinned ? "Pin" : "Unpin"),
                ("What", "DropDownConsole"));
            return OperationResult.Ok();
        });
    }

    /// <inheritdoc />
    public OperationResult Show()
    {
        if (_disposed)
        {
            return OperationResult.Fail("The application is shutting down.");
        }
        var settings = Current();
        if (!settings.Enabled)
        {
            return OperationResult.NotSupported("The drop down console is switched off in settings.");
        }

        // The liveness check runs on the dispatcher, where the terminal is otherwise used.
        if (_dispatcher.Invoke(() => _terminal.IsAlive))
        {
            return Reveal();
        }

        // The hotkey can apply twice in quick succession; the second arrival
        // must not start a second console.
        if (Interlocked.CompareExchange(ref _starting, 1, 0) != 0)
        {
            return OperationResult.Ok();
        }

        // Off the dispatcher: starting a process and finding its window take
        // time. The console stays hidden until the window is in hand, so
        // nothing half-built shows.
        Task.Run(() =>
        {
            OperationResult started;
            try
            {
                started = _terminal.Start(settings);
            }
            catch (Exception ex)
            {
                _logger.Error("CommandFailed", ex, ("What", "DropDownConsole"));
                started = OperationResult.Fail(ex.Message);
            }
            finally
            {
                // Cleared in finally, so a failed or throwing start still lets the next summon try
                // again.
                Interlocked.Exchange(ref _starting, 0);
            }
            if (!started.IsSuccess)
            {
                _logger.Warn("CommandFailed", started.Error ?? "", ("What", "DropDownConsole"),
                    ("Shell", settings.Shell));
                return;
            }
            // BeginInvoke, so this worker thread does not wait for the dispatcher.
            _dispatcher.BeginInvoke(() => Reveal());
        });
        return OperationResult.Ok();
    }

    private OperationResult Reveal()
    {
        return OnDispatcher(() =>
        {
            var settings = Current();
            if (!_terminal.IsAlive)
            {
                return OperationResult.Fail("The console is not running.");
            }
            _screen = Screen(settings);
            // Only a closed console is first placed at progress zero, off the edge; an open one,
            // or one sliding shut, slides from where it is.
            if (!IsOpen && !_timer.IsEnabled)
            {
                _progress = 0;
                var closed = DropDownConsoleLayout.At(_screen, settings, 0);
                _terminal.Place(closed, false);
                PlacePin(closed);
            }
            // Opacity is set on every summon, not only at creation, so a
            // changed setting takes effect at the next summon.
            _terminal.ApplyOpacity(settings);
            _terminal.Focus();
            IsOpen = true;
            // Stamped before the slide starts, so the focus grace counts from this summon.
            _openedAtUtc = DateTime.UtcNow;
            Animate(opening: true);
            _logger.Info("DesktopOperation", ("Operation", "Show"), ("What", "DropDownConsole"),
                ("Shell", settings.Shell), ("Class", _terminal.ClassName),
                ("Screen", $"{_screen.Width}x{_screen.Height}"));
            return OperationResult.Ok();
        });
    }

    /// <inheritdoc />
    public OperationResult Hide()
    {
        return OnDispatcher(() =>
        {
            if (!IsOpen)
            {
                return OperationResult.Ok();
            }
            IsOpen = false;
            Animate(opening: false);
            return OperationResult.Ok();
        });
    }

    /// <inheritdoc />
    public OperationResult Toggle() => IsOpen ? Hide() : Show();

    private void Animate(bool opening)
    {
        // Grips are hidden for the whole slide and only placed again by Finish once the console is
        // fully open.
        HideGrips();
        _opening = opening;
        // The clock restarts on each call, ahead by the part of the slide the console has already
        // made, so an open console or one turning back mid-slide carries on from where it is.
        _clock.Restart();
        var settings = Current();
        _head = TimeSpan.FromMilliseconds((opening ? _progress : 1 - _progress) * Math.Max(0, settings.AnimationMilliseconds));
        // A zero or negative duration skips the timer and lands straight on the end position.
        if (settings.AnimationMilliseconds <= 0)
        {
            Finish(settings);
            return;
        }
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var settings = Current();
        if (!_terminal.IsAlive)
        {
            // The shell exited while the console slid; stop and let the next
            // summon start a fresh one rather than animating a window that is
            // gone.
            Stop();
            IsOpen = false;
            _pin?.HideTab();
            HideGrips();
            return;
        }
        var progress = DropDownConsoleLayout.Progress(_head + _clock.Elapsed, settings, _opening);
        _progress = progress;
        var rect = DropDownConsoleLayout.At(_screen, settings, progress);
        _terminal.Place(rect, false);
        PlacePin(rect);
        // Opening ends at progress one and closing at zero; Finish then puts it exactly on its end
        // position.
        if (_opening ? progress >= 1 : progress <= 0)
        {
            Finish(settings);
        }
    }

    private void Finish(DropDownConsoleSettings settings)
    {
        Stop();
        _progress = _opening ? 1 : 0;
        if (_opening)
        {
            var open = DropDownConsoleLayout.At(_screen, settings, 1);
            // Only the final placement activates the console; the frames of the slide do not.
            _terminal.Place(open, activate: true);
            _terminal.Focus();
            PlaceGrips(open);
            PlacePin(open);
            return;
        }
        _terminal.Hide();
        _pin?.HideTab();
        HideGrips();
    }

    // A grip window for each resize edge, placed around the console.
    private void PlaceGrips(LayoutRect console)
    {
        // Grips are made once, one for each edge, and reused; later calls only move them.
        if (_grips.Count == 0)
        {
            foreach (var edge in Enum.GetValues<ConsoleResizeEdge>())
            {
                var grip = new ConsoleResizeGrip(_windows, edge);
                // The full open rectangle is captured at drag start, as the base the travel is
                // measured against.
                grip.DragStarted += (_, _) => _resizeFrom = DropDownConsoleLayout.At(_screen, Current(), 1);
                grip.Dragged += (_, delta) => Resize(edge, delta.X, delta.Y);
                grip.DragCompleted += (_, _) => ResizeFinished();
                _grips[edge] = grip;
            }
        }
        // All grips are taken to share one thickness, read from the left grip.
        var thickness = _grips[ConsoleResizeEdge.Left].ThicknessPixels;
        foreach (var (edge, rect) in DropDownConsoleLayout.ResizeGrips(console, _screen, thickness))
        {
            _grips[edge].PlaceAt(rect);
        }
    }

    private void HideGrips()
    {
        foreach (var grip in _grips.Values)
        {
            grip.HideGrip();
        }
    }

    private void Resize(ConsoleResizeEdge edge, int dx, int dy)
    {
        // Only while the console is settled: during a slide the rectangle is
        // being driven, and a second hand on it would fight the animation.
        if (!IsOpen || _timer.IsEnabled || !_terminal.IsAlive)
        {
            return;
        }
        var settings = Current();
        var (width, height) = DropDownConsoleLayout.Resize(_screen, _resizeFrom, edge, dx, dy);
        // Settings are changed only when the clamped size differs, so a drag at a limit does no
        // placement work.
        if (width == settings.WidthPercent && height == settings.HeightPercent)
        {
            return; // clamped to where it already is
        }
        // The new size is written into the settings object; it is saved only when the drag ends,
        // in ResizeFinished.
        settings.WidthPercent = width;
        settings.HeightPercent = height;
        // The placement is recomputed from the settings, so the dock, the
        // screen, the offset and the animation between them cannot disagree.
        var rect = DropDownConsoleLayout.At(_screen, settings, 1);
        _terminal.Place(rect, activate: false);
        PlaceGrips(rect);
        PlacePin(rect);
    }

    private void ResizeFinished()
    {
        var settings = Current();
        // Saved once per drag, not on every drag event.
        _save?.Invoke();
        _logger.Info("DesktopOperation", ("Operation", "Resize"), ("What", "DropDownConsole"),
            ("Width", settings.WidthPercent), ("Height", settings.HeightPercent));
    }

    private void PlacePin(LayoutRect console)
    {
        if (_pin is null)
        {
            // The pin window is made on first placement and keeps the current pin state.
            _pin = new ConsolePinWindow(_windows);
            _pin.SetPinned(IsPinned);
            _pin.Clicked += (_, _) => TogglePin();
        }
        _pin.PlaceAt(DropDownConsoleLayout.PinTab(console, _screen, _pin.SizePixels));
    }

    private void Stop()
    {
        _timer.Stop();
        _clock.Stop();
    }

    // When the console itself comes forward, its grips and pin tab are placed
    // again. Any other window coming forward hides it, unless it is pinned,
    // hiding on focus loss is switched off, or it was only just opened.
    private void OnForegroundChanged(object? sender, WindowDetectedEventArgs e)
    {
        if (_disposed || !IsOpen)
        {
            return;
        }
        var foreground = e.Handle;
        // A zero handle carries no window and is ignored.
        if (foreground == 0)
        {
            return;
        }
        if (foreground == _terminal.Handle)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // Checked again on the dispatcher, because the console may have closed or begun
                // sliding since the event was raised.
                if (IsOpen && !_timer.IsEnabled && _terminal.IsAlive)
                {
                    var open = DropDownConsoleLayout.At(_screen, Current(), 1);
                    PlaceGrips(open);
                    PlacePin(open);
                }
            });
            return;
        }
        _dispatcher.BeginInvoke(() =>
        {
            if (!IsOpen)
            {
                return;
            }
            if (!_terminal.IsAlive)
            {
                // The shell exited while the console was away, and an empty
                // rectangle is not worth sliding back in.
                Stop();
                IsOpen = false;
                _pin?.HideTab();
                HideGrips();
                return;
            }
            if (IsPinned || !Current().HideWhenFocusLost)
            {
                return;
            }
            // Inside the grace window the foreground change is treated as part of this summon's
            // own focus handoff.
            if (DateTime.UtcNow - _openedAtUtc < FocusGrace)
            {
                // Placement has begun and focus is still on its way to us.
                _logger.Debug("DesktopOperation", ("Operation", "DropDownConsoleFocusIgnored"),
                    ("Reason", "still settling"));
                return;
            }
            _logger.Debug("DesktopOperation", ("Operation", "DropDownConsoleFocusLost"));
            Hide();
        });
    }

    // The settings are read at use rather than captured, so the next summon
    // sees changed values without the console being recreated.
    private DropDownConsoleSettings Current()
    {
        // A null from the provider falls back to defaults; Normalise runs on every read.
        var settings = _settings() ?? new DropDownConsoleSettings();
        settings.Normalise();
        return settings;
    }

    private LayoutRect Screen(DropDownConsoleSettings settings)
    {
        var monitor = settings.FollowMouse ? _windows.GetMonitorAtCursor() : null;
        // Falls back from the monitor under the cursor to the primary one, then to any monitor.
        monitor ??= _windows.GetMonitors().FirstOrDefault(m => m.IsPrimary) ?? _windows.GetMonitors().FirstOrDefault();
        if (monitor is null)
        {
            // With no monitor reported, the primary screen size from WPF is used, anchored at the
            // origin.
            return new LayoutRect(0, 0, (int)System.Windows.SystemParameters.PrimaryScreenWidth,
                (int)System.Windows.SystemParameters.PrimaryScreenHeight);
        }
        return new LayoutRect(monitor.Bounds.X, monitor.Bounds.Y, monitor.Bounds.Width, monitor.Bounds.Height);
    }

    private OperationResult OnDispatcher(Func<OperationResult> action)
    {
        if (_disposed)
        {
            return OperationResult.Fail("The application is shutting down.");
        }
        try
        {
            // Invoke blocks until the action has run; exceptions it raises are logged here and
            // returned as a failure.
            return _dispatcher.Invoke(action);
        }
        catch (Exception ex)
        {
            _logger.Error("CommandFailed", ex, ("What", "DropDownConsole"));
            return OperationResult.Fail(ex.Message);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before unsubscribing and closing, so callbacks arriving meanwhile return early.
        _disposed = true;
        _windowEvents.ForegroundWindowChanged -= OnForegroundChanged;
        _dispatcher.Invoke(() =>
        {
            Stop();
            _pin?.Close();
            _pin = null;
            foreach (var grip in _grips.Values)
            {
                grip.Close();
            }
            _grips.Clear();
            // The terminal is disposed last, after the timer that places it has stopped.
            _terminal.Dispose();
        });
    }
}
