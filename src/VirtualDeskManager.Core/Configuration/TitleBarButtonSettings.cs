namespace VirtualDeskManager.Core.Configuration;

using VirtualDeskManager.Core.Models;

/// <summary>
/// The small Desktop button drawn on the right of a window's title bar.
/// </summary>
public sealed class TitleBarButtonSettings
{
    /// <summary>50% to 200%.</summary>
    public int SizePercent { get; set; } = 100;

    /// <summary>&quot;#RRGGBB&quot;.</summary>
    public string Colour { get; set; } = "#808080";

    /// <summary>The opacity when the pointer is somewhere else. 10% to 100%.</summary>
    public int OpacityPercent { get; set; } = 25;

    /// <summary>The opacity when the pointer is over the button: twice as opaque, up to 100%.</summary>
    public int HoverOpacityPercent => Math.Clamp(OpacityPercent * 2, 40, 100);

    public RgbColour ParsedColour => RgbColour.Parse(Colour);

    public void Normalise()
    {
        SizePercent    = Math.Clamp(SizePercent, 50, 200);
        // With the 10% minimum, hover opacity still reaches at least 40%; 25% gives 50% on hover.
        OpacityPercent = Math.Clamp(OpacityPercent, 10, 100);
        // Unlike the badge, this relies on Parse for bad text, so the result for an invalid colour
        // depends on RgbColour.Parse.
        Colour         = ParsedColour.Text;
    }
}
