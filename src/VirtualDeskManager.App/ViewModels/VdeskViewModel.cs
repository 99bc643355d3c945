using System.Collections.ObjectModel;
using System.Windows.Threading;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>Una ventana pintada en una miniatura del escritorio virtual.</summary>
public sealed record VentanaEnEscritorio(IntPtr Handle, string Programa, string Titulo,
                                         double X, double Y, double Ancho, double Alto, bool Minimizada);

/// <summary>Lo que la vista necesita saber de un escritorio, sin ser dueña de nada.</summary>
public sealed record EscritorioDatos(Guid Id, int Numero, string Nombre, bool Actual,
                                    IReadOnlyList<VentanaEnEscritorio> Ventanas);

/// <summary>
/// La gestión activa de los escritorios virtuales.
///
/// Vive en su propia sección y se actualiza sola mientras se mira: si fuera solo a demanda, de toda
/// esta herramienta lo único que pasa cada segundo —cambiar de escritorio con Win+Tab— sería lo
/// único que la gestión no reflejaría.
/// </summary>
public sealed class EscritoriosVista : ObservableObject
{
    private readonly IDatosVentana _datos;

    /// <summary>
    /// Lo que la ventana —que es quien sabe de diálogos— aporta para preguntar antes de hacer
    /// algo que no tiene vuelta atrás.
    /// </summary>
    public Func<string, bool>? Confirmar { get; set; }

    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(2) };
    private string _aviso = "";

    public EscritoriosVista(IDatosVentana datos)
    {
        _datos = datos;
        NuevoCommand = new RelayCommand(Nuevo);
        _reloj.Tick += (_, _) => Refrescar();
    }

    /// <summary>Lo que se pinta: una tarjeta por escritorio, al final la de «nuevo».</summary>
    public ObservableCollection<object> Tarjetas { get; } = [];

    public RelayCommand NuevoCommand { get; }

    public string Aviso { get => _aviso; set => Set(ref _aviso, value); }

    /// <summary>
    /// Se refresca mientras se mira —y nada más. Que actualice cada dos segundos mientras es el panel
    /// de detrás, sin llegar a verse, sería trabajar por gusto.
    /// </summary>
    public void Visible(bool seVe)
    {
        // Refreshing before starting the timer shows current data at once, instead of two seconds
        // later.
        if (seVe) { Refrescar(); _reloj.Start(); } else _reloj.Stop();
    }

    /// <summary>
    /// Se deja sin tocar cuando nada ha cambiado —que es casi siempre—, para que el reloj de los
    /// segundos no reconstruya las tarjetas y borre la de renombrar con todo lo que llevara escrito.
    /// </summary>
    private string _huella = "";

    public void Refrescar()
    {
        var escritorios = _datos.Desktops();
        // Qué hay allí, las miniaturas, también: una ventana que se abra o se cierre sin cambiar
        // de escritorio no puede dejarse fuera de la comparación.
        var huella = string.Join("|", escritorios.Select(e =>
            $"{e.Id}:{e.Nombre}:{e.Actual}:" + string.Join(",", e.Ventanas.Select(v =>
                $"{v.Handle}@{v.X:0.00},{v.Y:0.00},{v.Ancho:0.00},{v.Alto:0.00},{v.Minimizada}"))));
        // The comparison runs on the rounded text. Position or size changes below 0.005 leave the
        // same fingerprint, so the cards are not rebuilt.
        if (huella == _huella) return;
        _huella = huella;
        // Clearing replaces every card, including any rename field in progress. This is why the
        // fingerprint check comes first.
        Tarjetas.Clear();
        foreach (var e in escritorios)
            Tarjetas.Add(new EscritorioVista(e, Colores[(e.Numero - 1) % Colores.Length], this));
        // The "new" card is always added last, after every desktop.
        Tarjetas.Add(new NuevaTarjeta(NuevoCommand));
    }

    public void Eliminar(EscritorioVista escritorio)
    {
        // Quien sabe lo que se pierde es el dato: describe lo que pasará y, si hay algo que
        // preguntar, se pregunta antes de quitarlo.
        var que = _datos.DescribeRemoval(escritorio.Datos.Id, escritorio.Datos.Ventanas.Count);
        // A null description means nothing is removed. Only the notice is shown.
        if (que is null) { Aviso = Loc.Get("Desktops.RemoveLast"); return; }
        // A confirmation is asked only when there is a question. If no Confirmar is set, the
        // removal is cancelled, because only an explicit true goes ahead.
        if (que.Pregunta() is { } pregunta && Confirmar?.Invoke(pregunta) != true) return;
        // A message from the removal takes priority. Without one, the description supplies the
        // "done" text.
        Aviso = _datos.RemoveDesktop(escritorio.Datos.Id) ?? que.Hecho();
        // Emptying the fingerprint forces the next refresh to rebuild even if the data text
        // happens to match.
        _huella = ""; // Lo que se ve ya no es lo que aparece: que se rehaga.
        Refrescar();
    }


    /// <summary>Solo tiene sentido estar aquí con más de uno: con uno nada se puede mover.</summary>
    public bool HayVarios => Tarjetas.OfType<EscritorioVista>().Skip(1).Any();

    internal void IrA(EscritorioVista escritorio)
    {
        // A null result means success, so the previous notice is cleared to an empty string.
        Aviso = _datos.SwitchDesktop(escritorio.Datos.Id) ?? "";
        _huella = ""; // el actual ha cambiado: que se pinte como toca la próxima vez.
        Refrescar();
    }

    public void Renombrar(EscritorioVista escritorio, string nombre)
    {
        // The name is trimmed before it is stored, so a name of only spaces arrives as an empty
        // string. Nombre then falls back to the numbered name.
        Aviso = _datos.RenameDesktop(escritorio.Datos.Id, nombre.Trim()) ?? "";
        _huella = ""; // que se pinte el nombre nuevo sin esperar a que algo más cambie.
        Refrescar();
    }

    /// <summary>
    /// Manda una ventana a otro escritorio. Moverla al escritorio en el que ya está no hace
    /// nada, y no hay para qué anunciarlo.
    /// </summary>
    public void Mover(nint ventana, EscritorioVista destino)
    {
        // The window is already listed on the target, so nothing is sent and no notice is written.
        if (destino.Datos.Ventanas.Any(v => v.Handle == ventana)) return;
        var aviso = _datos.MoveWindowToDesktop(ventana, destino.Datos.Id);
        // The notice uses the shown name, which may be the numbered fallback.
        Aviso = aviso ?? Loc.Format("Vdesk.WindowMoved", destino.Nombre);
        _huella = ""; // Lo que se ve ya no es lo que aparece: que se rehaga.
        Refrescar();
    }

    private void Nuevo()
    {
        // A null result means success and clears any earlier notice.
        Aviso = _datos.CreateDesktop() ?? "";
        _huella = ""; // que el escritorio nuevo aparezca al instante, sin esperar al reloj.
        Refrescar();
    }

    public static readonly string[] Colores = ["#007AFF", "#FF9500", "#AF52DE", "#34C759",
                                              "#FF2D55", "#5AC8FA", "#FFCC00", "#8E8E93"];
}

