/*
 * Adapts the host's desktop, window, settings and layout services to the settings window. Each
 * call forwards to the host, and a failed operation returns an error string while success returns
 * null. Desktops builds a snapshot: it lists the desktops, then assigns each top-level window to
 * its desktop, with the window's bounds scaled to fractions of the virtual screen. Creating,
 * describing removal of and removing a desktop all go through one AccionesEscritorios built from
 * the same host.
 */
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App;

/// <summary>Adapts <see cref="AppHost"/> to the boundary the settings window works against.</summary>
internal sealed class DatosVentana(AppHost host, Action<string?> ajustes, object? modeloAjustes = null) : VirtualDeskManager.App.ViewModels.IDatosVentana
{
    public void Save() => host.Configuration.SaveSettings();

    public void OpenSettings(string? section) => ajustes(section);

    public bool Dark
    {
        get => host.Settings.VdeskDark;
        set => host.Settings.VdeskDark = value;
    }

    /// <inheritdoc />
    public object? Settings => modeloAjustes;

    private readonly AccionesEscritorios _acciones = new(host);

    public IReadOnlyList<EscritorioDatos> Desktops()
    {
        var desktops = host.VirtualDesktops.GetDesktops();
        var actual = host.VirtualDesktops.GetCurrentDesktop()?.Id;
        // One empty list per desktop id, so a window whose desktop id is not among the listed
        // desktops is skipped below.
        var ventanas = desktops.ToDictionary(e => e.Id, _ => new List<VentanaEnEscritorio>());
        var pantalla = System.Windows.Forms.SystemInformation.VirtualScreen;
        // Clamped to 1 so an empty virtual screen cannot cause a division by zero.
        double ancho = Math.Max(1, pantalla.Width);
        double alto = Math.Max(1, pantalla.Height);
        var yo = Environment.ProcessId;
        foreach (var ventana in host.WindowManager.GetTopLevelWindows())
        {
            // Windows of this process and windows of the CoreWindow class are left out of the
            // snapshot.
            if (ventana.ProcessId == yo
                || string.Equals(ventana.ClassName, "Windows.UI.Core.CoreWindow", StringComparison.Ordinal))
            {
                continue;
            }
            var id = host.VirtualDesktops.GetWindowDesktopId(ventana.Handle);
            if (id is null || !ventanas.TryGetValue(id.Value, out var lista))
            {
                continue;
            }
            var r = ventana.Bounds;
            // Positions are fractions of the virtual screen: a window at X 960 on a 1920-wide
            // screen starting at 0 gets 0.5. A zero width is treated the same as minimized.
            lista.Add(new VentanaEnEscritorio(ventana.Handle, ventana.ProcessName, ventana.Title,
                (r.X - pantalla.X) / ancho, (r.Y - pantalla.Y) / alto,
                r.Width / ancho, r.Height / alto,
                ventana.IsMinimized || r.Width <= 0));
        }
        return desktops.Select(e => new EscritorioDatos(
            e.Id, e.Number, e.Name ?? "", e.Id == actual, ventanas[e.Id])).ToList();
    }

    public string? SwitchDesktop(Guid desktop)
    {
        var result = host.VirtualDesktops.SwitchToDesktop(desktop);
        // A failure with no message yields an empty string, so callers can test for null alone to
        // detect success.
        return result.IsSuccess ? null : result.Error ?? "";
    }

    public string? CreateDesktop() => _acciones.Crear();

    public EliminacionEscritorio? DescribeRemoval(Guid desktop, int windows) => _acciones.Describir(desktop, windows);

    public string? RemoveDesktop(Guid desktop) => _acciones.Eliminar(desktop);

    public string? RenameDesktop(Guid desktop, string name)
    {
        var result = host.VirtualDesktops.SetDesktopName(desktop, name);
        if (!result.IsSuccess)
        {
            return result.Error ?? "";
        }
        // Only a successful rename asks the desktop layout to remember.
        host.DesktopLayout.Remember();
        return null;
    }

    public string? MoveWindowToDesktop(nint window, Guid desktop)
    {
        var result = host.VirtualDesktops.MoveWindowToDesktop(window, desktop);
        return result.IsSuccess ? null : result.Error ?? "";
    }
}
