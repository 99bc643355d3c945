using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.App.Views.Settings;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using ResourceDictionary = System.Windows.ResourceDictionary;
using Separator = System.Windows.Controls.Separator;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Uri = System.Uri;
using Vector = System.Windows.Vector;
using Window = System.Windows.Window;

using CheckBox = System.Windows.Controls.CheckBox;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using FrameworkElement = System.Windows.FrameworkElement;
using IValueConverter = System.Windows.Data.IValueConverter;
using ListBox = System.Windows.Controls.ListBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Visibility = System.Windows.Visibility;
using SystemParameters = System.Windows.SystemParameters;

namespace VirtualDeskManager.App.Views.Enlace;

/// <summary>
///     La ventana nativa del Vdesk: a la izquierda el acceso a ajustes y el cambio de tema; en el área, los
///     escritorios con sus ventanas, y encima las páginas de Automatizaciones y Distribuir cuando toca.
/// </summary>
public partial class VentanaVdesk : Window
{
    // Las paletas propias: los colores vienen de aquí y no del tema de la plataforma, para que la ventana se vea
    // igual también en un Windows oscuro.
    private const string Claro = "Views/Enlace/TemaMacClaro.xaml";
    private const string Oscuro = "Views/Enlace/TemaMacOscuro.xaml";

    private readonly VentanaVdeskViewModel _vm;
    private readonly Func<PanelAjustes>? _crearAjustes;
    private PanelAjustes? _ajustes;
    private bool _oscuro;

    // Las mismas páginas, una sola vez: salir y volver a entrar a Automatizaciones no recrea la vista, ni la
    // de Distribuir su DataContext. Son las páginas del panel de Ajustes, no copias.
    private FrameworkElement? _automatizaciones;
    private FrameworkElement? _distribuir;

    // El arrastre de una ventana a otro escritorio.
    private Point _desde;
    private bool _pulsada;

