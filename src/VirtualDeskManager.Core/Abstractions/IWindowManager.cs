/*
 * Contract for operations on window handles: querying and enumerating windows and monitors,
 * moving, resizing, activating and closing windows, and changing topmost, click-through,
 * activation, corner and border styles. The mutating methods return OperationResult, while queries
 * return plain values.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface IWindowManager
{
    nint GetForegroundWindow();

    WindowInfo GetWindowInfo(nint hwnd);

    IReadOnlyList<WindowInfo> GetTopLevelWindows();

    /// <summary>
    /// Lets callers confirm that a handle still refers to a window before passing it to the
    /// mutating methods.
    /// </summary>
    bool IsWindow(nint hwnd);

    bool IsAlwaysOnTop(nint hwnd);

    bool IsManageableWindow(nint hwnd);

    uint GetWindowProcessId(nint hwnd);

    OperationResult SetAlwaysOnTop(nint hwnd, bool enabled);

    OperationResult MoveWindow(nint hwnd, int x, int y, int width, int height);

    OperationResult MoveWindowVisible(nint hwnd, int x, int y, int width, int height);

    OperationResult SetWindowState(nint hwnd, WindowVisualState state);

    OperationResult ActivateWindow(nint hwnd);

    OperationResult CloseWindow(nint hwnd);

    IReadOnlyList<MonitorInfo> GetMonitors();

    MonitorInfo GetMonitorAtCursor();

    OperationResult MoveWindowToMonitor(nint hwnd, int monitorNumber);

    OperationResult SetNonActivating(nint hwnd, bool enabled);

    OperationResult SetClickThrough(nint hwnd, bool enabled);

    /// <summary>
    /// Nullable, so callers must handle the case where no corner preference value comes back.
    /// </summary>
    int? GetCornerPreference(nint hwnd);

    OperationResult SetCornerPreference(nint hwnd, int preference);

    OperationResult SetSquareCorners(nint hwnd, bool enabled);

    OperationResult SetBorderVisible(nint hwnd, bool visible);

    OperationResult PlaceOnTop(nint hwnd, int x, int y, int width, int height);
}
