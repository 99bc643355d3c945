using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
///     The keyboard, mouse and hardware input structures used with SendInput.
/// </summary>
public struct KEYBDINPUT
{
    public ushort wVk;
    public ushort wScan;
    public uint dwFlags;
    public uint time;
    /// <summary>
    /// Pointer sized, so the structure size differs between 32 and 64 bit processes.
    /// </summary>
    public nuint dwExtraInfo;
}

public struct MOUSEINPUT
{
    public int dx;
    public int dy;
    public uint mouseData;
    public uint dwFlags;
    public uint time;
    public nuint dwExtraInfo;
}

public struct HARDWAREINPUT
{
    public uint uMsg;
    public ushort wParamL;
    public ushort wParamH;
}

/// <summary>
/// One event for SendInput: <see cref="type"/> says which member of the union is meant.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct INPUT
{
    public uint type;
    public InputUnion Union;

    /// <summary>
    /// The keyboard member of the union, for INPUT_KEYBOARD events.
    /// </summary>
    public KEYBDINPUT ki
    {
        readonly get => Union.ki;
        set => Union.ki = value;
    }
}

/// <summary>
/// The three event kinds share one place, so INPUT has the size of the largest, MOUSEINPUT.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct InputUnion
{
    [FieldOffset(0)] public MOUSEINPUT mi;
    [FieldOffset(0)] public KEYBDINPUT ki;
    [FieldOffset(0)] public HARDWAREINPUT hi;
}
