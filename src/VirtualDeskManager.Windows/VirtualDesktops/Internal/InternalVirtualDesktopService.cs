/*
 * Wraps the shell's undocumented virtual desktop COM interfaces behind IVirtualDesktopService,
 * adding a registry cross-check, desktop creation and removal by keyboard shortcut, and window and
 * application pinning. TryCreate gets the shell service provider and tries the known manager
 * interface identifiers in turn. It then fetches the view collection and the optional pinning
 * service, and keeps the instance only if LooksTrustworthy agrees with the registry. Most
 * COM-touching public methods take _gate, give a neutral or NotSupported result once _disposed is
 * set, and release each COM object they obtained in a finally block. CreateDesktop and
 * RemoveDesktop change the set of desktops by sending shortcuts and polling the registry until the
 * change shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;
using VirtualDeskManager.Windows.Navigation;
using VirtualDeskManager.Windows.Taskbar;

namespace VirtualDeskManager.Windows.VirtualDesktops.Internal
{
    /// <summary>
    /// Drives Windows' own virtual desktop manager. This is the only way to move a
    /// window between desktops on current builds, and it is the only source of
    /// pinning. It is undocumented and its interface identifiers differ between
    /// builds, so it is used only when it can be cross-checked against the registry.
    /// </summary>
    public sealed class InternalVirtualDesktopService : IVirtualDesktopService, IDisposable
    {
        /// <summary>
        /// Answers count, enumeration, current desktop, moving and switching; released last in
        /// Dispose.
        /// </summary>
        private readonly IVirtualDesktopManagerInternal _manager;
        /// <summary>
        /// Maps a window handle to its application view, the object that the move and pin-by-window
        /// calls take.
        /// </summary>
        private readonly IApplicationViewCollection _views;
        /// <summary>
        /// Null when the shell did not return the pinning service; this sets both pinning
        /// capability flags to false and makes every pinning method return null or NotSupported.
        /// </summary>
        private readonly IVirtualDesktopPinnedApps? _pinnedApps;
        /// <summary>
        /// The backend passed to TryCreate; GetWindowDesktopId asks it for the window's desktop, so
        /// when it is null every window reports no desktop.
        /// </summary>
        private readonly IVirtualDesktopService? _documented;
        private readonly AppIdResolver _appIds;
        private readonly IAppLogger _logger;
        /// <summary>
        /// Passed by ref to GetAt on every enumeration of the desktop array; fixed at creation.
        /// </summary>
        private readonly Guid _desktopIid;
        /// <summary>
        /// Serialises COM calls and the disposal flag. Monitor locks are reentrant, so
        /// GetWindowDesktopId can call IsWindowPinned while already holding it.
        /// </summary>
        private readonly object _gate = new();
        private bool _disposed;

        /// <summary>
        /// Private so that instances come only from TryCreate, which verifies them first.
        /// </summary>
        private InternalVirtualDesktopService(
            IVirtualDesktopManagerInternal manager,
            IApplicationViewCollection views,
            IVirtualDesktopPinnedApps? pinnedApps,
            IVirtualDesktopService? documented,
            Guid desktopIid,
            IAppLogger logger)
        {
            _manager = manager;
            _views = views;
            _pinnedApps = pinnedApps;
            _documented = documented;
            _desktopIid = desktopIid;
            _logger = logger;
            _appIds = new AppIdResolver(logger);

            // The seven core flags are constant true; only the two pinning flags depend on whether
            // the pinning service was obtained.
            Capabilities = new VirtualDesktopCapabilities
            {
                CanGetWindowDesktop = true,
                CanMoveWindow = true,
                CanEnumerateDesktops = true,
                CanSwitchDesktop = true,
                CanCreateDesktop = true,
                CanRemoveDesktop = true,
                CanRenameDesktop = true,
                CanPinWindow = pinnedApps is not null,
                CanPinApplication = pinnedApps is not null
            };
        }

        public string BackendName => "Windows internal shell API";
        public VirtualDesktopCapabilities Capabilities { get; }

        /// <summary>
        /// Returns null unless the interface loaded and, where the registry can be
        /// read, agrees with it about how many desktops exist and which one is
        /// current. Any other result is reported as a reason rather than papered over.
        /// </summary>
        public static InternalVirtualDesktopService? TryCreate(
            IVirtualDesktopService? documented = null,
            IAppLogger? logger = null)
        {
            // A null logger is replaced so that no later call needs a null check.
            var log = logger ?? NullAppLogger.Instance;
            try
            {
                // Activation yields a COM object for the CLSID; if it does not cast to
                // IShellServiceProvider, nothing else can be queried, so the method gives up.
                var shellType = Type.GetTypeFromCLSID(InternalClsids.ImmersiveShell);
                if (shellType is null || Activator.CreateInstance(shellType) is not IShellServiceProvider shell)
                {
                    log.Warn("DesktopBackendUnavailable", "The shell service provider is not available.");
                    return null;
                }

                IVirtualDesktopManagerInternal? manager = null;
                // Candidates are tried in order and the first one that answers is kept; later ones
                // are never queried, and the log records which identifier matched.
                foreach (var candidate in InternalInterfaceIds.ManagerCandidates)
                {
                    if (TryQuery(shell, InternalClsids.VirtualDesktopManagerInternal, candidate)
                        is IVirtualDesktopManagerInternal found)
                    {
                        manager = found;
                        log.Info("DesktopBackendSelected", ("Interface", "IVirtualDesktopManagerInternal"), ("Iid", candidate));
                        break;
                    }
                }

                if (manager is null)
                {
                    log.Warn("DesktopBackendUnavailable",
                        "This Windows build does not answer to any known identifier of the internal desktop interface.",
                        ("WindowsVersion", Environment.OSVersion.Version));
                    return null;
                }

                // The view collection is required, because without it no window can be turned into
                // a view for moving or pinning.
                if (TryQuery(shell, InternalClsids.ApplicationViewCollection, InternalInterfaceIds.ApplicationViewCollection)
                    is not IApplicationViewCollection views)
                {
                    log.Warn("DesktopBackendUnavailable", "The application view collection is not available.");
                    return null;
                }

                // Pinning is optional: a failed query gives null through the as cast, and the
                // service is still built with pinning reported as unsupported.
                var pinned = TryQuery(shell, InternalClsids.VirtualDesktopPinnedApps,
                        InternalInterfaceIds.VirtualDesktopPinnedApps) as IVirtualDesktopPinnedApps;

                // Only the first desktop candidate is used; it is not probed like the manager
                // identifiers.
                var desktopIid = InternalInterfaceIds.DesktopCandidates[0];

                var service = new InternalVirtualDesktopService(manager, views, pinned, documented, desktopIid, log);
                // A service that fails the cross-check is dropped here rather than returned
                // half-working, so callers only ever see null or a verified instance; a dropped one
                // gives its COM objects and the shell back at once.
                if (service.LooksTrustworthy(log))
                    return service;
                // Dispose gives back the manager, views and pinning objects; the shell provider is
                // not held by the service, so it is released separately.
                service.Dispose();
                Release(shell);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception while probing, including a failed COM activation, ends as a logged
                // error and a null result.
                log.Error("DesktopBackendUnavailable", ex);
                return null;
            }
        }

        /// <summary>
        /// Queries one service for one interface and wraps the raw pointer in a runtime callable
        /// wrapper. The GUIDs are copied into locals because QueryService takes them by ref.
        /// Success needs both HRESULT 0 and a non-zero pointer; anything else, or any exception,
        /// gives null, so callers treat it as unavailable.
        /// </summary>
        private static object? TryQuery(IShellServiceProvider provider, Guid service, Guid iid)
        {
            var serviceGuid = service;
            var iidGuid = iid;
            IntPtr result = 0;
            try
            {
                return provider.QueryService(ref serviceGuid, ref iidGuid, out result) == 0 && result != 0
                    ? System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(result)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The wrapper holds its own reference, so the reference handed out by QueryService
                // is given back here on every path, including when wrapping throws.
                if (result != 0)
                    System.Runtime.InteropServices.Marshal.Release(result);
            }
        }

        /// <summary>
        /// Cross-checks the interface against the registry. A wrong interface version
        /// produces no exception — it produces garbage that looks like a working
        /// answer — so agreement on independent facts is the only evidence that it is
        /// really the one that was loaded.
        /// </summary>
        private bool LooksTrustworthy(IAppLogger log)
        {
            // An empty list is taken to mean the registry could not be read, and the service is
            // accepted unchecked rather than rejected.
            var registryIds = DesktopNameRegistry.ReadDesktopIds();
            if (registryIds.Count == 0)
            {
                // Nothing in the registry to compare with.
                log.Warn("DesktopBackendSelected", "The desktop list could not be read from the registry; the backend was not cross-checked.");
                return true;
            }

            try
            {
                // A failed GetCount also fails the check. For example, three desktops in the
                // registry and four from the interface returns false.
                if (_manager.GetCount(out var count) != 0 || count != registryIds.Count)
                {
                    log.Warn("DesktopBackendUnavailable",
                        "The internal interface does not agree with the registry on how many desktops there are.",
                        ("Interface", count), ("Registry", registryIds.Count));
                    return false;
                }

                // When the registry has no current desktop, only the count is compared.
                // GetCurrentDesktopId returns Guid.Empty on failure, which never equals a registry
                // id, so a failed read fails the check.
                var registryCurrent = DesktopNameRegistry.ReadCurrentDesktopId();
                var interfaceCurrent = GetCurrentDesktopId();
                if (registryCurrent is { } expected && interfaceCurrent != expected)
                {
                    log.Warn("DesktopBackendUnavailable",
                        "The internal interface does not agree with the registry on which desktop is active.",
                        ("Interface", interfaceCurrent), ("Registry", expected));
                    return false;
                }

                log.Info("DesktopBackendSelected",
                    ("Backend", BackendName), ("Desktops", count), ("Verified", true));
                return true;
            }
            catch (Exception ex)
            {
                log.Error("DesktopBackendUnavailable", ex, ("Where", "LooksTrustworthy"));
                return false;
            }
        }

        /// <summary>
        /// Lists desktops in the shell's array order, with each name read from the registry by id.
        /// It returns an empty list when disposed, when enumeration fails or on any exception.
        /// </summary>
        public IReadOnlyList<VirtualDesktopInfo> GetDesktops()
        {
            lock (_gate)
            {
                if (_disposed)
                    return Array.Empty<VirtualDesktopInfo>();
                try
                {
                    if (_manager.GetDesktops(out var array) != 0 || array is null)
                        return Array.Empty<VirtualDesktopInfo>();

                    array.GetCount(out var count);
                    var result = new List<VirtualDesktopInfo>((int)count);
                    for (uint i = 0; i < count; i++)
                    {
                        // Copied on each pass because GetAt takes the identifier by ref.
                        var iid = _desktopIid;
                        if (array.GetAt(i, ref iid, out var instance) != 0)
                            continue;
                        // An element that fails to cast or to give its id is skipped but still
                        // released. Index keeps the array position, so if element 1 fails the
                        // result holds indexes 0 and 2.
                        if (instance is IVirtualDesktop desktop && desktop.GetId(out var id) == 0)
                            result.Add(new VirtualDesktopInfo(id, (int)i, DesktopNameRegistry.ReadName(id)));
                        Release(instance);
                    }
                    // The array holds a reference of its own, given back like its elements'.
                    Release(array);
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "GetDesktops"));
                    return Array.Empty<VirtualDesktopInfo>();
                }
            }
        }

        /// <summary>
        /// Guid.Empty from GetCurrentDesktopId means unknown and gives null. Otherwise a full
        /// enumeration supplies the index and name, and the result is still null if the id is not
        /// in that list.
        /// </summary>
        public VirtualDesktopInfo? GetCurrentDesktop()
        {
            var current = GetCurrentDesktopId();
            return current == Guid.Empty ? null : GetDesktops().FirstOrDefault(d => d.Id == current);
        }

        /// <summary>
        /// The desktop comes from the documented backend, not the internal interface. A window
        /// reported as pinned returns null because it shows on every desktop; an unknown pin state
        /// counts as not pinned.
        /// </summary>
        public Guid? GetWindowDesktopId(IntPtr hwnd)
        {
            lock (_gate)
            {
                if (_disposed || hwnd == IntPtr.Zero)
                    return null;
                try
                {
                    var desktop = _documented?.GetWindowDesktopId(hwnd);
                    return desktop is null || (IsWindowPinned(hwnd) ?? false) ? null : desktop;
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "GetWindowDesktopId"));
                    return null;
                }
            }
        }

        /// <summary>
        /// A null assignment, whether unknown or pinned, counts as on the current desktop, so a
        /// pinned window returns true on every desktop. If the current id cannot be read it is
        /// Guid.Empty, and then only windows with no assignment return true.
        /// </summary>
        public bool IsWindowOnCurrentDesktop(IntPtr hwnd)
        {
            var assigned = GetWindowDesktopId(hwnd);
            return assigned is null || assigned == GetCurrentDesktopId();
        }

        /// <summary>
        /// Gives null when pinning is unavailable, the window has no view, IsViewPinned returns a
        /// failing HRESULT or anything throws; otherwise the shell's flag.
        /// </summary>
        public bool? IsWindowPinned(IntPtr hwnd)
        {
            lock (_gate)
            {
                if (_disposed || _pinnedApps is null)
                    return null;
                object? view = null;
                try
                {
                    view = GetView(hwnd);
                    return view is null || _pinnedApps.IsViewPinned(view, out var pinned) != 0
                        ? null
                        : pinned;
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "IsWindowPinned"));
                    return null;
                }
                finally
                {
                    // Runs after an exception too; Release ignores null, so a window without a
                    // view is fine.
                    Release(view);
                }
            }
        }

        /// <summary>
        /// These checks run before the lock. A zero or dead handle gives InvalidWindow, and an
        /// empty id fails without touching COM.
        /// </summary>
        public OperationResult MoveWindowToDesktop(IntPtr hwnd, Guid desktopId)
        {
            if (hwnd == IntPtr.Zero || !User32.IsWindow(hwnd))
                return OperationResult.InvalidWindow();
            if (desktopId == Guid.Empty)
                return OperationResult.Fail("The target desktop identifier is empty.");

            lock (_gate)
            {
                if (_disposed)
                    return OperationResult.NotSupported();

                object? view = null;
                object? desktop = null;
                try
                {
                    // The view and the desktop are looked up fresh on each call, and both are
                    // released in finally on every path.
                    view = GetView(hwnd);
                    if (view is null)
                        return OperationResult.InvalidWindow("Windows does not expose an application view for that window.");

                    desktop = FindDesktop(desktopId);
                    if (desktop is null)
                        return OperationResult.Fail("That desktop does not exist any more.");

                    // E_ACCESSDENIED becomes Denied. Any other failing HRESULT goes into the
                    // message as eight hex digits, with the negative value shown in
                    // two's-complement form.
                    var hr = _manager.MoveViewToDesktop(view, desktop);
                    if (hr != 0)
                    {
                        _logger.Warn("DesktopOperationFailed",
                            ("Operation", "MoveWindowToDesktop"), ("Window", hwnd), ("HRESULT", "0x" + hr.ToString("X8")));
                        return hr == NativeConstants.E_ACCESSDENIED
                            ? OperationResult.Denied()
                            : OperationResult.Fail($"The window could not be moved (HRESULT 0x{hr:X8}).");
                    }

                    _logger.Info("DesktopOperation", ("Operation", "MoveWindowToDesktop"), ("Window", hwnd), ("Desktop", desktopId));
                    return OperationResult.Ok();
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "MoveWindowToDesktop"));
                    // The exception's message becomes the failure text returned to the caller.
                    return OperationResult.Fail(ex.Message);
                }
                finally
                {
                    Release(view);
                    Release(desktop);
                }
            }
        }

        public VirtualDesktopInfo? CreateDesktop()
        {
            // The shell creates a desktop when its "new desktop" shortcut runs, so that
            // shortcut is what this drives. The id that results is then found by
            // comparing the registry's desktop list before and after.
            var before = DesktopNameRegistry.ReadDesktopIds();
            var sent = ShellShortcut.Send(NativeConstants.VK_D); // Ctrl+Win+D
            if (!sent.IsSuccess)
            {
                _logger.Warn("DesktopOperationFailed", ("Operation", "CreateDesktop"), ("Reason", sent.Error ?? "the shortcut could not be sent"));
                return null;
            }

            // Sleeps before each read, so the first check comes after 100 ms and the last after
            // about two seconds. The loop keeps waiting while the list has not grown.
            for (var i = 0; i < 20; i++)
            {
                Thread.Sleep(100);
                var after = DesktopNameRegistry.ReadDesktopIds();
                if (after.Count <= before.Count)
                    continue;

                // Except yields ids present now that were absent before; if none appears yet,
                // FirstOrDefault gives Guid.Empty and polling goes on.
                var id = after.Except(before).FirstOrDefault();
                if (id == Guid.Empty)
                    continue;

                _logger.Info("DesktopOperation", ("Operation", "CreateDesktop"), ("Desktop", id));
                // The index reported is the last position in the registry list.
                return new VirtualDesktopInfo(id, after.Count - 1, DesktopNameRegistry.ReadName(id));
            }

            _logger.Warn("DesktopOperationFailed", ("Operation", "CreateDesktop"), ("Reason", "the shell did not create a desktop within two seconds"));
            return null;
        }

        /// <summary>
        /// Both preconditions are checked against the registry: the id must be listed and at least
        /// two desktops must exist. Then the view switches to the target, the method waits for it
        /// to arrive, sends Ctrl+Win+F4, polls until the id leaves the registry, and goes back to
        /// the desktop shown before.
        /// </summary>
        public OperationResult RemoveDesktop(Guid desktopId)
        {
            var ids = DesktopNameRegistry.ReadDesktopIds();
            if (!ids.Contains(desktopId))
                return OperationResult.Fail("That desktop does not exist any more.");
            if (ids.Count <= 1)
                return OperationResult.Fail("Windows needs at least one desktop.");

            // Null when the current desktop is unknown; the switch is then attempted and ReturnTo
            // does nothing afterwards.
            var previous = GetCurrentDesktop()?.Id;
            if (previous != desktopId)
            {
                // A failed switch is returned unchanged, before any shortcut is sent, so nothing
                // is removed.
                var switched = SwitchToDesktop(desktopId);
                if (!switched.IsSuccess)
                    return switched;
            }

            // SwitchDesktop hands the request to the shell and returns before the
            // visible set of desktops has actually changed. Ctrl+Win+F4 removes whatever
            // desktop is on view at the moment it arrives, so sending it straight after
            // the switch removes the one that is current rather than the one asked for.
            // The view is instead confirmed to have reached the desktop to remove.
            if (!WaitUntil(() => GetCurrentDesktop()?.Id == desktopId))
            {
                _logger.Warn("DesktopOperationFailed",
                    ("Operation", "RemoveDesktop"), ("Reason", "the view did not reach the desktop to remove, so nothing was closed"));
                return OperationResult.Fail("Windows did not show that desktop, so it was not removed.");
            }

            var sent = ShellShortcut.Send(NativeConstants.VK_F4); // Ctrl+Win+F4
            if (!sent.IsSuccess)
            {
                // The view is put back before returning the send failure.
                ReturnTo(previous, desktopId);
                return sent;
            }

            // ReturnTo runs whether or not the removal was seen, so the view is restored in both
            // cases.
            var removed = WaitUntil(() => !DesktopNameRegistry.ReadDesktopIds().Contains(desktopId));
            ReturnTo(previous, desktopId);

            if (!removed)
            {
                _logger.Warn("DesktopOperationFailed", ("Operation", "RemoveDesktop"), ("Reason", "the shell did not remove the desktop within two seconds"));
                return OperationResult.Fail("Windows did not remove the desktop.");
            }

            _logger.Info("DesktopOperation", ("Operation", "RemoveDesktop"), ("Desktop", desktopId));
            return OperationResult.Ok();
        }

        /// <summary>
        /// Puts the view back on the desktop it was on before a removal, when that
        /// desktop is not the one removed.
        /// </summary>
        private void ReturnTo(Guid? desktop, Guid removed)
        {
            // Switches only when the earlier desktop is known, is not the removed one and is not
            // already on view. The switch result is not checked, so it never changes the result of
            // RemoveDesktop.
            if (desktop is { } back && back != removed && GetCurrentDesktop()?.Id != back)
                SwitchToDesktop(back);
        }

        /// <summary>
        /// Re-reads the condition until it holds or about two seconds have passed.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition)
        {
            // Returns at once, without sleeping, if the condition already holds. Otherwise it
            // makes 20 checks 100 ms apart plus one final check, about two seconds in all.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Renaming writes only to the registry and makes no COM call. The id must be listed there
        /// at the moment of the call.
        /// </summary>
        public OperationResult SetDesktopName(Guid desktopId, string name)
        {
            if (desktopId == Guid.Empty)
                return OperationResult.Fail("The desktop identifier is empty.");
            if (!DesktopNameRegistry.ReadDesktopIds().Contains(desktopId))
                return OperationResult.Fail("That desktop does not exist any more.");
            if (!DesktopNameRegistry.WriteName(desktopId, name))
                return OperationResult.Fail("The name could not be written.");

            _logger.Info("DesktopOperation", ("Operation", "SetDesktopName"), ("Desktop", desktopId));
            return OperationResult.Ok();
        }

        /// <summary>
        /// Looks the desktop up by id on each call. Success means the shell accepted the request,
        /// not that the view has already moved, which is why RemoveDesktop waits afterwards.
        /// </summary>
        public OperationResult SwitchToDesktop(Guid desktopId)
        {
            lock (_gate)
            {
                if (_disposed)
                    return OperationResult.NotSupported();

                object? desktop = null;
                try
                {
                    desktop = FindDesktop(desktopId);
                    if (desktop is null)
                        return OperationResult.Fail("That desktop does not exist any more.");

                    var hr = _manager.SwitchDesktop(desktop);
                    if (hr != 0)
                        return OperationResult.Fail($"The desktop could not be switched (HRESULT 0x{hr:X8}).");

                    _logger.Info("DesktopOperation", ("Operation", "SwitchToDesktop"), ("Desktop", desktopId));
                    return OperationResult.Ok();
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "SwitchToDesktop"));
                    return OperationResult.Fail(ex.Message);
                }
                finally
                {
                    Release(desktop);
                }
            }
        }

        /// <summary>
        /// true calls PinView and false calls UnpinView; both failures use the same pin message.
        /// </summary>
        public OperationResult SetWindowPinned(IntPtr hwnd, bool pinned)
        {
            if (hwnd == IntPtr.Zero || !User32.IsWindow(hwnd))
                return OperationResult.InvalidWindow();

            lock (_gate)
            {
                if (_disposed || _pinnedApps is null)
                    return OperationResult.NotSupported("This Windows build does not expose window pinning.");

                object? view = null;
                try
                {
                    view = GetView(hwnd);
                    if (view is null)
                        return OperationResult.InvalidWindow("Windows does not expose an application view for that window.");

                    var hr = pinned ? _pinnedApps.PinView(view) : _pinnedApps.UnpinView(view);
                    if (hr != 0)
                        return OperationResult.Fail($"The window could not be pinned (HRESULT 0x{hr:X8}).");

                    _logger.Info("DesktopOperation", ("Operation", "SetWindowPinned"), ("Window", hwnd), ("Pinned", pinned));
                    return OperationResult.Ok();
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "SetWindowPinned"));
                    return OperationResult.Fail(ex.Message);
                }
                finally
                {
                    Release(view);
                }
            }
        }

        /// <summary>
        /// Unlike SetWindowPinned there is no IsWindow check; an unusable handle shows up as a null
        /// application id, which fails with its own message.
        /// </summary>
        public OperationResult SetApplicationPinned(IntPtr hwnd, bool pinned)
        {
            lock (_gate)
            {
                if (_disposed || _pinnedApps is null)
                    return OperationResult.NotSupported("This Windows build does not expose application pinning.");

                // Resolved while holding the lock, so the resolver runs serialised with the COM
                // calls.
                var appId = ApplicationIdOf(hwnd);
                if (appId is null)
                    return OperationResult.Fail("Windows does not say which application that window belongs to, so it cannot be pinned as one.");

                try
                {
                    var hr = pinned ? _pinnedApps.PinAppID(appId) : _pinnedApps.UnpinAppID(appId);
                    if (hr != 0)
                        return OperationResult.Fail($"The application could not be pinned (HRESULT 0x{hr:X8}).");

                    _logger.Info("DesktopOperation", ("Operation", "SetApplicationPinned"), ("AppId", appId), ("Pinned", pinned));
                    return OperationResult.Ok();
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "SetApplicationPinned"));
                    return OperationResult.Fail(ex.Message);
                }
            }
        }

        public bool? IsApplicationPinned(IntPtr hwnd)
        {
            lock (_gate)
            {
                if (_disposed || _pinnedApps is null)
                    return null;
                var appId = ApplicationIdOf(hwnd);
                if (appId is null)
                    return null;
                try
                {
                    // A failing HRESULT gives null rather than false, so callers can tell an
                    // unknown state from unpinned.
                    return _pinnedApps.IsAppIdPinned(appId, out var pinned) == 0 ? pinned : null;
                }
                catch (Exception ex)
                {
                    _logger.Error("DesktopOperationFailed", ex, ("Operation", "IsApplicationPinned"));
                    return null;
                }
            }
        }

        /// <summary>
        /// The application a window belongs to, as the taskbar records it.
        /// </summary>
        private string? ApplicationIdOf(IntPtr hwnd)
        {
            // Gets the process id from the window's thread, then hands the handle, the id and the
            // image path of that process to the resolver. Any exception is logged as a warning and
            // gives null.
            try
            {
                User32.GetWindowThreadProcessId(hwnd, out var processId);
                return _appIds.Resolve(hwnd, processId, Kernel32.GetProcessImagePath(processId));
            }
            catch (Exception ex)
            {
                _logger.Warn("ApplicationIdFailed", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Guid.Empty stands for every failure: a failed call, a null desktop, a failed GetId or an
        /// exception. It takes no lock and checks no disposal flag, and LooksTrustworthy calls it
        /// before the instance is returned.
        /// </summary>
        private Guid GetCurrentDesktopId()
        {
            try
            {
                if (_manager.GetCurrentDesktop(out var desktop) != 0 || desktop is null)
                    return Guid.Empty;
                try
                {
                    return desktop.GetId(out var id) == 0 ? id : Guid.Empty;
                }
                finally
                {
                    Release(desktop);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("DesktopOperationFailed", ex, ("Operation", "GetCurrentDesktopId"));
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The caller owns the returned view and must release it.
        /// </summary>
        private object? GetView(IntPtr hwnd)
            => _views.GetViewForHwnd(hwnd, out var view) == 0 ? view : null;

        /// <summary>
        /// A linear scan of the shell's array. It returns the matching desktop, which the caller
        /// must release, after releasing every non-matching element. It returns null when
        /// enumeration fails or no id matches. Callers hold _gate while using it.
        /// </summary>
        private object? FindDesktop(Guid desktopId)
        {
            if (_manager.GetDesktops(out var array) != 0 || array is null)
                return null;
            array.GetCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                var iid = _desktopIid;
                if (array.GetAt(i, ref iid, out var instance) != 0)
                    continue;
                if (instance is IVirtualDesktop desktop && desktop.GetId(out var id) == 0 && id == desktopId)
                {
                    // The array itself is released on either way out; the match keeps its own reference.
                    Release(array);
                    return instance;
                }
                Release(instance);
            }
            Release(array);
            return null;
        }

        /// <summary>
        /// Only runtime callable wrappers are released; null and ordinary managed objects are
        /// ignored. ReleaseComObject lowers the wrapper's count, so an object must not be used
        /// again after it is passed here.
        /// </summary>
        private static void Release(object? instance)
        {
            if (instance is null || !System.Runtime.InteropServices.Marshal.IsComObject(instance))
                return;
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(instance);
            }
            catch (Exception)
            {
                // Best effort: a failed release is not worth reporting.
            }
        }

        /// <summary>
        /// Repeated calls do nothing once the flag is set. After it, locked methods return empty
        /// lists, null or NotSupported, and the COM objects are released in reverse order of
        /// acquisition.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                Release(_pinnedApps);
                Release(_views);
                Release(_manager);
            }
        }
    }
}
