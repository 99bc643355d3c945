using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Windows;

/// <summary>
/// Window inspection and basic operations backed by Win32.
///
/// This class contains no product rules: it observes and acts, and it reports
/// through result types. Virtual-desktop integration lives in its own services
/// and is deliberately absent here.
/// </summary>
public sealed class Win32WindowManager : IWindowManager
{
    private readonly IAppLogger _logger;

    public Win32WindowManager(IAppLogger? logger = null)
    {
        _logger = logger ?? NullAppLogger.Instance;
    }

    public nint GetForegroundWindow() => User32.GetForegroundWindow();

    /// <summary>
    /// A zero handle is rejected without a native call.
    /// </summary>
    public bool IsWindow(nint hwnd) => hwnd != 0 && User32.IsWindow(hwnd);

    /// <summary>
    /// Returns 0 for a handle that is not, or is no longer, a window.
    /// </summary>
    public uint GetWindowProcessId(nint hwnd)
    {
        if (!IsWindow(hwnd))
        {
            return 0;
        }

        User32.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    public bool IsAlwaysOnTop(nint hwnd)
    {
        if (!IsWindow(hwnd))
        {
            return false;
        }

        var exStyle = User32.GetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE);
        return (exStyle & NativeConstants.WS_EX_TOPMOST) == NativeConstants.WS_EX_TOPMOST;
    }

    public bool IsManageableWindow(nint hwnd)
    {
        if (!IsWindow(hwnd) || !User32.IsWindowVisible(hwnd))
        {
            return false;
        }

        // Tool windows and floating palettes are not what the user thinks of as
        // "a window", and acting on them produces surprising results.
        var exStyle = User32.GetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE);
        if ((exStyle & NativeConstants.WS_EX_TOOLWINDOW) == NativeConstants.WS_EX_TOOLWINDOW)
        {
            return false;
        }

