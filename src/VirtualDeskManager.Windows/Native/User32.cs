using System.Runtime.InteropServices;
using System.Text;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// P/Invoke declarations for user32.dll.
/// </summary>
/// <remarks>
/// The constants are the <see cref="NativeConstants"/> values under the names the callers use, so
/// files that import this class with <c>using static</c> reach them bare.
/// </remarks>
public static class User32
{
    public const int GWL_STYLE = NativeConstants.GWL_STYLE;
    public const int GWL_EXSTYLE = NativeConstants.GWL_EXSTYLE;
    public const long WS_EX_TOOLWINDOW = NativeConstants.WS_EX_TOOLWINDOW;
    public const long WS_EX_LAYERED = NativeConstants.WS_EX_LAYERED;
    public const int LWA_ALPHA = NativeConstants.LWA_ALPHA;

    public const uint SWP_NOACTIVATE = NativeConstants.SWP_NOACTIVATE;
    public const uint SWP_SHOWWINDOW = NativeConstants.SWP_SHOWWINDOW;
    public const int SW_HIDE = NativeConstants.SW_HIDE;
    public const int SW_SHOWNORMAL = NativeConstants.SW_SHOWNORMAL;

    public const uint MOD_NOREPEAT = NativeConstants.MOD_NOREPEAT;
    public const uint WM_HOTKEY = NativeConstants.WM_HOTKEY;

    public const int WH_KEYBOARD_LL = NativeConstants.WH_KEYBOARD_LL;
    public const int HC_ACTION = NativeConstants.HC_ACTION;
    public const uint WM_KEYDOWN = NativeConstants.WM_KEYDOWN;
    public const uint WM_KEYUP = NativeConstants.WM_KEYUP;
    public const uint WM_SYSKEYDOWN = NativeConstants.WM_SYSKEYDOWN;
    public const uint WM_SYSKEYUP = NativeConstants.WM_SYSKEYUP;
    public const uint LLKHF_INJECTED = NativeConstants.LLKHF_INJECTED;

    public const ushort VK_SHIFT = NativeConstants.VK_SHIFT;
    public const ushort VK_CONTROL = NativeConstants.VK_CONTROL;
    public const ushort VK_MENU = NativeConstants.VK_MENU;
    public const ushort VK_LWIN = NativeConstants.VK_LWIN;
    public const ushort VK_RWIN = NativeConstants.VK_RWIN;
    public const ushort VK_LSHIFT = NativeConstants.VK_LSHIFT;
    public const ushort VK_RSHIFT = NativeConstants.VK_RSHIFT;
    public const ushort VK_LCONTROL = NativeConstants.VK_LCONTROL;
    public const ushort VK_RCONTROL = NativeConstants.VK_RCONTROL;
    public const ushort VK_LMENU = NativeConstants.VK_LMENU;
    public const ushort VK_RMENU = NativeConstants.VK_RMENU;

    /// <summary>
    /// MapVirtualKey's translation from a virtual key to the unshifted character it produces.
    /// </summary>
    public const uint MAPVK_VK_TO_CHAR = 2;

    public const uint EVENT_SYSTEM_FOREGROUND = NativeConstants.EVENT_SYSTEM_FOREGROUND;
    public const uint EVENT_OBJECT_LOCATIONCHANGE = NativeConstants.EVENT_OBJECT_LOCATIONCHANGE;
    public const uint WINEVENT_OUTOFCONTEXT = NativeConstants.WINEVENT_OUTOFCONTEXT;
    public const uint WINEVENT_SKIPOWNPROCESS = NativeConstants.WINEVENT_SKIPOWNPROCESS;
    public const int OBJID_WINDOW = NativeConstants.OBJID_WINDOW;
    public const int CHILDID_SELF = NativeConstants.CHILDID_SELF;
    public const uint STATE_SYSTEM_INVISIBLE = NativeConstants.STATE_SYSTEM_INVISIBLE;

    /// <summary>
    /// WNDPROC: the window procedure of a registered class.
    /// </summary>
    public delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// WINEVENTPROC: receives the events a SetWinEventHook hook asked for.
    /// </summary>
    public delegate void WinEventProcDelegate(
        nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime);

    /// <summary>
    /// The hook procedure of WH_KEYBOARD_LL; lParam points to a <see cref="KBDLLHOOKSTRUCT"/>.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// WNDENUMPROC: returning <see langword="false"/> stops the enumeration.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// MONITORENUMPROC: returning <see langword="false"/> stops the enumeration.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// cbSize must be set before the structure is passed to GetLastInputInfo; dwTime is a tick
    /// count in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hWnd, StringBuilder text, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder className, int nMaxCount);

    /// <summary>
    /// The window's title, or an empty string when it has none.
    /// </summary>
    public static string GetWindowTitle(nint hwnd)
    {
        var length = GetWindowTextLength(hwnd);
        if (length <= 0) return "";

        // The buffer holds the text and its terminating null.
        var builder = new StringBuilder(length + 1);
        return GetWindowText(hwnd, builder, builder.Capacity) > 0 ? builder.ToString() : "";
    }

    /// <summary>
    /// The window's class name, or an empty string when it cannot be read.
    /// </summary>
    public static string GetWindowClassName(nint hwnd)
    {
        // 256 characters is the longest class name Windows allows.
        var builder = new StringBuilder(256);
        return GetClassName(hwnd, builder, builder.Capacity) > 0 ? builder.ToString() : "";
    }

    /// <summary>
    /// The pointer-sized form exists only in 64-bit user32.dll.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint value);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint crKey, byte bAlpha, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT rect);

    /// <summary>
    /// cbSize must be set and rgstate allocated before the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetTitleBarInfo(nint hwnd, ref TITLEBARINFO info);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc callback, nint dwData);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Zero means the call failed or timed out.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    public static extern nint SendMessageTimeout(
        nint hWnd, uint msg, nint wParam, nint lParam, uint fuFlags, uint uTimeout, out nint result);

    /// <summary>
    /// Returns 0 on WM_QUIT and -1 on error.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    public static extern int GetMessage(out MSG message, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessage(ref MSG message);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns the class atom, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode)]
    public static extern bool UnregisterClass(string className, nint hInstance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(
        uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height,
        nint parent, nint menu, nint hInstance, nint param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// The high bit is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    public static extern uint MapVirtualKey(uint code, uint mapType);

    /// <summary>
    /// Returns how many events were inserted; cbSize must be Marshal.SizeOf&lt;INPUT&gt;().
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int cbSize);

    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint hMod, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int code, nint wParam, nint lParam);

    /// <summary>
    /// Returns 0 on failure. With WINEVENT_OUTOFCONTEXT the callback runs on the calling thread,
    /// which must pump messages.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWinEventHook(
        uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProcDelegate proc,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);
}
