namespace VirtualDeskManager.Core.Models;

/// <summary>
/// None stands for no command.
/// </summary>
public enum CommandType
{
    None,
    SwitchDesktopLeft,
    SwitchDesktopRight,
    SwitchToDesktop,
    MoveWindowLeft,
    MoveWindowRight,
    MoveWindowToDesktop,
    ToggleAlwaysOnTop,
    TogglePinWindow,
    TogglePinApplication,
    RestoreWindowLayout,
    MoveWindowToZone,

    /// <summary>Show the all-desktops overlay.</summary>
    ShowAllDesktops,

    /// <summary>Dismiss the all-desktops overlay.</summary>
    HideAllDesktops,

    /// <summary>Open the desktop grid overlay.</summary>
    ShowDesktopGrid,

    /// <summary>Close the desktop grid overlay.</summary>
    HideDesktopGrid,

    /// <summary>Toggle the desktop grid overlay.</summary>
    ToggleDesktopGrid,

    /// <summary>Toggle the drop-down console.</summary>
    ToggleDropDownConsole,

    /// <summary>Toggle the drop-down console's pinned state.</summary>
    ToggleDropDownConsolePin
}

/// <summary>
/// Flags combine bitwise, e.g. Control | Shift is 6. NoRepeat sits far above the key bits so it can
/// ride along with any combination.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
    NoRepeat = 0x4000
}
