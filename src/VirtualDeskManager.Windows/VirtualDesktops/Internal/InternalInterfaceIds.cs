namespace VirtualDeskManager.Windows.VirtualDesktops.Internal;

/// <summary>
/// The interface ids asked of the shell: those the interfaces in DesktopComInterfaces.cs carry, so
/// that the casts to them succeed.
/// </summary>
internal static class InternalInterfaceIds
{
    /// <summary>Tried in order by InternalVirtualDesktopService.TryCreate.</summary>
    public static readonly Guid[] ManagerCandidates = [typeof(IVirtualDesktopManagerInternal).GUID];

    /// <summary>The first entry is the id each desktop in the shell's array is asked for.</summary>
    public static readonly Guid[] DesktopCandidates = [typeof(IVirtualDesktop).GUID];

    public static readonly Guid ApplicationViewCollection = typeof(IApplicationViewCollection).GUID;

    public static readonly Guid VirtualDesktopPinnedApps = typeof(IVirtualDesktopPinnedApps).GUID;
}
