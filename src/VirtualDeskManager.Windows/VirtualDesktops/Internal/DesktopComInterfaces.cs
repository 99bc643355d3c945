/*
 * Declares COM interfaces for reaching virtual desktop services. A service provider hands back raw
 * interface pointers by service and interface GUID. The desktop manager counts, lists, switches
 * and finds adjacent desktops and moves views between them, collections come back as object
 * arrays, and pinning works on app ids or views. Every method is marked PreserveSig, so a call
 * returns its HRESULT as an int instead of throwing, and callers must check it before trusting the
 * out values. Calls are dispatched by each method's position in its interface, so the members must
 * keep their declared order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.VirtualDesktops.Internal;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
internal interface IShellServiceProvider
{
    /// <summary>
    /// The instance comes back as a bare pointer rather than a runtime wrapper, so the reference it
    /// carries is the caller's to release.
    /// </summary>
    [PreserveSig]
    int QueryService(ref Guid service, ref Guid riid, out nint instance);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("53F5CA0B-158F-4124-900C-057158060B27")]
internal interface IVirtualDesktopManagerInternal
{
    [PreserveSig]
    int GetCount(out int count);

    [PreserveSig]
    int MoveViewToDesktop([MarshalAs(UnmanagedType.IUnknown)] object view, [MarshalAs(UnmanagedType.IUnknown)] object desktop);

    [PreserveSig]
    int CanViewMoveDesktops([MarshalAs(UnmanagedType.IUnknown)] object view, out int can);

    [PreserveSig]
    int GetCurrentDesktop(out IVirtualDesktop desktop);

    [PreserveSig]
    int GetDesktops(out IObjectArray desktops);

    [PreserveSig]
    int GetAdjacentDesktop([MarshalAs(UnmanagedType.IUnknown)] object from, int direction, out IVirtualDesktop found);

    [PreserveSig]
    int SwitchDesktop([MarshalAs(UnmanagedType.IUnknown)] object desktop);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("3F07F4BE-B107-441A-AF0F-39D82529072C")]
internal interface IVirtualDesktop
{
    [PreserveSig]
    int IsViewVisible([MarshalAs(UnmanagedType.IUnknown)] object view, out int visible);

    [PreserveSig]
    int GetId(out Guid id);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5")]
internal interface IApplicationViewCollection
{
    [PreserveSig]
    int GetViews(out IObjectArray array);

    [PreserveSig]
    int GetViewsByZOrder(out IObjectArray array);

    [PreserveSig]
    int GetViewsByAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string id, out IObjectArray array);

    /// <summary>
    /// The view returned here is the object that MoveViewToDesktop, CanViewMoveDesktops,
    /// IsViewVisible and the pinning methods take, passed as IUnknown.
    /// </summary>
    [PreserveSig]
    int GetViewForHwnd(nint hwnd, [MarshalAs(UnmanagedType.IUnknown)] out object view);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
internal interface IObjectArray
{
    [PreserveSig]
    int GetCount(out uint count);

    /// <summary>
    /// Each element is requested under the interface that iid names and returned as a runtime
    /// wrapper, which the caller then casts to that interface.
    /// </summary>
    [PreserveSig]
    int GetAt(uint index, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object instance);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("4CE81583-1E4C-4632-A621-07A53543148F")]
internal interface IVirtualDesktopPinnedApps
{
    [PreserveSig]
    int IsAppIdPinned([MarshalAs(UnmanagedType.LPWStr)] string appId, out bool pinned);

    [PreserveSig]
    int PinAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);

    [PreserveSig]
    int UnpinAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);

    [PreserveSig]
    int IsViewPinned([MarshalAs(UnmanagedType.IUnknown)] object view, out bool pinned);

    [PreserveSig]
    int PinView([MarshalAs(UnmanagedType.IUnknown)] object view);

    [PreserveSig]
    int UnpinView([MarshalAs(UnmanagedType.IUnknown)] object view);
}
