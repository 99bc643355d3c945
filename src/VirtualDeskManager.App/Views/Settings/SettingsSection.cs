using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// Una sección del panel de Ajustes: la página misma más lo estrictamente
/// necesario para saltar a ella desde el buscador. La página se instancia
/// antes de mostrar la ventana, con el mismo <c>DataContext</c> que ya
/// tenían (el <c>MainViewModel</c> compartido), para poder consultarla al
/// buscar sin tener que pasar todavía por pantalla.
/// </summary>
public sealed class SettingsSection : ObservableObject
{
    public SettingsSection(
        string key,
        string textKey,
        string glyph,
        System.Windows.FrameworkElement page)
    {
        Key = key;
        TextKey = textKey;
        Glyph = glyph;
        Page = page;
    }

    /// <summary>Identificador estable de la sección, como se referencia desde fuera.</summary>
    public string Key { get; }

    /// <summary>Sufijo de las claves de texto (<c>Nav.{TextKey}</c> / <c>Page.{TextKey}.Intro</c>).</summary>
    public string TextKey { get; }

    public string Glyph { get; }

    public System.Windows.FrameworkElement Page { get; }

    /// <summary>
    /// Read from Loc on each access, so the current language is always used; bindings update only
    /// after RefreshTexts.
    /// </summary>
    public string Title => Loc.Get($"Nav.{TextKey}");

    public string Intro => Loc.Get($"Page.{TextKey}.Intro");

    public string Help => Loc.Get($"Page.{TextKey}.Help");

    /// <summary>
    /// Vuelve a leer los textos, para que rotular al cambiar de idioma con
    /// la ventana ya abierta no obligue a cerrarla y reabrirla.
    /// </summary>
    public void RefreshTexts()
    {
        // Raising these makes bound navigation items and titles reread the localized text.
        Raise(nameof(Title));
        Raise(nameof(Intro));
        Raise(nameof(Help));
    }

    public override string ToString()
    {
        return Title;
    }
}
