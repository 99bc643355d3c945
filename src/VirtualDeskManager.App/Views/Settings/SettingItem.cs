using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// Base de todo lo que se puede buscar en Ajustes: una fila suelta
/// (<see cref="SettingRow"/>) y las tarjetas de "Tu sistema"
/// (<see cref="SettingCard"/>) llevan la misma información que el panel
/// de ayuda y el buscador leen.
/// </summary>
public abstract class SettingItem : ContentControl
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    static SettingItem()
    {
        // Rows are not focusable or tab stops themselves; keyboard focus goes to the editors
        // inside them, and F1 finds the row by walking up.
        FocusableProperty.OverrideMetadata(
            typeof(SettingItem),
            new FrameworkPropertyMetadata(false));
        KeyboardNavigation.IsTabStopProperty.OverrideMetadata(
            typeof(SettingItem),
            new FrameworkPropertyMetadata(false));
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>Dato suelto que se muestra al lado («Recomendado: …», «Requiere reiniciar».</summary>
    public static readonly DependencyProperty TipProperty =
        DependencyProperty.Register(
            nameof(Tip),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    public string Tip
    {
        get => (string)GetValue(TipProperty);
        set => SetValue(TipProperty, value);
    }

    /// <summary>Ayuda larga de ese ajuste concreto, que aparece en el panel al pedirla.</summary>
    public static readonly DependencyProperty HelpProperty =
        DependencyProperty.Register(
            nameof(Help),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    public string Help
    {
        get => (string)GetValue(HelpProperty);
        set => SetValue(HelpProperty, value);
    }

    public static readonly DependencyProperty IsHighlightedProperty =
        DependencyProperty.Register(
            nameof(IsHighlighted),
            typeof(bool),
            typeof(SettingItem),
            new PropertyMetadata(false));

    /// <summary>
    /// Marca el ajuste como iluminado para que se vea de un vistazo. La usa
    /// el buscador al mostrar un resultado y se apaga sola, para que no quede
    /// siempre llamativo: la búsqueda indica dónde está, no dónde queda.
    /// </summary>
    public bool IsHighlighted
    {
        get => (bool)GetValue(IsHighlightedProperty);
        set => SetValue(IsHighlightedProperty, value);
    }

    private DispatcherTimer? _highlight;

    /// <summary>
    /// Enciende y apaga solo la marca de resaltado. El aspecto de «destacado»
    /// se pinta en la plantilla.
    /// </summary>
    public void Flash()
    {
        // Flashing again before the timer ends restarts the full interval instead of leaving two
        // timers that would turn it off early.
        _highlight?.Stop();
        IsHighlighted = true;

        // The highlight lasts 1600 ms, a little over a second and a half.
        _highlight = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
        _highlight.Tick += (_, _) =>
        {
            _highlight?.Stop();
            IsHighlighted = false;
        };

        _highlight.Start();
    }

    /// <summary>
    /// Texto con el que el buscador encuentra este ajuste: título,
    /// descripción, dato suelto y ayuda larga juntos.
    /// </summary>
    public string SearchText =>
        string.Join(" ", [Header, Description, Tip, Help]);
}

/// <summary>
/// Una fila suelta de Ajustes.
/// </summary>
public sealed class SettingRow : SettingItem
{
    static SettingRow()
    {
        // Looks up a default style keyed by SettingRow, so the row's template lives in a theme
        // resource dictionary.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SettingRow),
            new FrameworkPropertyMetadata(typeof(SettingRow)));
    }
}

/// <summary>
/// Una tarjeta de "Tu sistema".
/// </summary>
public sealed class SettingCard : SettingItem
{
    static SettingCard()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SettingCard),
            new FrameworkPropertyMetadata(typeof(SettingCard)));
    }
}
