using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Enlace;

/// <summary>
/// Saca las capturas del escaparate a una carpeta: dispara las ventanas por el mismo código en el
/// que el usuario las lanza, con un estado de ejemplo.
/// </summary>
public static class Escaparate
{
    /// <summary>
    /// Writes one PNG per theme, light first and then dark, named with the theme and a numeric
    /// order prefix, for example "claro-0-escritorios.png".
    /// </summary>
    public static void Run(string carpeta)
    {
        Directory.CreateDirectory(carpeta);
        // Forces the Spanish strings so the captures never depend on the machine's language.
        Loc.Instance.Use("es");

        foreach (bool oscuro in new[] { false, true })
        {
            var c = oscuro ? "oscuro" : "claro";

            // la imagen de portada de la página: los escritorios
            Capturar(vm => new VentanaVdesk(vm, oscuro),
                     Path.Combine(carpeta, $"{c}-0-escritorios.png"),
                     vm => vm.Seccion = SeccionVdesk.Escritorios);
        }
    }

    private static void Capturar(Func<VentanaVdeskViewModel, Window> crear, string fichero,
        Action<VentanaVdeskViewModel> preparar)
    {
        // Each capture gets a fresh view model over new sample data, so one theme's state never
        // carries into the next.
        var vm = new VentanaVdeskViewModel(Datos());
        preparar(vm);

        var ventana = crear(vm);
        ventana.WindowStartupLocation = WindowStartupLocation.Manual;
        // The window has to be shown for layout and rendering to run; placing it at -20000 keeps
        // it off screen.
        ventana.Left = ventana.Top = -20000;   // tiene que mostrarse, pero que no se vea
        ventana.ShowActivated = false;
        ventana.ShowInTaskbar = false;
        ventana.Show();
        // Forces layout now so ActualWidth and ActualHeight are valid before the bitmap is sized.
        ventana.UpdateLayout();

        var marco = (FrameworkElement)ventana.Content;
        // Renders at physical pixels, for example 800 wide at a scale of 1.5 gives a 1200 pixel
        // bitmap at 144 DPI.
        var dpi = VisualTreeHelper.GetDpi(ventana).DpiScaleX;

        var rtb = new RenderTargetBitmap((int)(marco.ActualWidth * dpi), (int)(marco.ActualHeight * dpi),
                                         96 * dpi, 96 * dpi, PixelFormats.Pbgra32);
        // El MarcoRedondeado es transparente, y lo que queda detrás es el infolayer del
        // escritorio real debajo de la ventana: sea cual sea ese escritorio, se colaba una banda
        // amarilla en lo alto de las capturas, y de paso la misma máquina sacaba dos PNG distintos.
        // Se pinta el marco con el color de la ventana antes de dibujar encima.
        var fondo = new DrawingVisual();
        using (var dc = fondo.RenderOpen())
            dc.DrawRectangle(ventana.Background, null,
                             new Rect(0, 0, marco.ActualWidth, marco.ActualHeight));
        rtb.Render(fondo);
        // The frame is drawn after the background so it lands on top.
        rtb.Render(marco);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using (var stream = File.Create(fichero))
            encoder.Save(stream);

        ventana.Close();
    }

    private static Ejemplo Datos() => new();

    // ------------------------------------------------------------ ejemplo ---

    private sealed class Ejemplo : IDatosVentana
    {
        public void Save() { }
        public void OpenSettings(string? section) { }
        public bool Dark { get; set; }
        public object? Settings { get; } = null;

        /// <summary>
        /// New Guids on every call, so desktop ids differ between captures; the fourth desktop has
        /// an empty name on purpose.
        /// </summary>
        public IReadOnlyList<EscritorioDatos> Desktops() =>
        [
            new(Guid.NewGuid(), 1, "Trabajo", true, [Ventana(1, "Teams", 0.18, 0.45, 0.42, 0.40),
                                                     Ventana(2, "Outlook", 0.48, 0.20, 0.48, 0.55),
                                                     Ventana(3, "EXCEL", 0.04, 0.08, 0.55, 0.60)]),
            new(Guid.NewGuid(), 2, "Correo", false, [Ventana(4, "msedge", 0.50, 0.30, 0.45, 0.55),
                                                     Ventana(5, "olk", 0.05, 0.10, 0.65, 0.70)]),
            new(Guid.NewGuid(), 3, "Desarrollo", false, [Ventana(6, "msedge", 0.42, 0.55, 0.50, 0.40),
                                                         Ventana(7, "WindowsTerminal", 0.55, 0.15, 0.40, 0.45),
                                                         Ventana(8, "Code", 0.03, 0.05, 0.62, 0.75)]),
            new(Guid.NewGuid(), 4, "", false, [Ventana(9, "Spotify", 0.12, 0.12, 0.75, 0.70)]),
        ];

        /// <summary>
        /// The actions return null and do nothing, so nothing is changed during a capture.
        /// </summary>
        public string? SwitchDesktop(Guid desktop) => null;
        public string? CreateDesktop() => null;
        public EliminacionEscritorio? DescribeRemoval(Guid desktop, int windows) => null;
        public string? RemoveDesktop(Guid desktop) => null;
        public string? RenameDesktop(Guid desktop, string name) => null;
        public string? MoveWindowToDesktop(nint window, Guid desktop) => null;

        /// <summary>
        /// The sample number doubles as the window handle, and the program name fills both name
        /// fields.
        /// </summary>
        internal static VentanaEnEscritorio Ventana(int n, string programa, double x, double y, double w, double h) =>
            new((nint)n, programa, programa, x, y, w, h, false);
    }
}
