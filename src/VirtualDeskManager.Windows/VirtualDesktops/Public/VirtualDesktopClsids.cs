using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.VirtualDesktops.Public;

/// <summary>
/// Public CLSID of the documented virtual desktop COM API.
/// </summary>
internal static class VirtualDesktopClsids
{
    /// <summary>CLSID_VirtualDesktopManager.</summary>
    public static readonly Guid VirtualDesktopManager =
        new("AA509086-5CA9-4C25-8F95-589D3C07B48A");
}
