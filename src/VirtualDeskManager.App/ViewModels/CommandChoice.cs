using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>Una posibilidad del desplegable de comandos de una zona.</summary>
public sealed class CommandChoice
{
    public CommandChoice(CommandType type)
    {
        Type = type;
        Display = UiText.Command(type);
    }

    public CommandType Type { get; }

    public string Display { get; }

    /// <summary>Ir a un escritorio y mover a un escritorio van seguidos del número del escritorio.</summary>
    public bool NeedsDesktopNumber => Type is CommandType.SwitchToDesktop or CommandType.MoveWindowToDesktop;
}
