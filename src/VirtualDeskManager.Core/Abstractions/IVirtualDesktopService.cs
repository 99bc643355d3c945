/*
 * Contract for a virtual desktop backend that lists, creates, removes, renames and switches
 * desktops identified by Guid, moves windows between them, and pins windows or applications.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface IVirtualDesktopService
{
    string BackendName { get; }

    VirtualDesktopCapabilities Capabilities { get; }

    bool IsWindowOnCurrentDesktop(nint hwnd);

    Guid? GetWindowDesktopId(nint hwnd);

    OperationResult MoveWindowToDesktop(nint hwnd, Guid desktopId);

    IReadOnlyList<VirtualDesktopInfo> GetDesktops();

    VirtualDesktopInfo GetCurrentDesktop();

    OperationResult SwitchToDesktop(Guid desktopId);

    VirtualDesktopInfo CreateDesktop();

    OperationResult RemoveDesktop(Guid desktopId);

    OperationResult SetDesktopName(Guid desktopId, string name);

    /// <summary>
    /// The nullable result gives callers a third state to handle besides pinned and unpinned, as
    /// does IsApplicationPinned.
    /// </summary>
    bool? IsWindowPinned(nint hwnd);

    OperationResult SetWindowPinned(nint hwnd, bool pinned);

    bool? IsApplicationPinned(nint hwnd);

    OperationResult SetApplicationPinned(nint hwnd, bool pinned);
}
