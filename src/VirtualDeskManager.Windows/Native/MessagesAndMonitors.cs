using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.Native;

public struct MSG
{
    public nint hwnd;
    public uint message;
    public nint wParam;
    public nint lParam;
    public uint time;
    public POINT pt;
}

public struct KBDLLHOOKSTRUCT
{
    public uint vkCode;
    public uint scanCode;
    public uint flags;
    public uint time;
    public nuint dwExtraInfo;
}

public struct POINT
{
    public int X;
    public int Y;
}

/// <summary>
/// Right and Bottom are exclusive: Left 100 and Right 900 give a width of 800.
/// </summary>
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
}

public struct SIZE
{
    public int cx;
    public int cy;
}

/// <summary>
/// cbSize must be set to the structure size before the structure is passed to GetMonitorInfo.
/// </summary>
public struct MONITORINFO
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
}

/// <summary>
/// cbSize must be set before the call; rgstate is a fixed block of six state values, so the array
/// must be marshalled with exactly that length.
/// </summary>
public struct TITLEBARINFO
{
    public uint cbSize;
    public RECT rcTitleBar;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public uint[] rgstate;
}

/// <summary>
/// The window class that RegisterClassEx takes. cbSize must be set to the structure size, and the
/// delegate in lpfnWndProc must stay alive for as long as the class is registered.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct WNDCLASSEX
{
    public uint cbSize;
    public uint style;
    public User32.WndProcDelegate lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public nint hInstance;
    public nint hIcon;
    public nint hCursor;
    public nint hbrBackground;
    public string? lpszMenuName;
    public string lpszClassName;
    public nint hIconSm;
}
