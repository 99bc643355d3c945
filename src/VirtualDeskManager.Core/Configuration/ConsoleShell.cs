/*
 * Lists the console shell choices, along with the modes for desktop navigation.
 */
namespace VirtualDeskManager.Core.Configuration;

public enum ConsoleShell
{
    Cmd,
    PowerShell,
    PowerShellCore,
    WindowsTerminal,
    Custom
}

public enum DesktopNavigationMode
{
    SendInput,

    Disabled
}
