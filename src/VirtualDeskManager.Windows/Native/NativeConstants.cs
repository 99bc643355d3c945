/*
 * Named Win32 values shared by the native wrappers, grouped by the API they feed. Within each
 * group the values are bit flags to be OR'd together, or single codes compared for equality.
 * ShellShortcut builds its injected keystrokes from the VK_ and KEYEVENTF_ values, and the Dwmapi
 * helpers count a call as successful only when it returns S_OK.
 */
namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// Constants scattered throughout Win32 headers (winuser.h, basetsd.h,
/// etc.) that the P/Invoke declarations in this assembly depend on.
/// </summary>
public static class NativeConstants
{
    // Window messages
    public const uint WM_NCHITTEST = 0x0084;
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_CLOSE = 0x0010;
    public const uint WM_QUIT = 0x0012;
    public const uint WM_HOTKEY = 0x0312;
    public const uint WM_DISPLAYCHANGE = 0x007E;
    public const uint WM_POWERBROADCAST = 0x0218;
    /// <summary>
    /// The PBT_ values arrive as the wParam of WM_POWERBROADCAST. Both resume codes can occur, so a
    /// resume check should accept either.
    /// </summary>
    public const int PBT_APMRESUMESUSPEND = 7;
    public const int PBT_APMRESUMEAUTOMATIC = 18;
    /// <summary>
    /// Private messages are WM_APP plus an offset, within 0x8000 to 0xBFFF.
    /// </summary>
    public const uint WM_APP = 0x8000;
    public const uint WM_CLIPBOARDUPDATE = 0x031D;

    // Window long indices / extended window styles
    public const int GWL_STYLE = -16;
    /// <summary>
    /// A window can carry several extended styles at once, so test each flag with a bitwise AND
    /// rather than by equality.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const long WS_EX_TOPMOST = 0x00000008L;
    public const long WS_EX_TOOLWINDOW = 0x00000080L;
    public const long WS_EX_TRANSPARENT = 0x00000020L;
    public const long WS_EX_NOACTIVATE = 0x08000000L;
    public const long WS_EX_LAYERED = 0x00080000L;

    // Classic (non-client) styles
    public const long WS_CAPTION = 0x00C00000L;
    public const long WS_THICKFRAME = 0x00040000L;
    public const long WS_SYSMENU = 0x00080000L;
    public const long WS_MINIMIZEBOX = 0x00020000L;
    public const long WS_MAXIMIZEBOX = 0x00010000L;
    public const long WS_BORDER = 0x00800000L;
    /// <summary>
    /// These are flags for SetLayeredWindowAttributes, which has effect only on a window with
    /// WS_EX_LAYERED.
    /// </summary>
    public const int LWA_COLORKEY = 0x00000001;
    public const int LWA_ALPHA = 0x00000002;

    // Low-level keyboard hook
    public const int WH_KEYBOARD_LL = 13;
    public const int HC_ACTION = 0;
    public const uint WM_KEYDOWN = 0x0100;
    public const uint WM_KEYUP = 0x0101;
    public const uint WM_SYSKEYDOWN = 0x0104;
    public const uint WM_SYSKEYUP = 0x0105;
    /// <summary>
    /// A hook sees this bit on keys from SendInput, including the keys ShellShortcut injects, so a
    /// hook can tell them apart from real keystrokes.
    /// </summary>
    public const uint LLKHF_INJECTED = 0x00000010;

    /// <summary>
    /// Side-specific codes; VK_SHIFT, VK_CONTROL and VK_MENU below match either side.
    /// </summary>
    public const ushort VK_LCONTROL = 0xA2;
    public const ushort VK_RCONTROL = 0xA3;
    public const ushort VK_LMENU = 0xA4; // left Alt
    public const ushort VK_RMENU = 0xA5; // right Alt (AltGr)
    public const ushort VK_LSHIFT = 0xA0; // left Shift
    public const ushort VK_RSHIFT = 0xA1; // right Shift

    // SetWindowPos flags
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;

