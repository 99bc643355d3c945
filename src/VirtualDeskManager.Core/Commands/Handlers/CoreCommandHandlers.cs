/*
 * Command handlers that each claim a set of command types through SupportedTypes and turn a
 * CommandDefinition plus CommandContext into an OperationResult. Most hand back an
 * already-completed task; desktop navigation returns the service's own task. The overlay, console
 * and task-view handlers choose show, hide or toggle from the command type alone. The window
 * handlers take the target window from the context or, when that is zero, the foreground window,
 * look up its WindowInfo, and return InvalidWindow early when either is missing. The zone handler
 * also reads settings on every call, picks the monitor the window overlaps most, and moves the
 * window into the numbered zone computed for that monitor's working area.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Zones;

namespace VirtualDeskManager.Core.Commands.Handlers;

/// <summary>The desktop grid overlay.</summary>
public sealed class DesktopGridCommandHandler : ICommandHandler
{
    private readonly IDesktopGridView _grid;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } =
        new[] { CommandType.ShowDesktopGrid, CommandType.HideDesktopGrid, CommandType.ToggleDesktopGrid };

    public DesktopGridCommandHandler(IDesktopGridView grid) => _grid = grid;

    public bool IsSupported(CommandType type) => true;

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        // Any type other than Show or Hide falls to the toggle arm, which reads IsOpen at call
        // time, so an open grid is hidden and a closed one is shown.
        var result = command.Type switch
        {
            CommandType.ShowDesktopGrid => _grid.Show(),
            CommandType.HideDesktopGrid => _grid.Hide(),
            _ => _grid.IsOpen ? _grid.Hide() : _grid.Show()
        };

        return Task.FromResult(result);
    }
}

/// <summary>The drop-down console.</summary>
public sealed class DropDownConsoleCommandHandler : ICommandHandler
{
    private readonly IDropDownConsole _console;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } =
        new[] { CommandType.ToggleDropDownConsole, CommandType.ToggleDropDownConsolePin };

    public DropDownConsoleCommandHandler(IDropDownConsole console) => _console = console;

    public bool IsSupported(CommandType type) => true;

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        // Only the pin type toggles the pin; every other command type, ToggleDropDownConsole
        // included, toggles the console itself.
        var result = command.Type == CommandType.ToggleDropDownConsolePin ? _console.TogglePin() : _console.Toggle();
        return Task.FromResult(result);
    }
}

/// <summary>The desktop to either side, through the provider.</summary>
public sealed class SwitchDesktopCommandHandler : ICommandHandler
{
    private readonly IDesktopNavigationService _navigation;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } =
        new[] { CommandType.SwitchDesktopLeft, CommandType.SwitchDesktopRight };

    public SwitchDesktopCommandHandler(IDesktopNavigationService navigation) => _navigation = navigation;

    /// <summary>
    /// Support depends only on the navigation service, whichever side is asked for.
    /// </summary>
    public bool IsSupported(CommandType type) => _navigation.IsSupported;

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        // Checked again at execution, so a command dispatched without asking IsSupported first
        // still gets NotSupported instead of reaching the service.
        if (!_navigation.IsSupported)
        {
            return Task.FromResult(OperationResult.NotSupported("Desktop navigation is disabled in settings."));
        }

        // The navigation task is returned directly, so its result and any cancellation pass
        // straight to the caller; any type other than Left goes right.
        return command.Type == CommandType.SwitchDesktopLeft
            ? _navigation.SwitchLeftAsync(cancellationToken)
            : _navigation.SwitchRightAsync(cancellationToken);
    }
}

/// <summary>Task view.</summary>
public sealed class TaskViewCommandHandler : ICommandHandler
{
    private readonly ITaskViewService _taskView;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } =
        new[] { CommandType.ShowAllDesktops, CommandType.HideAllDesktops };

    public TaskViewCommandHandler(ITaskViewService taskView) => _taskView = taskView;

    public bool IsSupported(CommandType type) => true;

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        var result = command.Type == CommandType.ShowAllDesktops ? _taskView.Show() : _taskView.Hide();
        return Task.FromResult(result);
    }
}

public sealed class ToggleAlwaysOnTopCommandHandler : ICommandHandler
{
    private readonly IWindowManager _windows;
    private readonly IAppLogger _logger;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } = new[] { CommandType.ToggleAlwaysOnTop };

    public ToggleAlwaysOnTopCommandHandler(IWindowManager windows, IAppLogger? logger = null)
    {
        _windows = windows;
        _logger = logger ?? NullAppLogger.Instance;
    }

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        // A nonzero TargetWindow in the context takes precedence over the foreground window, so a
        // caller can aim at a specific window.
        var hwnd = context.TargetWindow != 0 ? context.TargetWindow : _windows.GetForegroundWindow();
        if (hwnd == 0)
        {
            return Task.FromResult(OperationResult.InvalidWindow("There is no foreground window."));
        }

        // Null info means the handle no longer resolves to a window, and it is reported as
        // InvalidWindow with the default message.
        var info = _windows.GetWindowInfo(hwnd);
        if (info is null)
        {
            return Task.FromResult(OperationResult.InvalidWindow());
        }

        // By default the current state is flipped, so a topmost window becomes normal and a normal
        // one becomes topmost. An explicit boolean 'enabled' parameter overrides the flip; for
        // example, enabled=true leaves an already topmost window topmost.
        var enabled = !info.IsTopMost;
        if (command.TryGetBool("enabled", out var explicitValue))
        {
            enabled = explicitValue;
        }

        var result = _windows.SetAlwaysOnTop(hwnd, enabled);
        // Success logs at Information as CommandDispatched and failure at Warning as CommandFailed
        // with the error text; either way the window, process, requested state and status are
        // attached.
        _logger.Log(result.IsSuccess ? LogLevel.Information : LogLevel.Warning, result.IsSuccess ? "CommandDispatched" : "CommandFailed", result.Error, null,
            ("Command", CommandType.ToggleAlwaysOnTop),
            ("Window", hwnd),
            ("Process", info.ProcessName),
            ("AlwaysOnTop", enabled),
            ("Status", result.Status));
        return Task.FromResult(result);
    }
}

public sealed class WindowLayoutCommandHandler : ICommandHandler
{
    /// <summary>
    /// Restores the saved layout and returns how many windows it moved; a negative count means no
    /// saved layout exists for the current screens.
    /// </summary>
    private readonly Func<int> _restore;
    private readonly IAppLogger _logger;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } = new[] { CommandType.RestoreWindowLayout };

    public WindowLayoutCommandHandler(Func<int> restore, IAppLogger? logger = null)
    {
        _restore = restore;
        _logger = logger ?? NullAppLogger.Instance;
    }

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        // Zero moved windows still counts as success; only a negative count becomes a failure.
        var moved = _restore();
        if (moved < 0)
        {
            return Task.FromResult(OperationResult.Fail("Todavia no hay ninguna distribucion guardada para estas pantallas."));
        }

        _logger.Info("CommandDispatched", ("Command", CommandType.RestoreWindowLayout), ("Moved", moved));
        return Task.FromResult(OperationResult.Ok());
    }
}

/// <summary>Move the foreground window into one of the monitor's zones.</summary>
public sealed class ZoneCommandHandler : ICommandHandler
{
    private readonly IWindowManager _windows;
    /// <summary>
    /// Read on every execution, so a settings change takes effect without rebuilding the handler.
    /// </summary>
    private readonly Func<ZoneSettings> _settings;
    /// <summary>
    /// Optional; when it is absent, seamless edges are skipped after a move.
    /// </summary>
    private readonly WindowEdgeKeeper? _edges;
    private readonly IAppLogger _logger;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } = new[] { CommandType.MoveWindowToZone };

    public ZoneCommandHandler(IWindowManager windows, Func<ZoneSettings> settings, WindowEdgeKeeper? corners = null, IAppLogger? logger = null)
    {
        _windows = windows;
        _settings = settings;
        _edges = corners;
        _logger = logger ?? NullAppLogger.Instance;
    }

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        var settings = _settings();
        if (!settings.Enabled)
        {
            return Task.FromResult(OperationResult.NotSupported("Las zonas estan desactivadas."));
        }

        var hwnd = context.TargetWindow != 0 ? context.TargetWindow : _windows.GetForegroundWindow();
        if (hwnd == 0)
        {
            return Task.FromResult(OperationResult.InvalidWindow("No hay ventana en primer plano."));
        }

        var window = _windows.GetWindowInfo(hwnd);
        if (window is null)
        {
            return Task.FromResult(OperationResult.InvalidWindow());
        }

        // The 'zone' parameter is one-based. A missing value, a non-integer or anything below 1
        // fails here, before any monitor work.
        if (!command.TryGetInt("zone", out var zone) || zone < 1)
        {
            return Task.FromResult(OperationResult.Fail("El atajo no dice a que zona."));
        }

        var monitor = MonitorOf(window);
        if (monitor is null)
        {
            return Task.FromResult(OperationResult.Fail("No se ha podido saber en que monitor esta la ventana."));
        }

        // Zone rectangles are computed for the monitor's number against its working area. For
        // example, with three zones, zone 3 maps to bounds[2] and zone 4 fails on the next line.
        var bounds = settings.For(monitor.Number).Compute(monitor.WorkingArea);
        if (bounds.Count == 0 || zone > bounds.Count)
        {
            return Task.FromResult(OperationResult.Fail($"El monitor {monitor.Number} no tiene zona {zone}."));
        }

        var target = bounds[zone - 1];

        // A maximised window is put back to normal before it is moved.
        if (window.IsMaximized)
        {
            _windows.SetWindowState(hwnd, WindowVisualState.Normal);
        }

        var result = _windows.MoveWindowVisible(hwnd, target.X, target.Y, target.Width, target.Height);

        // Edge flushing is attempted only after a successful move with SeamlessEdges on, and it
        // does not change what this method returns.
        if (result.IsSuccess && settings.SeamlessEdges)
        {
            _edges?.MakeFlush(hwnd);
        }

        _logger.Log(result.IsSuccess ? LogLevel.Information : LogLevel.Warning, result.IsSuccess ? "CommandDispatched" : "CommandFailed", result.Error, null,
            ("Command", CommandType.MoveWindowToZone),
            ("Window", hwnd),
            ("Process", window.ProcessName),
            ("Monitor", monitor.Number),
            ("Zone", zone),
            ("Bounds", target.ToString()),
            ("Status", result.Status));
        return Task.FromResult(result);
    }

    /// <summary>
    /// The monitor a window lies mostly on, falling back to the primary one if
    /// it lies on no monitor at all.
    /// </summary>
    private MonitorInfo? MonitorOf(WindowInfo window)
    {
        // With no monitors at all this returns null, which the caller reports as an unknown
        // monitor.
        var monitors = _windows.GetMonitors();
        if (monitors.Count == 0)
        {
            return null;
        }

        // The monitor it overlaps the most, so a window astride two screens
        // goes where most of it is.
        MonitorInfo? best = null;
        // Starting at -1 lets the first monitor win even with zero overlap, and the strict
        // comparison keeps the earliest monitor on ties. For example, a window with 300 px of
        // width on monitor A and 700 px on monitor B at the same height goes to B.
        long bestArea = -1;
        foreach (var monitor in monitors)
        {
            var area = Overlap(monitor.Bounds, window.Bounds);
            if (area > bestArea)
            {
                bestArea = area;
                best = monitor;
            }
        }

        // A best overlap of zero means the window is on no screen, so the primary monitor is used,
        // or the first one listed if none is flagged primary.
        return bestArea <= 0 ? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0] : best;
    }

    private static long Overlap(WindowBounds a, WindowBounds b)
    {
        // Intersection width and height of the two rectangles; a zero or negative side means no
        // overlap. For example, a spanning 0 to 1920 and b spanning 1800 to 2600 gives a width of
        // 120.
        var width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        // Widened to long before multiplying so the area of large rectangles cannot overflow int.
        return width <= 0 || height <= 0 ? 0 : (long)width * height;
    }
}
