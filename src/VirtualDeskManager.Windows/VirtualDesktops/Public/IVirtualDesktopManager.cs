using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.VirtualDesktops.Public;

/// <summary>
///     The documented virtual desktop manager, which tells whether a window is on the current
///     desktop, which desktop holds it, and moves a window to another desktop.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
internal interface IVirtualDesktopManager
{
    [PreserveSig]
    int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, out int onCurrentDesktop);

    [PreserveSig]
    int GetWindowDesktopId(nint topLevelWindow, out Guid desktopId);

    /// <summary>
    /// Works only for windows owned by the calling process.
    /// </summary>
    [PreserveSig]
    int MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
}