    // ShowWindow states
    public const int SW_HIDE = 0x00;
    public const int SW_SHOWNORMAL = 0x01;
    public const int SW_SHOWMINIMIZED = 0x02;
    public const int SW_MAXIMIZE = 0x03;
    public const int SW_SHOW = 0x05;
    public const int SW_MINIMIZE = 0x06;
    public const int SW_RESTORE = 0x09;

    // GetWindow relationship and WINEVENT notifications observed.
    public const uint GW_OWNER = 4;
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_OBJECT_CREATE = 0x8000;
    public const uint EVENT_OBJECT_DESTROY = 0x8001;
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    public const uint EVENT_OBJECT_HIDE = 0x8003;
    public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    public const uint EVENT_OBJECT_REORDER = 0x8004;
    public const uint EVENT_SYSTEM_MOVESIZESTART = 0x000A;
    public const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    /// <summary>
    /// An accessibility state bit, tested within an object's state, not an event id.
    /// </summary>
    public const uint STATE_SYSTEM_INVISIBLE = 0x00008000;

    // WM_NCHITTEST results
    public const int HTNOWHERE = 0;
    public const int HTCLIENT = 1;
    public const int HTCAPTION = 2;
    public const int HTSYSMENU = 3;
    public const int HTMINBUTTON = 8;
    public const int HTMAXBUTTON = 9;
    public const int HTCLOSE = 20;

    // SendMessageTimeout flags
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    // Extended window style
    public const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;

    // SetWinEventHook / WINEVENT flags
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    /// <summary>
    /// WINEVENT_OUTOFCONTEXT is zero, so OR-ing it changes nothing; for example, OUTOFCONTEXT |
    /// SKIPOWNPROCESS is 2.
    /// </summary>
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    public const int OBJID_WINDOW = 0;
    public const int CHILDID_SELF = 0;

    // RegisterHotKey modifiers
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>
    /// With MOD_NOREPEAT, holding the combination down does not produce repeated WM_HOTKEY
    /// messages.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    // Virtual key codes
    public const ushort VK_SHIFT = 0x10;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_MENU = 0x12; // Alt
    public const ushort VK_LEFT = 0x25;
    public const ushort VK_RIGHT = 0x27;
    public const ushort VK_LWIN = 0x5B;
    public const ushort VK_RWIN = 0x5C;
    /// <summary>
    /// Letter keys share their uppercase ASCII code: 'D' is 0x44.
    /// </summary>
    public const ushort VK_D = 0x44;
    public const ushort VK_F4 = 0x73;
    public const ushort VK_TAB = 0x09;
    public const ushort VK_ESCAPE = 0x1B;

    // SendInput flags
    public const uint INPUT_KEYBOARD = 1;
    /// <summary>
    /// ShellShortcut.Key sets EXTENDEDKEY only when asked, as Send does for VK_LWIN; a press
    /// carries no KEYUP bit, and the matching release adds it.
    /// </summary>
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    // MONITORINFO.dwFlags
    public const uint MONITORINFOF_PRIMARY = 0x00000001;

    // Process access rights
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    // Win32 error codes shared across runtimes.
    public const int ERROR_ACCESS_DENIED = 5;
    public const int ERROR_INVALID_WINDOW_HANDLE = 1400;
    public const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;

    // HRESULT codes.
    public const int S_OK = 0;
    /// <summary>
    /// A 0x8007xxxx HRESULT wraps Win32 code xxxx: E_ACCESSDENIED wraps 5 and E_INVALIDARG wraps
    /// 0x57 (87). unchecked is needed because both values exceed int.MaxValue.
    /// </summary>
    public const int E_ACCESSDENIED = unchecked((int)0x80070005);
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    // SetWindowPos sentinels
    public static readonly nint HWND_TOP = (nint)0;
    public static readonly nint HWND_BOTTOM = (nint)1;
    public static readonly nint HWND_TOPMOST = (nint)(-1);
    public static readonly nint HWND_NOTOPMOST = (nint)(-2);
    public static readonly nint HWND_MESSAGE = (nint)(-3);
}
