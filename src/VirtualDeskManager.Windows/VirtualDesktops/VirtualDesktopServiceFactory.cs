using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Windows.VirtualDesktops.Internal;
using VirtualDeskManager.Windows.VirtualDesktops.Public;

namespace VirtualDeskManager.Windows.VirtualDesktops;

/// <summary>
/// Creates the virtual desktop backend appropriate for the running system.
///
/// The advanced backend is tried first and the public one second. If neither
/// can be created, the null service is returned and the reason is logged.
/// </summary>
public static class VirtualDesktopServiceFactory
{
    public static IVirtualDesktopService Create(IAppLogger? logger = null)
    {
        var log = logger ?? NullAppLogger.Instance;

        // The public service is created first because the internal backend receives it as a
        // dependency; it may be null.
        var publicService = PublicVirtualDesktopService.TryCreate(log);
        var internalService = InternalVirtualDesktopService.TryCreate(publicService, log);

        if (internalService is not null)
        {
            log.Info("DesktopBackendSelected",
                ("Backend", internalService.BackendName),
                ("WindowsVersion", Environment.OSVersion.Version.ToString()));
            // The internal backend wins whenever it was created, regardless of the public one.
            return internalService;
        }

        if (publicService is not null)
        {
            log.Info("DesktopBackendSelected",
                ("Backend", publicService.BackendName),
                ("WindowsVersion", Environment.OSVersion.Version.ToString()),
                ("Reason", "the advanced backend is not available on this build"));
            return publicService;
        }

        log.Warn("DesktopBackendUnavailable",
            "No virtual desktop backend could be initialised; the related features stay disabled.");

        // Never null: callers always get a service and see NotSupported instead.
        return new NullVirtualDesktopService();
    }
}
