using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Windows.VirtualDesktops;

/// <summary>
/// The virtual desktop service used when no backend is available.
///
/// It exists so that the rest of the application never has to deal with a null
/// reference: every operation returns <see cref="OperationResult.NotSupported"/>
/// and every query returns an empty result.
/// </summary>
public sealed class NullVirtualDesktopService : IVirtualDesktopService
{
    private readonly string _reason;

    public NullVirtualDesktopService(string? reason = null)
    {
        _reason = reason ?? "No virtual desktop backend is available.";
    }

    public string BackendName => "None";

    public VirtualDesktopCapabilities Capabilities => VirtualDesktopCapabilities.None;

    /// <summary>
    /// True so that callers filtering by current desktop keep every window instead of hiding all of
    /// them.
    /// </summary>
    public bool IsWindowOnCurrentDesktop(nint hwnd) => true;

    /// <summary>
    /// Null means unknown, not "on no desktop".
    /// </summary>
    public Guid? GetWindowDesktopId(nint hwnd) => null;

    public OperationResult MoveWindowToDesktop(nint hwnd, Guid desktopId) =>
        OperationResult.NotSupported(_reason);

    public IReadOnlyList<VirtualDesktopInfo> GetDesktops() => Array.Empty<VirtualDesktopInfo>();

    public VirtualDesktopInfo? GetCurrentDesktop() => null;

    public OperationResult SwitchToDesktop(Guid desktopId) => OperationResult.NotSupported(_reason);

    /// <summary>
    /// Null rather than a result, since the contract returns the created desktop itself.
    /// </summary>
    public VirtualDesktopInfo? CreateDesktop() => null;

    public OperationResult RemoveDesktop(Guid desktopId) => OperationResult.NotSupported(_reason);

    public OperationResult SetDesktopName(Guid desktopId, string name) =>
        OperationResult.NotSupported(_reason);

    /// <summary>
    /// Null distinguishes "cannot tell" from a real unpinned state.
    /// </summary>
    public bool? IsWindowPinned(nint hwnd) => null;

    public OperationResult SetWindowPinned(nint hwnd, bool pinned) =>
        OperationResult.NotSupported(_reason);

    public bool? IsApplicationPinned(nint hwnd) => null;

    public OperationResult SetApplicationPinned(nint hwnd, bool pinned) =>
        OperationResult.NotSupported(_reason);
}
