using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App;

/// <summary>
/// What removing a desktop will do to it: where its windows go, and what else is using it. Shown as a
/// question before anything is removed, because the consequences are worth knowing first and unknowable
/// after.
/// </summary>
/// <param name="Ventanas">how many windows are on it</param>
/// <param name="Automatizaciones">how many rules would be left naming a desktop that no longer exists</param>
public sealed record EliminacionEscritorio(
    string Nombre,
    string Destino,
    int Ventanas,
    int Automatizaciones)
{
    /// <summary>
    /// What the confirmation asks — or nothing at all, when there is nothing to warn about, in which case
    /// removing the desktop is certain enough not to need asking about.
    /// </summary>
    public string? Pregunta()
    {
        // No windows to move and no rules left pointing at it, so null means remove without
        // asking.
        if (Ventanas == 0 && Automatizaciones == 0)
        {
            return null;
        }

        var lineas = new List<string> { Loc.Format("Desktops.RemoveQuestion", Nombre) };
        if (Ventanas > 0)
        {
            // Singular and plural use separate strings rather than one with a count, so "1
            // windows" never appears.
            lineas.Add(Ventanas == 1
                ? Loc.Format("Desktops.RemoveOneWindow", Destino)
                : Loc.Format("Desktops.RemoveWindows", Ventanas, Destino));
        }

        if (Automatizaciones > 0)
        {
            lineas.Add(Automatizaciones == 1
                ? Loc.Get("Desktops.RemoveOneRule") : Loc.Format("Desktops.RemoveRules", Automatizaciones));
        }

        // Blank line between parts: the question, then the windows, then the rules, in that order.
        return string.Join("\n\n", lineas);
    }

    public string Hecho() => Ventanas > 0
        ? Loc.Format("Desktops.RemovedWithWindows", Nombre, Destino)
        : Loc.Format("Desktops.Removed", Nombre);
}

/// <summary>
/// Actions on the desktops themselves — not on anything that's open, and not on the layout. They all do
/// the same thing once they've worked out what to do: say whether it worked, and remember the new
/// arrangement if it did.
/// </summary>
public sealed class AccionesEscritorios(AppHost host)
{
    private IVirtualDesktopService Escritorios => host.VirtualDesktops;

    /// <summary>Whether removing a desktop does anything — false where the windows framework can't do it.</summary>
    public bool PuedeEliminar => Escritorios.Capabilities.CanRemoveDesktop;

    /// <summary>True where the framework can create a desktop.</summary>
    public bool PuedeCrear => Escritorios.Capabilities.CanCreateDesktop;

    /// <summary>
    /// A new desktop, made as new rather than where you are: the one you're on stays where you left it.
    /// </summary>
    public string? Crear()
    {
        // Captured before creating, because the new desktop may become current; switching back
        // afterwards keeps the user where they were, even when creation failed.
        var anterior = Escritorios.GetCurrentDesktop()?.Id;
        var nuevo = Escritorios.CreateDesktop();
        // With no current desktop there is nothing to return to, so no switch is attempted.
        if (anterior is { } original)
        {
            Escritorios.SwitchToDesktop(original);
        }

        // Checked only after switching back, so a failed create still restores the original
        // desktop; the layout is saved only on success.
        if (nuevo is null)
        {
            return Loc.Get("Common.Failed");
        }

        host.DesktopLayout.Remember();
        return null;
    }

    /// <summary>What removing this desktop would mean, ready for the confirmation.</summary>
    public EliminacionEscritorio? Describir(Guid escritorio, int ventanas)
    {
        var escritorios = Escritorios.GetDesktops();
        var desde = escritorios.FirstOrDefault(d => d.Id == escritorio);
        var hacia = DesktopRemoval.Destination(escritorios, escritorio);
        // Null when the desktop is gone or there is nowhere for its windows to go; the caller then
        // has nothing to ask.
        if (desde is null || hacia is null)
        {
            return null;
        }

        // Counted against the current desktop list, so the number shown matches the state at the
        // moment of asking.
        var automatizaciones = DesktopRemoval.RulesUsing(host.Configuration.Rules, escritorios, escritorio).Count;
        return new EliminacionEscritorio(Nombre(desde), Nombre(hacia), ventanas, automatizaciones);
    }

    /// <summary>
    /// Removes the desktop. Never the last one — that's the platform's rule, not ours.
    /// </summary>
    public string? Eliminar(Guid escritorio)
    {
        if (!PuedeEliminar)
        {
            return Loc.Get("Desktops.RemoveUnsupported");
        }

        // Refused before calling the service, so the user sees a specific message instead of a
        // generic failure.
        if (!DesktopRemoval.CanRemove(Escritorios.GetDesktops(), escritorio))
        {
            return Loc.Get("Desktops.RemoveLast");
        }

        var resultado = Escritorios.RemoveDesktop(escritorio);
        if (!resultado.IsSuccess)
        {
            // A blank error from the service still yields a readable message.
            return string.IsNullOrWhiteSpace(resultado.Error) ? Loc.Get("Common.Failed") : resultado.Error;
        }

        host.DesktopLayout.Remember();
        return null;
    }

    /// <summary>
    /// Gives a desktop a name — or takes its name away with an empty one, the way a desktop starts out.
    /// </summary>
    public string? Renombrar(Guid escritorio, string nombre)
    {
        // Trimmed so a name of only spaces becomes empty and clears the name.
        var resultado = Escritorios.SetDesktopName(escritorio, nombre.Trim());
        if (!resultado.IsSuccess)
        {
            return string.IsNullOrWhiteSpace(resultado.Error) ? Loc.Get("Common.Failed") : resultado.Error;
        }

        host.DesktopLayout.Remember();
        return null;
    }

    /// <summary>What a desktop is called — its own name, or the number the overlay gives it.</summary>
    private static string Nombre(VirtualDesktopInfo d) => d.HasName
        ? d.Name
        : Loc.Format("Overlay.DesktopNumber", d.Number);
}