/// <summary>La tarjeta para añadir, al final de la fila.</summary>
public sealed record NuevaTarjeta(RelayCommand Crear);

/// <summary>
/// Un escritorio virtual, pintado.
///
/// Su miniatura la dibuja la vista: cada ventana es una caja a escala del escritorio, con el
/// título encima.
/// </summary>
public sealed class EscritorioVista
{
    /// <summary>La miniatura mide 226×124: el mismo escritorio, a la escala con que se pinta.</summary>
    public const double AnchoMiniatura = 226, AltoMiniatura = 124;

    private readonly EscritoriosVista _seccion;

    public EscritorioVista(EscritorioDatos datos, string color, EscritoriosVista seccion)
    {
        Datos = datos;
        Color = color;
        _seccion = seccion;
        // The card only asks its section to switch. The section owns refreshing afterwards.
        IrCommand = new RelayCommand(() => _seccion.IrA(this));
        // A lo más un puñado: el resto cabe en el título de la tarjeta.
        Miniaturas = datos.Ventanas
            .Where(v => !v.Minimizada && v.Ancho > 0.02 && v.Alto > 0.02)
            .Take(8).Reverse()
            .Select(v => new VentanaMiniatura(v, AnchoMiniatura, AltoMiniatura)).ToList();
    }

    public EscritorioDatos Datos { get; }

    /// <summary>El nombre guardado, o el del número cuando nadie se lo ha puesto (no el Guid).</summary>
    public string Nombre => Datos.Nombre.Length > 0 ? Datos.Nombre : Loc.Format("Vdesk.DesktopN", Datos.Numero);
    public string Color { get; }
    public bool Actual => Datos.Actual;
    /// <summary>
    /// Exactly one window uses its own singular text. Zero and every other count use the numbered
    /// form.
    /// </summary>
    public string Cuantas => Datos.Ventanas.Count == 1 ? Loc.Get("Vdesk.OneWindow")
                                                      : Loc.Format("Vdesk.WindowsCount", Datos.Ventanas.Count);

    public IReadOnlyList<VentanaMiniatura> Miniaturas { get; }

    public RelayCommand IrCommand { get; }
    public EscritoriosVista Seccion => _seccion;
}

