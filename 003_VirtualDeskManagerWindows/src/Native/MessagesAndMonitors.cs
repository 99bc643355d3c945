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
