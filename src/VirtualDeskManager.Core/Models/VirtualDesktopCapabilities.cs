namespace VirtualDeskManager.Core.Models;

/// <summary>What the active virtual-desktop backend can do reliably.</summary>
public sealed class VirtualDesktopCapabilities
{
    /// <summary>An all-false capability set.</summary>
    public static VirtualDesktopCapabilities None { get; } = new();

    /// <summary>The backend can get a window's desktop.</summary>
    public bool CanGetWindowDesktop { get; init; }

    /// <summary>The backend can move a given window to a desktop.</summary>
    public bool CanMoveWindow { get; init; }

    /// <summary>The backend can enumerate desktops.</summary>
    public bool CanEnumerateDesktops { get; init; }

    /// <summary>The backend can switch to a desktop.</summary>
    public bool CanSwitchDesktop { get; init; }

    /// <summary>The backend can create a desktop.</summary>
    public bool CanCreateDesktop { get; init; }

    /// <summary>The backend can remove a desktop.</summary>
    public bool CanRemoveDesktop { get; init; }

    /// <summary>The backend can rename a desktop.</summary>
    public bool CanRenameDesktop { get; init; }

    /// <summary>The backend can make a window visible on all desktops.</summary>
    public bool CanPinWindow { get; init; }

    /// <summary>The backend can make an application visible on all desktops.</summary>
    public bool CanPinApplication { get; init; }

    /// <summary>Renders the capability set as key/value pairs for diagnostics.</summary>
    public System.Collections.Generic.IEnumerable<(string Name, bool Value)> Describe()
    {
        // There is one entry per capability flag, with fixed names and a fixed order. A flag added
        // to the class appears in diagnostics only if a matching line is added here, and the
        // ordering keeps diagnostic output comparable across runs.
        yield return ("Capability.GetWindowDesktop", CanGetWindowDesktop);
        yield return ("Capability.MoveWindow", CanMoveWindow);
        yield return ("Capability.EnumerateDesktops", CanEnumerateDesktops);
        yield return ("Capability.SwitchDesktop", CanSwitchDesktop);
        yield return ("Capability.CreateDesktop", CanCreateDesktop);
        yield return ("Capability.RemoveDesktop", CanRemoveDesktop);
        yield return ("Capability.RenameDesktop", CanRenameDesktop);
        yield return ("Capability.PinWindow", CanPinWindow);
        yield return ("Capability.PinApplication", CanPinApplication);
    }
}
