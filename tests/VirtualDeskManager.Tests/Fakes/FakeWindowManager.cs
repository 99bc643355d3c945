/*
 * Stands in for the window manager in tests. Windows live in a dictionary keyed by handle and
 * monitors in a list, and the foreground window and corner preferences are plain settable state.
 * Each change method logs and reports through Change. Change returns a canned result from Results
 * when one is set for that method name; otherwise it replaces the stored WindowInfo with an
 * updated copy built by Copy. Queries read the dictionary directly and treat unknown handles as
 * absent.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Tests.Fakes;

/// <summary>
/// In-memory IWindowManager: windows and monitors are plain lists, every call that changes
/// something is recorded in <see cref="Calls"/>, and <see cref="Results"/> can make a call fail.
/// </summary>
public sealed class FakeWindowManager : IWindowManager
{
    public Dictionary<nint, WindowInfo> Windows { get; } = new();

    /// <summary>
    /// Starts with one primary 1920x1080 monitor numbered 1 at the origin; tests add more to model
    /// a second display.
    /// </summary>
    public List<MonitorInfo> Monitors { get; } = new() { Monitor(1, 0, 1920, 1080, primary: true) };

    public nint Foreground { get; set; }

    public Dictionary<nint, int?> CornerPreferences { get; } = new();

    /// <summary>Calls as "Name(hwnd,args)", in order.</summary>
    public List<string> Calls { get; } = new();

    /// <summary>A result to return instead of success, by method name.</summary>
    public Dictionary<string, OperationResult> Results { get; } = new();

    /// <summary>
    /// Both rectangles start at y 0, and the work area is 40 pixels shorter than the monitor. So
    /// Monitor(2, 1920, 1280, 1024) covers x 1920 to 3200 with a 1280x984 work area.
    /// </summary>
    public static MonitorInfo Monitor(int number, int x, int width, int height, bool primary = false) =>
        new(number, new WindowBounds(x, 0, width, height), new WindowBounds(x, 0, width, height - 40), primary);

    /// <summary>Adds a window and returns it.</summary>
    public WindowInfo Add(nint handle, string process = "app.exe", WindowBounds bounds = default, string title = "",
        string className = "", bool topMost = false, bool maximized = false, bool minimized = false, uint processId = 100)
    {
        var window = new WindowInfo
        {
            Handle = handle, ProcessName = process, Title = title, ClassName = className, Bounds = bounds,
            IsTopMost = topMost, IsMaximized = maximized, IsMinimized = minimized, ProcessId = processId, IsVisible = true,
        };
        // Adding an existing handle replaces the whole entry, which tests use to change a window's
        // bounds or state between steps.
        Windows[handle] = window;
        return window;
    }

    public nint GetForegroundWindow() => Foreground;

    public WindowInfo GetWindowInfo(nint hwnd) => Windows.GetValueOrDefault(hwnd)!;

    public IReadOnlyList<WindowInfo> GetTopLevelWindows() => Windows.Values.ToList();

    public bool IsWindow(nint hwnd) => Windows.ContainsKey(hwnd);

    public bool IsAlwaysOnTop(nint hwnd) => Windows.GetValueOrDefault(hwnd)?.IsTopMost == true;

    public bool IsManageableWindow(nint hwnd) => Windows.ContainsKey(hwnd);

    public uint GetWindowProcessId(nint hwnd) => Windows.GetValueOrDefault(hwnd)?.ProcessId ?? 0;

    public OperationResult SetAlwaysOnTop(nint hwnd, bool enabled) =>
        Change(nameof(SetAlwaysOnTop), hwnd, $"{enabled}", w => Copy(w, topMost: enabled));

    public OperationResult MoveWindow(nint hwnd, int x, int y, int width, int height) =>
        Change(nameof(MoveWindow), hwnd, $"{x},{y},{width},{height}", w => Copy(w, bounds: new WindowBounds(x, y, width, height)));

    public OperationResult MoveWindowVisible(nint hwnd, int x, int y, int width, int height) =>
        Change(nameof(MoveWindowVisible), hwnd, $"{x},{y},{width},{height}", w => Copy(w, bounds: new WindowBounds(x, y, width, height)));

    public OperationResult SetWindowState(nint hwnd, WindowVisualState state) =>
        Change(nameof(SetWindowState), hwnd, $"{state}",
            w => Copy(w, maximized: state == WindowVisualState.Maximized, minimized: state == WindowVisualState.Minimized));

    public OperationResult ActivateWindow(nint hwnd) => Change(nameof(ActivateWindow), hwnd, "", w => w);

    public OperationResult CloseWindow(nint hwnd)
    {
        var result = Change(nameof(CloseWindow), hwnd, "", w => w);
        // The window leaves the dictionary only when Change succeeds, so a failing Results entry
        // keeps it open.
        if (result.IsSuccess) Windows.Remove(hwnd);
        return result;
    }

    public IReadOnlyList<MonitorInfo> GetMonitors() => Monitors;

    /// <summary>
    /// Always answers the first monitor, wherever the cursor is.
    /// </summary>
    public MonitorInfo GetMonitorAtCursor() => Monitors[0];

    public OperationResult MoveWindowToMonitor(nint hwnd, int monitorNumber) => Change(nameof(MoveWindowToMonitor), hwnd, $"{monitorNumber}", w => w);

    public OperationResult SetNonActivating(nint hwnd, bool enabled) => Change(nameof(SetNonActivating), hwnd, $"{enabled}", w => w);

    public OperationResult SetClickThrough(nint hwnd, bool enabled) => Change(nameof(SetClickThrough), hwnd, $"{enabled}", w => w);

    public int? GetCornerPreference(nint hwnd) => CornerPreferences.GetValueOrDefault(hwnd);

    public OperationResult SetCornerPreference(nint hwnd, int preference)
    {
        // The preference is stored before Change runs, so it is kept even when Results makes the
        // call fail.
        CornerPreferences[hwnd] = preference;
        return Change(nameof(SetCornerPreference), hwnd, $"{preference}", w => w);
    }

    public OperationResult SetSquareCorners(nint hwnd, bool enabled) => Change(nameof(SetSquareCorners), hwnd, $"{enabled}", w => w);

    public OperationResult SetBorderVisible(nint hwnd, bool visible) => Change(nameof(SetBorderVisible), hwnd, $"{visible}", w => w);

    public OperationResult PlaceOnTop(nint hwnd, int x, int y, int width, int height) =>
        Change(nameof(PlaceOnTop), hwnd, $"{x},{y},{width},{height}", w => Copy(w, bounds: new WindowBounds(x, y, width, height)));

    private OperationResult Change(string name, nint hwnd, string args, Func<WindowInfo, WindowInfo> apply)
    {
        // Calls read as the handle in decimal followed by the arguments when there are any.
        // Activating 0x10 logs ActivateWindow(16), and a move logs
        // MoveWindow(16,x,y,width,height).
        Calls.Add($"{name}({hwnd}{(args.Length > 0 ? "," + args : "")})");
        if (Results.TryGetValue(name, out var result)) return result;
        // A handle that is not in the dictionary is still logged and reported as success, with
        // nothing changed.
        if (Windows.TryGetValue(hwnd, out var window)) Windows[hwnd] = apply(window);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Builds a new WindowInfo from the listed fields of the old one, replacing only the arguments
    /// that are not null. This lets SetWindowState clear minimised while setting maximised in one
    /// copy.
    /// </summary>
    private static WindowInfo Copy(WindowInfo w, bool? topMost = null, bool? maximized = null, bool? minimized = null, WindowBounds? bounds = null) => new()
    {
        Handle = w.Handle, ProcessId = w.ProcessId, VirtualDesktopId = w.VirtualDesktopId, ProcessName = w.ProcessName,
        ExecutablePath = w.ExecutablePath, Title = w.Title, ClassName = w.ClassName, IsVisible = w.IsVisible,
        IsTopMost = topMost ?? w.IsTopMost, IsMinimized = minimized ?? w.IsMinimized, IsMaximized = maximized ?? w.IsMaximized,
        Bounds = bounds ?? w.Bounds,
    };
}
