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
