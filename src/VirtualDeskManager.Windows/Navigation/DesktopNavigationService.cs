using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Windows.Navigation;

/// <summary>
/// Switches to the neighbouring desktop by listing the desktops and switching to
/// whichever one sits next to the current one.
///
/// When the desktop service cannot enumerate or switch desktops, the fallback
/// navigation service is used instead.
/// </summary>
public sealed class DesktopNavigationService : IDesktopNavigationService
{
    private readonly IVirtualDesktopService _desktops;
    private readonly IDesktopNavigationService _fallback;

    public DesktopNavigationService(IVirtualDesktopService desktops, IDesktopNavigationService fallback)
    {
        _desktops = desktops;
        _fallback = fallback;
    }

    /// <summary>Supported when either the direct route or the fallback is.</summary>
    public bool IsSupported => CanSwitchDirectly || _fallback.IsSupported;

    private bool CanSwitchDirectly =>
        _desktops.Capabilities.CanSwitchDesktop && _desktops.Capabilities.CanEnumerateDesktops;

    /// <summary>
    /// The direct route is re-checked on every call, so the service can move between the direct
    /// path and the fallback as capabilities change.
    /// </summary>
    public Task<OperationResult> SwitchLeftAsync(CancellationToken cancellationToken = default) =>
        CanSwitchDirectly ? Task.FromResult(Step(-1)) : _fallback.SwitchLeftAsync(cancellationToken);

    public Task<OperationResult> SwitchRightAsync(CancellationToken cancellationToken = default) =>
        CanSwitchDirectly ? Task.FromResult(Step(+1)) : _fallback.SwitchRightAsync(cancellationToken);

    private OperationResult Step(int direction)
    {
        var desktops = _desktops.GetDesktops();
        var current = _desktops.GetCurrentDesktop();

        // An empty list or an unknown current desktop is reported as a failure rather than a
        // missing neighbour.
        if (current is null || desktops.Count == 0)
            return OperationResult.Fail("The current desktop could not be determined.");

        // Index is taken as a zero-based position in the list GetDesktops returns. There is no
        // wrap-around: going past either end gives Conflicted rather than a switch.
        int target = current.Index + direction;
        if (target < 0 || target >= desktops.Count)
            return OperationResult.Conflicted("There is no desktop on that side.");

        return _desktops.SwitchToDesktop(desktops[target].Id);
    }
}
