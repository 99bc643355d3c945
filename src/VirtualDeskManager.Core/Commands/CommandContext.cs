namespace VirtualDeskManager.Core.Commands;

/// <summary>
/// Additional information that accompanies a command, such as where it was triggered from.
/// </summary>
public sealed record CommandContext(CommandSource Source, nint TargetWindow = 0)
{
    /// <summary>
    /// Hotkey and tray commands carry no target window; zero means none was given.
    /// </summary>
    public static CommandContext FromHotkey() => new(CommandSource.Hotkey);
    public static CommandContext FromTray() => new(CommandSource.Tray);
    public static CommandContext FromUi(nint targetWindow = 0) => new(CommandSource.UserInterface, targetWindow);
    /// <summary>
    /// Rules always act on a specific window, so the window is required here.
    /// </summary>
    public static CommandContext FromRule(nint targetWindow) => new(CommandSource.Rule, targetWindow);
}