    public VentanaVdesk(VentanaVdeskViewModel viewModel, bool? oscuro = null, Func<PanelAjustes>? crearAjustes = null)
    {
        _crearAjustes = crearAjustes;

        // Los conversores que usa el XAML, antes de cargarlo.
        Resources["NullToCollapsed"] = new VacioOculto();
        // Both keys share one converter: null or an empty string collapses the element, anything
        // else shows it.
        Resources["EmptyToCollapsed"] = new VacioOculto();
        // Inverted: null or empty shows the element, anything else collapses it.
        Resources["EmptyToVisible"] = new VacioOculto { AlReves = true };
        // The light palette is merged before InitializeComponent so the XAML finds its keys on
        // load; PonerTema later swaps it by matching "TemaMac" in its path.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(Claro, UriKind.Relative)
        });
        // Runs before the view model is assigned, because PonerTema below uses HostAjustes,
        // ScrollPaginas and IconoTema, which exist only after this call.
        InitializeComponent();

        _vm = viewModel;
        DataContext = viewModel;
        // Removing a desktop asks first; the default button is No, and only an explicit Yes
        // returns true.
        viewModel.Escritorios.Confirmar = pregunta =>
            MessageBox.Show(this, pregunta, "Virtual Desk Manager", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

        PonerTema(oscuro ?? viewModel.Oscuro);
        // The handle does not exist yet, so the dark title bar can only be set once the native
        // window is created; PonerTema also tries but skips while the handle is zero.
        SourceInitialized += (_, _) => PonerBarraDeTitulo();

        // La sección la cambia el modelo de vista; la ventana pone la página que le toca.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VentanaVdeskViewModel.Seccion))
            {
                PonerPagina();
            }
        };
        // The page is chosen on load too, in case the view model already points at a section
        // before the window is shown.
        Loaded += (_, _) =>
        {
            PonerPagina();
            viewModel.Abierta();
        };
        Closed += (_, _) => viewModel.Cerrada();
    }

    /// <summary>Si la ventana está en modo oscuro.</summary>
    private bool EsOscuro => _oscuro;

    private void PonerTema(bool oscuro)
    {
        _oscuro = oscuro;
        var tema = new Uri(oscuro ? Oscuro : Claro, UriKind.Relative);

        // La paleta se sustituye en su sitio, no se añade otra detrás de la de base.
        var rec = Resources.MergedDictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("TemaMac") ?? false);
        if (rec != null)
        {
            Resources.MergedDictionaries.Remove(rec);
        }

        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = tema });

        // Los ajustes llevan el tema Fluent de la plataforma con la paleta encima.
        HostAjustes.Resources.MergedDictionaries.Clear();
        HostAjustes.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/PresentationFramework.Fluent;component/Themes/Fluent.{(oscuro ? "Dark" : "Light")}.xaml")
        });
        HostAjustes.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = tema });

        // Las páginas de Automatizaciones y Distribuir llevan los mismos diccionarios que los ajustes.
        ScrollPaginas.Resources.MergedDictionaries.Clear();
        // New dictionaries are built from the same Source rather than reusing the instances, so
        // each host gets its own copy to merge.
        foreach (var re in HostAjustes.Resources.MergedDictionaries)
        {
            ScrollPaginas.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = re.Source });
        }

        // The icon shows the theme a click switches to, not the current one.
        IconoTema.Text = oscuro ? "\uE706" : "\uE708"; // la acción de volver, no el estado
        PonerBarraDeTitulo();
    }

    /// <summary>Si está la página de ajustes delante.</summary>
    public bool EnAjustes => HostAjustes.Visibility == Visibility.Visible;

    /// <summary>
    ///     Abre la página de ajustes en lugar de la vista del Vdesk, en la sección que se le indique; su botón de
    ///     volver la cierra. No crea una ventana: es la misma página del panel, en su sitio.
    /// </summary>
    public void MostrarAjustes(string? seccion)
    {
        if (_crearAjustes == null)
        {
            return;
        }

        // The settings panel is built once and reused; the Volver handler is attached only at
        // creation, so it is never subscribed twice.
        if (_ajustes == null)
        {
            _ajustes = _crearAjustes();
            _ajustes.Volver += (_, _) => OcultarAjustes();
            HostAjustes.Content = _ajustes;
        }
        else if (!EnAjustes)
        {
            _ajustes.Refrescar();
        }

        HostAjustes.Visibility = Visibility.Visible;
        // Hidden, not Collapsed: the desktop view keeps its layout while settings cover it.
        VistaVdesk.Visibility = Visibility.Hidden;
        Title = $"Virtual Desk Manager · {Loc.Get("Vdesk.Settings")}";
        // A null section keeps whatever section the panel was last showing.
        if (seccion != null)
        {
            _ajustes.GoTo(seccion);
        }
    }

    public void OcultarAjustes()
    {
        HostAjustes.Visibility = Visibility.Collapsed;
        VistaVdesk.Visibility = Visibility.Visible;
        Title = "Virtual Desk Manager";
    }

    /// <summary>La barra de título es de Windows, y se pinta del color que toque.</summary>
    private void PonerBarraDeTitulo()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized the handle is zero and there is no native window to paint.
        if (hwnd != 0)
        {
            Dwmapi.TrySetDarkTitleBar(hwnd, EsOscuro);
        }
    }

    private void CambiarTema(object sender, RoutedEventArgs e)
    {
        var oscuro = !EsOscuro;
        _vm.Oscuro = oscuro;
        PonerTema(oscuro);
    }

    // ---------------------------------------------------------------------
    // Automatizaciones y Distribuir, en las páginas de ajustes de siempre,
    // no en copias.
    // ---------------------------------------------------------------------

    /// <summary>
    ///     El selector de Ajustes no se queda seleccionado: al elegirlo se deselecciona y se abren los ajustes.
    /// </summary>
    private void AbrirAjustes(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection re-raises SelectionChanged with index -1; the >= 0 check stops
        // that second call from reopening settings.
        if (sender is ListBox box && box.SelectedIndex >= 0)
        {
            box.SelectedIndex = -1;
            MostrarAjustes(null);
        }
    }

    /// <summary>
    ///     Distribuir y Automatizaciones son las páginas del panel de Ajustes —las mismas vistas y el mismo
    ///     MainViewModel—, no copias suyas. Se crean la primera vez que se entra por una de las dos y se
    ///     reutilizan; el panel de ajustes se crea aquí si aún no existía.
    /// </summary>
    private void PonerPagina()
    {
        var main = _vm.Ajustes as MainViewModel;
        // With no MainViewModel or neither section active, the overlay is hidden and its content
        // dropped, leaving the desktop list visible.
        if (main == null || (!_vm.EnAutomatizaciones && !_vm.EnDistribuir))
        {
            ScrollPaginas.Visibility = Visibility.Collapsed;
            HostPaginas.Content = null;
            return;
        }

        // The pages share the settings panel's view model, so the panel is created here too, with
        // the same Volver wiring as in MostrarAjustes.
        if (_ajustes == null && _crearAjustes != null)
        {
            _ajustes = _crearAjustes();
            _ajustes.Volver += (_, _) => OcultarAjustes();
            HostAjustes.Content = _ajustes;
        }

        // Each page is created on first use and kept, so its state survives leaving and coming
        // back.
        HostPaginas.Content = _vm.EnAutomatizaciones
            ? _automatizaciones ??= new AutomationsPage { DataContext = main }
            : _distribuir ??= new ZonesPage { DataContext = main };
        ScrollPaginas.Visibility = Visibility.Visible;
        // Every switch starts at the top, even when returning to a page already scrolled.
        ScrollPaginas.ScrollToTop();
    }

    // ---------------------------------------------------------------------
    // Los escritorios: pasarse a uno con un clic, y su menú.
    // ---------------------------------------------------------------------

    private static EscritorioVista? EscritorioDe(object sender) => (sender as FrameworkElement)?.DataContext as EscritorioVista;

    /// <summary>Soltar el botón sobre un escritorio que no está delante lleva a él, y cancela el arrastre pendiente.</summary>
    private void TarjetaPulsada(object sender, MouseButtonEventArgs e)
    {
        // A button release on the card ends any pending press, so a later move doesn't start a
        // drag.
        _pulsada = false;
        // Clicking the desktop already in front does nothing.
        if (EscritorioDe(sender) is { Actual: false } donde)
        {
            donde.IrCommand.Execute(null);
        }
    }

    /// <summary>
    ///     El menú de un escritorio, que cuelga de su botón: ir a él si no está delante, renombrarlo, y borrarlo si
    ///     hay más de uno.
    /// </summary>
    private void MenuEscritorio(object sender, RoutedEventArgs e)
    {
        var escritorio = EscritorioDe(sender);
        if (escritorio == null)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = (UIElement)sender,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        var ir = new MenuItem { Header = Loc.Get("Vdesk.GoToDesktop"), IsEnabled = !escritorio.Actual };
        ir.Click += (_, _) => escritorio.IrCommand.Execute(null);
        menu.Items.Add(ir);

        var renombrar = new MenuItem { Header = Loc.Get("Vdesk.Rename") };
        renombrar.Click += (_, _) =>
        {
            string? nombre = TextPromptWindow.Ask(this, Loc.Get("Vdesk.Rename"), Loc.Get("Vdesk.DesktopName"), escritorio.Datos.Nombre);
            if (nombre != null)
            {
                escritorio.Seccion.Renombrar(escritorio, nombre);
            }
        };
        menu.Items.Add(renombrar);

        menu.Items.Add(new Separator());

        // Read once when the menu opens; the menu is rebuilt on every click, so it doesn't go
        // stale between openings.
        bool hayVarios = escritorio.Seccion.HayVarios;
        var borrar = new MenuItem
        {
            Header = Loc.Get("Desktops.Remove"),
            Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38)),
            IsEnabled = hayVarios,

            // Atenuado, no oculto: el aviso dice por qué no se puede.
            ToolTip = hayVarios ? null : Loc.Get("Desktops.RemoveLast"),
        };
        // Without this a disabled item shows no tooltip, and the reason it can't be removed would
        // be hidden.
        ToolTipService.SetShowOnDisabled(borrar, true);
        borrar.Click += (_, _) => escritorio.Seccion.Eliminar(escritorio);
        menu.Items.Add(borrar);

        menu.IsOpen = true;
        // Marked handled so the click doesn't bubble on to the card underneath.
        e.Handled = true;
    }

    // ---------------------------------------------------------------------
    // Mover una ventana de un escritorio a otro: soltarla sobre otro escritorio.
    // ---------------------------------------------------------------------

    /// <summary>Se recuerda dónde se ha pulsado; el arrastre no se abre hasta que el puntero se ha movido.</summary>
    private void EmpezarArrastre(object sender, MouseButtonEventArgs e)
    {
        // Measured in window coordinates, the same frame ArrastrarVentana compares against.
        _desde = e.GetPosition(this);
        _pulsada = true;
    }

    private void ArrastrarVentana(object sender, MouseEventArgs e)
    {
        // Any move without a pending press, with the button released, or over a non-window item
        // cancels the pending drag.
        if (!_pulsada || e.LeftButton != MouseButtonState.Pressed || (sender as FrameworkElement)?.DataContext is not VentanaMiniatura tarjeta)
        {
            _pulsada = false;
            return;
        }

        // Un movimiento corto sigue siendo un clic.
        var paso = e.GetPosition(this) - _desde;
        // The drag starts once either axis reaches the system threshold; with a threshold of 4, a
        // move of (3, 3) is still a click, while (4, 0) starts the drag.
        if (Math.Abs(paso.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(paso.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Cleared before DoDragDrop, which blocks until the drop, so moves during the drag don't
        // start another.
        _pulsada = false;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(VentanaMiniatura), tarjeta), DragDropEffects.Move);
    }

    /// <summary>Acepta una ventana arrastrada sobre cualquier escritorio.</summary>
    private void VentanaEncima(object sender, DragEventArgs e)
    {
        // The drop is refused over anything that isn't a desktop card or doesn't carry a window.
        bool encaja = e.Data.GetDataPresent(typeof(VentanaMiniatura)) && EscritorioDe(sender) != null;
        e.Effects = encaja ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void SoltarVentana(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(VentanaMiniatura)) is VentanaMiniatura tarjeta && EscritorioDe(sender) is { } donde)
        {
            // The move goes through the target desktop's section, even when the window is already
            // on that desktop.
            donde.Seccion.Mover(tarjeta.Ventana.Handle, donde);
            e.Handled = true;
        }
    }

    private sealed class VacioOculto : IValueConverter
    {
        public bool AlReves { get; init; }

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => (value is null || (value is string texto && texto.Length == 0)) != AlReves ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
