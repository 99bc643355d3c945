/*
 * Identifies where a command came from: a hotkey, the tray, the user interface or a rule.
 */
namespace VirtualDeskManager.Core.Commands;

public enum CommandSource
{
    Hotkey,
    Tray,
    UserInterface,
    Rule
}
