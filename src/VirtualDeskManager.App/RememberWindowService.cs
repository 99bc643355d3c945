using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.App;

/// <summary>
/// "Recordar esta aplicación": toma lo que la ventana está haciendo ahora mismo y lo guarda como una
/// regla, para que la próxima vez aparezca igual.
/// </summary>
public sealed class RememberWindowService
{
    private readonly AppHost _host;

    public RememberWindowService(AppHost host) => _host = host;

    // El escritorio de la ventana: primero el que el sistema informa para ella; si no lo informa, el
    // escritorio actual.
    public VirtualDesktopInfo? CurrentDesktopOf(nint hwnd)
    {
        // Without desktop enumeration there is no list to match an id against, so nothing is
        // reported instead of guessing.
        if (!_host.VirtualDesktops.Capabilities.CanEnumerateDesktops)
            return null;

        var id = _host.VirtualDesktops.GetWindowDesktopId(hwnd);
        // An id that is not in the enumerated list gives null here; it does not fall back to the
        // current desktop.
        if (id is not null)
            return _host.VirtualDesktops.GetDesktops().FirstOrDefault(d => d.Id == id.Value);

        return _host.VirtualDesktops.GetCurrentDesktop();
    }

    public WindowActions CaptureState(nint hwnd)
    {
        var info = _host.WindowManager.GetWindowInfo(hwnd);
        var desktop = CurrentDesktopOf(hwnd);

        var actions = new WindowActions
        {
            Desktop = desktop is null ? null : DesktopResolver.Describe(desktop)
        };

        // Solo las cosas encendidas: en una regla todas son opcionales y "no tocar" se escribe omitiendo la
        // casilla, no poniéndola en false.
        actions.AlwaysOnTop = info?.IsTopMost == true ? true : null;
        actions.Maximized = info?.IsMaximized == true ? true : null;
        // A null answer (unknown) is treated like not pinned, so the option is left out of the
        // rule.
        actions.PinWindow = _host.VirtualDesktops.IsWindowPinned(hwnd) == true ? true : null;

        return actions;
    }

    public string? Remember(nint hwnd, WindowActions actions)
    {
        var info = _host.WindowManager.GetWindowInfo(hwnd);
        // Rules are matched by process name, so a window without one cannot be remembered; null
        // tells the caller nothing was saved.
        if (info is null || string.IsNullOrWhiteSpace(info.ProcessName))
            return null;

        // Una lista nueva, no _host.Configuration.Rules en vivo.
        var rules = _host.Configuration.Rules.ToList();
        var existing = RuleFactory.FindForApplication(rules, info.ProcessName);

        if (existing is not null)
        {
            // Updating and re-enabling the matching rule keeps one rule per application instead of
            // adding a duplicate.
            RuleFactory.Merge(existing.Actions, actions);
            existing.Enabled = true;
        }
        else
        {
            rules.Add(RuleFactory.ForApplication(info, actions));
        }

        _host.ApplyRules(rules);

        // The name of the rule that was updated, or the process name used for the new rule.
        return existing?.Name ?? info.ProcessName;
    }
}