/// <summary>Una ventana, en su sitio dentro de la miniatura del escritorio.</summary>
public sealed class VentanaMiniatura
{
    public VentanaMiniatura(VentanaEnEscritorio ventana, double ancho, double alto)
    {
        Ventana = ventana;
        // X and Y are clamped to 0..1 first, so a window partly off screen still starts inside the
        // thumbnail.
        Izquierda = Math.Clamp(ventana.X, 0, 1) * ancho;
        Arriba = Math.Clamp(ventana.Y, 0, 1) * alto;
        // Each size is capped to what is left between the start and the right edge, then raised to
        // at least 24 px. For example X=0.9 and Ancho=0.5 give min(0.5, 0.1)×226 = 22.6, which
        // becomes 24.
        Ancho = Math.Max(24, Math.Min(ventana.Ancho, 1 - Math.Clamp(ventana.X, 0, 1)) * ancho);
        // This is the same rule for height, with a floor of 18 px. For example Y=0.95 and Alto=0.3
        // give 0.05×124 = 6.2, which becomes 18.
        Alto = Math.Max(18, Math.Min(ventana.Alto, 1 - Math.Clamp(ventana.Y, 0, 1)) * alto);
    }

    public VentanaEnEscritorio Ventana { get; }
    public double Izquierda { get; }
    public double Arriba { get; }
    public double Ancho { get; }
    public double Alto { get; }

    /// <summary>Lo que se lee dentro de la caja: el programa y, si cabe, el título.</summary>
    public string Programa => Ventana.Programa;
    public string Detalle => Ventana.Programa + " — " + Ventana.Titulo;
}

/// <summary>Esqueleto de la ventana Virtual Desktop: navegación + páginas hermanas.</summary>
public sealed class VentanaVdeskViewModel : ObservableObject
{
    private readonly IDatosVentana _datos;

    public VentanaVdeskViewModel(IDatosVentana datos)
    {
        _datos = datos;
        AjustesCommand = new RelayCommand(() => _datos.OpenSettings());
        Escritorios = new EscritoriosVista(datos);
    }

    /// <summary>La gestión activa de los escritorios, con su propia sección.</summary>
    public EscritoriosVista Escritorios { get; }

    /// <summary>La configuración de este perfil (Ajustes pasa a página hermana, no diálogo).</summary>
    public object? Ajustes => _datos.Settings;

    public bool Oscuro
    {
        get => _datos.Dark;
        set
        {
            // The value is saved and announced only on a real change, so re-setting the same value
            // writes nothing.
            if (_datos.Dark != value)
            {
                _datos.Dark = value;
                _datos.Save();
                Raise(nameof(Oscuro));
            }
        }
    }

    /// <summary>La ventana abre o se cierra: que no siga vigilando mientras no se mira.</summary>
    public void Abierta() => Escritorios.Visible(Seccion == SeccionVdesk.Escritorios);
    /// <summary>
    /// Closing always stops the timer, whatever the section.
    /// </summary>
    public void Cerrada() => Escritorios.Visible(false);

    public RelayCommand AjustesCommand { get; }

    private SeccionVdesk _seccion;
    public SeccionVdesk Seccion
    {
        get => _seccion;
        // Set returns true only when the section actually changed. All dependent properties are
        // raised together, and the refresh timer follows the section.
        set { if (Set(ref _seccion, value)) { Raise(nameof(Titulo)); Raise(nameof(Subtitulo)); Raise(nameof(EnEscritorios));
                                              Raise(nameof(EnAutomatizaciones)); Raise(nameof(EnDistribuir));
                                              // Solo se actualiza mientras se miran los escritorios.
                                              Escritorios.Visible(value == SeccionVdesk.Escritorios); } }
    }

    public bool EnEscritorios => Seccion == SeccionVdesk.Escritorios;
    public bool EnAutomatizaciones => Seccion == SeccionVdesk.Automatizaciones;
    public bool EnDistribuir => Seccion == SeccionVdesk.Distribuir;

    public string Titulo => Loc.Get(Seccion switch
    {
        SeccionVdesk.Automatizaciones => "Nav.Automations",
        SeccionVdesk.Distribuir => "Nav.Zones",
        _ => "Nav.Desktops",
    });

    public string Subtitulo => Loc.Get(Seccion switch
    {
        SeccionVdesk.Automatizaciones => "Page.Automations.Intro",
        SeccionVdesk.Distribuir => "Page.Zones.Intro",
        _ => "Vdesk.DesktopsHint",
    });
}

/// <summary>Una plantilla, con su nombre: lo que la lista muestra.</summary>
public sealed class ZoneTemplateChoice(VirtualDeskManager.Core.Zones.ZoneTemplate template)
{
    public VirtualDeskManager.Core.Zones.ZoneTemplate Template => template;
    /// <summary>
    /// The localization key is built from the enum name, e.g. "Zone." followed by the template.
    /// </summary>
    public string Display => Loc.Get($"Zone.{template}");
    /// <summary>
    /// ToString returns the same text, so a list without a template shows the localized name.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>Un rectángulo de zona, ya en píxeles del lienzo.</summary>
public sealed record ZonePreviewRect(double Left, double Top, double Width, double Height, int Number);
