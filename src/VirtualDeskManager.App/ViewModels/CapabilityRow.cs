using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>One thing the desktop backend can or cannot do. The name is a localisation key.</summary>
public sealed class CapabilityRow
{
    public CapabilityRow(string name, bool supported)
    {
        Name = Loc.Get(name);
        Supported = UiText.YesNo(supported);
    }

    public string Name { get; }

    public string Supported { get; }
}
