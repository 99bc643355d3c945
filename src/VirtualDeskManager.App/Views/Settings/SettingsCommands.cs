using System.Windows.Input;

namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// Los enlaces entre páginas de Ajustes ("abre la sección Copias…") avisan
/// con un comando enrutado. El parámetro del comando es la clave de sección
/// (<c>"backup"</c>, <c>"hotkeys"</c>...).
/// </summary>
public static class SettingsCommands
{
    /// <summary>
    /// The name doubles as the display text; it carries no input gestures.
    /// </summary>
    public static readonly RoutedUICommand GoToSection = new(
        nameof(GoToSection), nameof(GoToSection), typeof(SettingsCommands));
}
