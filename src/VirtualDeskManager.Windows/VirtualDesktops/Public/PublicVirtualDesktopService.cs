using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.VirtualDesktops.Public;

/// <summary>
/// The virtual desktop service over the documented <see cref="IVirtualDesktopManager"/>. It can
/// tell which desktop holds a window and move a window of this process; everything else the
/// documented API cannot do, so those operations return <see cref="OperationResult.NotSupported"/>
/// and the queries return an empty result.
/// </summary>
public sealed class PublicVirtualDesktopService : IVirtualDesktopService
{
    private const string Reason = "The documented virtual desktop API does not offer this.";

    private readonly IVirtualDesktopManager _manager;
    private readonly IAppLogger _logger;

    private PublicVirtualDesktopService(IVirtualDesktopManager manager, IAppLogger logger)
    {
        _manager = manager;
        _logger = logger;
    }

    public string BackendName => "Windows documented API";

    public VirtualDesktopCapabilities Capabilities { get; } = new()
    {
        CanGetWindowDesktop = true,
        CanMoveWindow = true
    };

    /// <summary>
    /// Creates the documented manager, or returns <see langword="null"/> and logs why when it
    /// cannot be created.
    /// </summary>
    public static PublicVirtualDesktopService? TryCreate(IAppLogger? logger = null)
    {
        var log = logger ?? NullAppLogger.Instance;
        try
        {
            var type = Type.GetTypeFromCLSID(VirtualDesktopClsids.VirtualDesktopManager);
            if (type is null || Activator.CreateInstance(type) is not IVirtualDesktopManager manager)
            {
                log.Warn("DesktopBackendUnavailable", "The documented virtual desktop manager is not available.");
                return null;
            }

            return new PublicVirtualDesktopService(manager, log);
        }
        catch (Exception ex)
        {
            log.Error("DesktopBackendUnavailable", ex);
            return null;
        }
    }

    /// <summary>
    /// True when the answer is unknown, so that callers filtering by current desktop keep the
    /// window.
    /// </summary>
    public bool IsWindowOnCurrentDesktop(nint hwnd)
    {
        try
        {
            return _manager.IsWindowOnCurrentVirtualDesktop(hwnd, out var onCurrent) != NativeConstants.S_OK
                || onCurrent != 0;
        }
        catch (Exception ex)
        {
            _logger.Error("DesktopOperationFailed", ex, ("Operation", "IsWindowOnCurrentDesktop"));
            return true;
        }
    }

    /// <summary>
    /// Null when the call fails or the window is on no desktop (Guid.Empty).
    /// </summary>
    public Guid? GetWindowDesktopId(nint hwnd)
    {
        try
        {
            return _manager.GetWindowDesktopId(hwnd, out var id) == NativeConstants.S_OK && id != Guid.Empty
                ? id
                : null;
        }
        catch (Exception ex)
        {
            _logger.Error("DesktopOperationFailed", ex, ("Operation", "GetWindowDesktopId"));
            return null;
        }
    }

    /// <summary>
    /// Windows accepts the move only for windows of this process; any other is refused with
    /// E_ACCESSDENIED.
    /// </summary>
    public OperationResult MoveWindowToDesktop(nint hwnd, Guid desktopId)
    {
        try
        {
            var hr = _manager.MoveWindowToDesktop(hwnd, ref desktopId);
            if (hr == NativeConstants.S_OK)
            {
                _logger.Info("DesktopOperation", ("Operation", "MoveWindowToDesktop"), ("Window", hwnd), ("Desktop", desktopId));
                return OperationResult.Ok();
            }

            return hr == NativeConstants.E_ACCESSDENIED
                ? OperationResult.Denied()
                : OperationResult.Fail($"The window could not be moved (HRESULT 0x{hr:X8}).");
        }
        catch (Exception ex)
        {
            _logger.Error("DesktopOperationFailed", ex, ("Operation", "MoveWindowToDesktop"));
            return OperationResult.Fail(ex.Message);
        }
    }

    public IReadOnlyList<VirtualDesktopInfo> GetDesktops() => Array.Empty<VirtualDesktopInfo>();

    public VirtualDesktopInfo? GetCurrentDesktop() => null;

    public OperationResult SwitchToDesktop(Guid desktopId) => OperationResult.NotSupported(Reason);

    public VirtualDesktopInfo? CreateDesktop() => null;

    public OperationResult RemoveDesktop(Guid desktopId) => OperationResult.NotSupported(Reason);

    public OperationResult SetDesktopName(Guid desktopId, string name) => OperationResult.NotSupported(Reason);

    public bool? IsWindowPinned(nint hwnd) => null;

    public OperationResult SetWindowPinned(nint hwnd, bool pinned) => OperationResult.NotSupported(Reason);

    public bool? IsApplicationPinned(nint hwnd) => null;

    public OperationResult SetApplicationPinned(nint hwnd, bool pinned) => OperationResult.NotSupported(Reason);
}
