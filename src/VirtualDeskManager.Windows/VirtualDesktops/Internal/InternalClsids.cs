namespace VirtualDeskManager.Windows.VirtualDesktops.Internal;

/// <summary>
/// The class and service ids through which the shell hands out its undocumented virtual desktop
/// objects.
/// </summary>
internal static class InternalClsids
{
    /// <summary>CLSID_ImmersiveShell: the shell's service provider.</summary>
    public static readonly Guid ImmersiveShell =
        new("C2F03A33-21F5-47FA-B4BB-156362A2F239");

    /// <summary>The service id of the internal virtual desktop manager.</summary>
    public static readonly Guid VirtualDesktopManagerInternal =
        new("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");

    /// <summary>The application view collection is served under its own interface id.</summary>
    public static readonly Guid ApplicationViewCollection = typeof(IApplicationViewCollection).GUID;

    /// <summary>The service id of the pinned applications list.</summary>
    public static readonly Guid VirtualDesktopPinnedApps =
        new("B5A399E7-1C87-46B8-88E9-FC5747B171BD");
}