        // Untitled windows are almost always helper or shell surfaces (tray
        // flyouts, desktop parts). Leaving them out keeps rule lists readable,
        // while exact handle-specific rules remain available for hosts that are
        // the intended target of a policy.
        return User32.GetWindowTextLength(hwnd) > 0;
    }

    public WindowInfo? GetWindowInfo(nint hwnd)
    {
        if (!IsWindow(hwnd))
        {
            return null;
        }

        try
        {
            User32.GetWindowThreadProcessId(hwnd, out var pid);

            // An empty path, for example when the process cannot be opened, leaves the process
            // name empty instead of failing.
            var path = Kernel32.GetProcessImagePath(pid);
            var processName = path.Length > 0 ? System.IO.Path.GetFileName(path) : string.Empty;

            var exStyle = User32.GetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE);

            // A failed rectangle read yields empty bounds, so the rest of the information is still
            // returned.
            var bounds = User32.GetWindowRect(hwnd, out var rect)
                ? new WindowBounds(rect.Left, rect.Top, rect.Width, rect.Height)
                : WindowBounds.Empty;

            return new WindowInfo
            {
                Handle = hwnd,
                ProcessId = pid,
                ProcessName = processName,
                ExecutablePath = path,
                Title = User32.GetWindowTitle(hwnd),
                ClassName = User32.GetWindowClassName(hwnd),
                IsVisible = User32.IsWindowVisible(hwnd),
                IsTopMost = (exStyle & NativeConstants.WS_EX_TOPMOST) == NativeConstants.WS_EX_TOPMOST,
                IsMinimized = User32.IsIconic(hwnd),
                IsMaximized = User32.IsZoomed(hwnd),
                Bounds = bounds
            };
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(GetWindowInfo)), ("Window", hwnd));
            return null;
        }
    }

    public IReadOnlyList<WindowInfo> GetTopLevelWindows()
    {
        var handles = new List<nint>();

        try
        {
            // Handles are collected first and inspected afterwards, so no per-window work or
            // exception happens inside the native callback.
            User32.EnumWindows(
                (hwnd, _) =>
                {
                    handles.Add(hwnd);
                    return true;
                },
                nint.Zero);
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(GetTopLevelWindows)));
            return Array.Empty<WindowInfo>();
        }

        var result = new List<WindowInfo>(handles.Count);
        foreach (var hwnd in handles)
        {
            // Filtering comes before GetWindowInfo so that no process path is read for windows
            // that would be dropped.
            if (!IsManageableWindow(hwnd))
            {
                continue;
            }

            // A window can close between enumeration and inspection; those come back null and are
            // skipped.
            var info = GetWindowInfo(hwnd);
            if (info is not null)
            {
                result.Add(info);
            }
        }

        return result;
    }

    public OperationResult SetAlwaysOnTop(nint hwnd, bool enabled)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        var insertAfter = enabled ? NativeConstants.HWND_TOPMOST : NativeConstants.HWND_NOTOPMOST;
        // NOSIZE and NOMOVE make the zero coordinates meaningless; only the z-order changes.
        var ok = User32.SetWindowPos(hwnd, insertAfter, 0, 0, 0, 0,
            NativeConstants.SWP_NOSIZE | NativeConstants.SWP_NOMOVE | NativeConstants.SWP_NOACTIVATE);

        return ok ? OperationResult.Ok() : FromLastError("SetAlwaysOnTop", hwnd);
    }

    public OperationResult MoveWindow(nint hwnd, int x, int y, int width, int height)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        // NOZORDER makes HWND_TOP ignored, so moving never changes stacking.
        var ok = User32.SetWindowPos(hwnd, NativeConstants.HWND_TOP, x, y, width, height,
            NativeConstants.SWP_NOZORDER | NativeConstants.SWP_NOACTIVATE);

        return ok ? OperationResult.Ok() : FromLastError("MoveWindow", hwnd);
    }

    public OperationResult SetWindowState(nint hwnd, WindowVisualState state)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        var command = state switch
        {
            WindowVisualState.Minimized => NativeConstants.SW_MINIMIZE,
            WindowVisualState.Maximized => NativeConstants.SW_MAXIMIZE,
            _ => NativeConstants.SW_RESTORE
        };

        User32.ShowWindow(hwnd, command);

        // ShowWindow does not return an error for a window that disappeared in
        // the meantime; the state after the call is the only reliable signal.
        return IsWindow(hwnd) ? OperationResult.Ok() : OperationResult.InvalidWindow();
    }

    public OperationResult ActivateWindow(nint hwnd)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        // SetForegroundWindow only works for the process that owns the current
        // foreground window, but "by chance" succeeds in many situations. Being
        // refused is a normal outcome here, not a crash.
        if (User32.IsIconic(hwnd))
        {
            User32.ShowWindow(hwnd, NativeConstants.SW_RESTORE);
        }

        var ok = User32.SetForegroundWindow(hwnd);
        return ok
            ? OperationResult.Ok()
            : OperationResult.Fail("Windows refused the foreground change (foreground lock).");
    }

    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();

        try
        {
            // Numbers start at 1 in enumeration order and count only monitors whose info could be
            // read, matching MoveWindowToMonitor's 1-based index.
            var index = 0;
            User32.EnumDisplayMonitors(
                nint.Zero,
                nint.Zero,
                (nint monitor, nint _, ref RECT _, nint _) =>
                {
                    var info = new MONITORINFO
                    {
                        cbSize = Marshal.SizeOf<MONITORINFO>()
                    };

                    if (User32.GetMonitorInfo(monitor, ref info))
                    {
                        index++;
                        monitors.Add(new MonitorInfo(
                            index,
                            new WindowBounds(info.rcMonitor.Left, info.rcMonitor.Top,
                                info.rcMonitor.Width, info.rcMonitor.Height),
                            new WindowBounds(info.rcWork.Left, info.rcWork.Top,
                                info.rcWork.Width, info.rcWork.Height),
                            (info.dwFlags & NativeConstants.MONITORINFOF_PRIMARY) != 0));
                    }

                    return true;
                },
                nint.Zero);
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(GetMonitors)));
        }

        // On an exception the monitors found so far are still returned, possibly an empty list.
        return monitors;
    }

    public MonitorInfo? GetMonitorAtCursor()
    {
        try
        {
            if (!User32.GetCursorPos(out var point))
            {
                return null;
            }

            var monitors = GetMonitors();
            foreach (var monitor in monitors)
            {
                // Right and bottom edges are exclusive, so a point on a shared edge belongs to
                // only one monitor.
                if (point.X >= monitor.Bounds.X && point.X < monitor.Bounds.Right &&
                    point.Y >= monitor.Bounds.Y && point.Y < monitor.Bounds.Bottom)
                {
                    return monitor;
                }
            }

            // A cursor that sits exactly on an edge shared by two displays (or off
            // to the side after a configuration change) should still have a monitor.
            return monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(GetMonitorAtCursor)));
            return null;
        }
    }

    public OperationResult MoveWindowToMonitor(nint hwnd, int monitorNumber)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        try
        {
            var monitors = GetMonitors();
            // monitorNumber is 1-based; 0 or above the count is reported as a failure, not an
            // exception.
            if (monitorNumber < 1 || monitorNumber > monitors.Count)
            {
                return OperationResult.Fail($"There is no monitor {monitorNumber}; this machine has {monitors.Count}.");
            }

            var target = monitors[monitorNumber - 1].WorkingArea;

            if (!User32.GetWindowRect(hwnd, out var rect))
            {
                return OperationResult.Fail("The window bounds could not be read.");
            }

            var wasMaximized = User32.IsZoomed(hwnd);
            if (wasMaximized)
            {
                // A maximized window stays on the monitor that maximised it; the
                // usual way is to restore it, move, and maximise it again.
                User32.ShowWindow(hwnd, NativeConstants.SW_RESTORE);
                // Bounds are re-read because the restored size is what gets moved, not the
                // maximised one.
                User32.GetWindowRect(hwnd, out rect);
            }

            // The window is clamped to the target working area and centred. Example: an 800x600
            // window onto a 1920x1040 area at (1920,0) goes to (2480,220).
            var width = Math.Min(rect.Width, target.Width);
            var height = Math.Min(rect.Height, target.Height);
            var x = target.X + (target.Width - width) / 2;
            var y = target.Y + (target.Height - height) / 2;

            var result = MoveWindow(hwnd, x, y, width, height);

            if (wasMaximized)
            {
                // Re-maximised even if the move failed, so the window never stays restored on
                // failure.
                User32.ShowWindow(hwnd, NativeConstants.SW_MAXIMIZE);
            }

            if (result.IsSuccess)
            {
                _logger.Info("DesktopOperation",
                    ("Operation", nameof(MoveWindowToMonitor)),
                    ("Window", hwnd),
                    ("Monitor", monitorNumber),
                    ("Remaximized", wasMaximized));
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(MoveWindowToMonitor)), ("Window", hwnd));
            return OperationResult.Fail(ex.Message);
        }
    }

    public OperationResult CloseWindow(nint hwnd)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        try
        {
            // Asking the window is polite: a program with unsaved work gets to
            // ask. PostMessage returning false is the common refusal case for
            // elevated windows seen from an unelevated process.
            var posted = User32.PostMessage(hwnd, NativeConstants.WM_CLOSE, nint.Zero, nint.Zero);
            if (posted)
            {
                _logger.Info("DesktopOperation",
                    ("Operation", nameof(CloseWindow)),
                    ("Window", hwnd));
                return OperationResult.Ok();
            }

            // Read right after PostMessage, before any other call can overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            return error == NativeConstants.ERROR_ACCESS_DENIED
                ? OperationResult.Denied()
                : OperationResult.Fail($"WM_CLOSE could not be posted (error {error}).");
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(CloseWindow)), ("Window", hwnd));
            return OperationResult.Fail(ex.Message);
        }
    }

    public OperationResult PlaceOnTop(nint hwnd, int x, int y, int width, int height)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        // The overlay of the zone list: shown without becoming active, so the
        // program the user is working in keeps the keyboard focus while it is
        // open.
        const uint flags = NativeConstants.SWP_NOACTIVATE;

        return User32.SetWindowPos(hwnd, NativeConstants.HWND_TOPMOST, x, y, width, height, flags)
            ? OperationResult.Ok()
            : FromLastError("PlaceOnTop", hwnd);
    }

    public OperationResult SetNonActivating(nint hwnd, bool enabled)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        var exStyle = User32.GetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE);

        // WS_EX_TOOLWINDOW is set in both cases: it is what keeps an overlay out
        // of the taskbar and the alt-tab list.
        var next = enabled
            ? exStyle | NativeConstants.WS_EX_NOACTIVATE | NativeConstants.WS_EX_TOOLWINDOW
            : exStyle & ~NativeConstants.WS_EX_NOACTIVATE | NativeConstants.WS_EX_TOOLWINDOW;

        // An unchanged style skips the native write, so the call is a cheap no-op.
        if (exStyle == next)
        {
            return OperationResult.Ok();
        }

        // SetWindowLongPtr returns the previous value, which may legitimately be
        // zero; clearing the last error first lets a real failure be told apart
        // from a stale code of an unrelated earlier call.
        Marshal.SetLastSystemError(0);
        User32.SetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE, (nint)next);
        var error = Marshal.GetLastWin32Error();

        return error == 0 ? OperationResult.Ok() : FromLastError("SetNonActivating", hwnd);
    }

    public int? GetCornerPreference(nint hwnd)
    {
        // Null for a non-window as well as for whatever TryGetCornerPreference reports as null.
        return !IsWindow(hwnd) ? null : Dwmapi.TryGetCornerPreference(hwnd);
    }

    public OperationResult SetCornerPreference(nint hwnd, int preference)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        return Dwmapi.TrySetCornerPreference(hwnd, preference)
            ? OperationResult.Ok()
            : OperationResult.Fail("El gestor de ventanas del escritorio no ha aceptado el cambio.");
    }

    public OperationResult SetSquareCorners(nint hwnd, bool enabled)
    {
        return SetCornerPreference(hwnd, enabled
            ? Dwmapi.DWMWCP_DONOTROUND
            : Dwmapi.DWMWCP_DEFAULT);
    }

    public OperationResult SetBorderVisible(nint hwnd, bool visible)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        return Dwmapi.TrySetBorderVisible(hwnd, visible)
            ? OperationResult.Ok()
            : OperationResult.Fail("El gestor de ventanas del escritorio no ha aceptado el cambio.");
    }

    public OperationResult MoveWindowVisible(nint hwnd, int x, int y, int width, int height)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        var wanted = new WindowBounds(x, y, width, height);

        // The frame margins need both measurements: the visible bounds the DWM
        // reports and the placement rectangle SetWindowPos works with. A window
        // whose visible bounds cannot be read is moved as requested.
        var visible = Dwmapi.TryGetVisibleBounds(hwnd);
        if (visible is { } visibleBounds)
        {
            if (User32.GetWindowRect(hwnd, out var placed))
            {
                wanted = WindowFrame.Adjust(wanted, new WindowBounds(
                    placed.Left, placed.Top, placed.Right - placed.Left, placed.Bottom - placed.Top),
                    visibleBounds);
            }
        }

        return MoveWindow(hwnd, wanted.X, wanted.Y, wanted.Width, wanted.Height);
    }

    public OperationResult SetClickThrough(nint hwnd, bool enabled)
    {
        if (!IsWindow(hwnd))
        {
            return OperationResult.InvalidWindow();
        }

        var exStyle = User32.GetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE);
        var next = enabled
            ? exStyle | NativeConstants.WS_EX_TRANSPARENT
            : exStyle & ~NativeConstants.WS_EX_TRANSPARENT;

        // An unchanged style skips the native write, so the call is a cheap no-op.
        if (exStyle == next)
        {
            return OperationResult.Ok();
        }

        // A click-through indicator must not take the keyboard focus away from
        // the program it points at; combining this style with WS_EX_NOACTIVATE is
        // the caller's choice, not this method's.
        // The last-error slot has to be cleared first so that the stale code of
        // an unrelated earlier call is not reported as a failure of this one.
        Marshal.SetLastSystemError(0);
        User32.SetWindowLongPtr(hwnd, NativeConstants.GWL_EXSTYLE, (nint)next);
        var error = Marshal.GetLastWin32Error();

        return error == 0 ? OperationResult.Ok() : FromLastError("SetClickThrough", hwnd);
    }

    /// <summary>
    /// Must be called directly after the failing call, before anything else can overwrite the last
    /// error.
    /// </summary>
    private OperationResult FromLastError(string operation, nint hwnd)
    {
        var error = Marshal.GetLastWin32Error();
        _logger.Warn("NativeApiError", ("Operation", operation), ("Window", hwnd), ("Error", error));

        return error switch
        {
            NativeConstants.ERROR_ACCESS_DENIED =>
                OperationResult.Denied("Windows denied access to the window; it probably belongs to an elevated process."),
            NativeConstants.ERROR_INVALID_WINDOW_HANDLE =>
                OperationResult.InvalidWindow(),
            0 => OperationResult.Fail($"{operation} failed."),
            _ => OperationResult.Fail($"{operation} failed (Win32 error {error}).")
        };
    }
}
