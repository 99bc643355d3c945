/*
 * Handles switching desktops, moving a window to a named or neighbouring desktop, and pinning a
 * window or its application, all through IVirtualDesktopService. ExecuteAsync first checks the
 * backend's capability flags, then takes the target window from the context or the foreground
 * window and dispatches by type to Switch, TogglePin or Move. Switch and explicit moves find their
 * desktop through Resolve, which reads parameters in a fixed order. Left and right moves step from
 * the Index of the window's own desktop. Move unpins a pinned window for the move and can follow
 * it to its new desktop.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Commands.Handlers;

/// <summary>
/// Switch to a desktop, send the foreground window to one, and pin or unpin it.
///
/// Every one of these is routed through the provider rather than assumed to
/// work, because they are the parts of the Microsoft API that break. A window
/// that belongs to an elevated process cannot be moved by a normal one, and
/// the provider says so instead of this class guessing.
/// </summary>
public sealed class DesktopCommandHandler : ICommandHandler
{
    private readonly IWindowManager _windows;
    private readonly IVirtualDesktopService _desktops;
    /// <summary>
    /// Asked after every successful move; when no delegate is given, the handler never follows.
    /// </summary>
    private readonly Func<bool> _followMovedWindow;
    private readonly IAppLogger _logger;

    public IReadOnlyCollection<CommandType> SupportedTypes { get; } =
        new[] { CommandType.MoveWindowToDesktop, CommandType.MoveWindowLeft, CommandType.MoveWindowRight, CommandType.SwitchToDesktop, CommandType.TogglePinWindow, CommandType.TogglePinApplication };

    public DesktopCommandHandler(IWindowManager windows, IVirtualDesktopService desktops, Func<bool>? followMovedWindow = null, IAppLogger? logger = null)
    {
        _windows = windows;
        _desktops = desktops;
        _followMovedWindow = followMovedWindow ?? (() => false);
        _logger = logger ?? NullAppLogger.Instance;
    }

    /// <summary>
    /// Left and right moves need both moving and enumerating, because the neighbour is looked up in
    /// the desktop list.
    /// </summary>
    public bool IsSupported(CommandType type) => type switch
    {
        CommandType.SwitchToDesktop => _desktops.Capabilities.CanSwitchDesktop,
        CommandType.MoveWindowToDesktop => _desktops.Capabilities.CanMoveWindow,
        CommandType.TogglePinWindow => _desktops.Capabilities.CanPinWindow,
        CommandType.TogglePinApplication => _desktops.Capabilities.CanPinApplication,
        _ => _desktops.Capabilities.CanMoveWindow && _desktops.Capabilities.CanEnumerateDesktops
    };

    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        if (!IsSupported(command.Type))
        {
            // Unsupported types stop here with the backend name in the message, before any window
            // lookup.
            return Task.FromResult(OperationResult.NotSupported($"The '{_desktops.BackendName}' backend cannot do this."));
        }

        var hwnd = context.TargetWindow != 0 ? context.TargetWindow : _windows.GetForegroundWindow();

        var result = command.Type switch
        {
            CommandType.SwitchToDesktop => Switch(command),
            CommandType.TogglePinWindow => TogglePin(hwnd, application: false),
            CommandType.TogglePinApplication => TogglePin(hwnd, application: true),
            _ => Move(command, hwnd)
        };

        return Task.FromResult(result);
    }

    private OperationResult TogglePin(nint hwnd, bool application)
    {
        if (hwnd == 0 || !_windows.IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        // The current pin state is read so the toggle can set its opposite. Null means the backend
        // cannot tell, and then the state is left untouched.
        var pinned = application ? _desktops.IsApplicationPinned(hwnd) : _desktops.IsWindowPinned(hwnd);
        if (pinned is null)
        {
            return OperationResult.NotSupported("Windows will not say whether that window is pinned.");
        }

        return application
            ? _desktops.SetApplicationPinned(hwnd, !pinned.Value)
            : _desktops.SetWindowPinned(hwnd, !pinned.Value);
    }

    private OperationResult Switch(CommandDefinition command)
    {
        var target = Resolve(command);
        if (target is null)
        {
            return OperationResult.Fail("The target desktop could not be determined.");
        }

        return _desktops.SwitchToDesktop(target.Id);
    }

    private OperationResult Move(CommandDefinition command, nint hwnd)
    {
        if (hwnd == 0 || !_windows.IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        // The window's own desktop is preferred over the current one, so a window on another
        // desktop moves relative to where it actually is. If that id is not in the list, current
        // ends up null.
        var windowDesktop = _desktops.GetWindowDesktopId(hwnd);
        var all = _desktops.GetDesktops();
        var current = windowDesktop is { } id
            ? all.FirstOrDefault(d => d.Id == id)
            : _desktops.GetCurrentDesktop();

        var target = command.Type switch
        {
            CommandType.MoveWindowLeft => Neighbour(all, current, -1),
            CommandType.MoveWindowRight => Neighbour(all, current, 1),
            _ => Resolve(command)
        };

        if (target is null)
        {
            // Moving left of desktop 1 has no answer, and that is not an error.
            return command.Type is CommandType.MoveWindowLeft or CommandType.MoveWindowRight
                ? OperationResult.Conflicted("There is no desktop on that side.")
                : OperationResult.Fail("The target desktop could not be determined.");
        }

        // A window already on the target desktop is reported as success with no backend call. When
        // current is null this check is skipped and the move is attempted.
        if (current is not null && target.Id == current.Id)
        {
            return OperationResult.Ok();
        }

        // A pinned window ignores a move, so it has to come off first.
        var pinned = _desktops.IsWindowPinned(hwnd) is true;
        if (pinned)
        {
            _logger.Info("DesktopOperation", ("Operation", "UnpinBeforeMove"), ("Window", hwnd));
            _desktops.SetWindowPinned(hwnd, false);
        }

        var result = _desktops.MoveWindowToDesktop(hwnd, target.Id);

        if (result.IsSuccess)
        {
            _logger.Info("DesktopOperation", ("Operation", "MoveWindow"), ("Window", hwnd), ("Desktop", target.Number));

            // The handler follows only when the backend can switch; a failed follow is logged, but
            // the move still returns Ok.
            if (_followMovedWindow() && _desktops.Capabilities.CanSwitchDesktop)
            {
                var followed = _desktops.SwitchToDesktop(target.Id);
                if (!followed.IsSuccess)
                {
                    _logger.Warn("DesktopOperationFailed", followed.Error ?? "", ("Operation", "FollowMovedWindow"));
                }
            }
        }
        else if (pinned)
        {
            // A move that failed puts the pin back, so the window is left as it was.
            _desktops.SetWindowPinned(hwnd, true);
        }

        // Any success is normalised to a plain Ok, while a failure is passed back exactly as the
        // backend gave it.
        return result.IsSuccess ? OperationResult.Ok() : result;
    }

    private static VirtualDeskManager.Core.Models.VirtualDesktopInfo? Neighbour(IReadOnlyList<VirtualDeskManager.Core.Models.VirtualDesktopInfo> all, VirtualDeskManager.Core.Models.VirtualDesktopInfo? origin, int direction)
    {
        if (origin is null)
        {
            return null;
        }

        // Steps from the origin's Index within the same list. For example, Index 0 with direction
        // -1 gives -1 and so null, which Move reports as Conflicted.
        var index = origin.Index + direction;
        return index < 0 || index >= all.Count ? null : all[index];
    }

    private VirtualDeskManager.Core.Models.VirtualDesktopInfo? Resolve(CommandDefinition command)
    {
        var all = _desktops.GetDesktops();

        // Parameters are tried in this order: desktop id, one-based number, zero-based index, then
        // name. An id that matches nothing returns null at once, but an out-of-range number or
        // index falls through to the next parameter. For example, with four desktops, number 2 and
        // index 1 both give all[1].
        if (command.TryGetGuid("desktop", out var id))
        {
            return all.FirstOrDefault(d => d.Id == id);
        }

        if (command.TryGetInt("number", out var number) && number >= 1 && number <= all.Count)
        {
            return all[number - 1];
        }

        if (command.TryGetInt("index", out var index) && index >= 0 && index < all.Count)
        {
            return all[index];
        }

        var name = command.GetString("name");
        if (!string.IsNullOrWhiteSpace(name))
        {
            // The name comparison ignores case; a non-blank name that matches no desktop returns
            // null without logging.
            return all.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Reached only when no usable parameter is present; the caller turns the null into a
        // failure.
        _logger.Debug("CommandFailed", ("Command", command.Type), ("Reason", "no desktop parameter"), ("Parameters", command.Parameters.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return null;
    }
}
