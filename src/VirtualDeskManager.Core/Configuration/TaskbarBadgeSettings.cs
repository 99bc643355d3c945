namespace VirtualDeskManager.Core.Configuration;

using VirtualDeskManager.Core.Models;

/// <summary>
/// The coloured dot drawn over a taskbar button to say which Desktop it is on.
/// </summary>
public sealed class TaskbarBadgeSettings
{
    public bool Enabled { get; set; }

    public bool HideWhenCurrent { get; set; } = true;

    public BadgeCorner Corner { get; set; } = BadgeCorner.TopRight;

    /// <summary>50% to 200%, so the badge can be larger than the icon.</summary>
    public int SizePercent { get; set; } = 100;

    /// <summary>&quot;#RRGGBB&quot;.</summary>
    public string Colour { get; set; } = "#2563EB";

    /// <summary>20% to 100%.</summary>
    public int OpacityPercent { get; set; } = 90;

    public RgbColour ParsedColour => RgbColour.Parse(Colour);

    public void Normalise()
    {
        // Out-of-range values from a hand-edited file are pulled back into range, for example 300
        // becomes 200.
        SizePercent    = Math.Clamp(SizePercent, 50, 200);
        OpacityPercent = Math.Clamp(OpacityPercent, 20, 100);
        // An unparseable colour falls back to the default blue instead of being kept as typed.
        Colour         = RgbColour.TryParse(Colour, out var rgb) ? rgb.Text : "#2563EB";
    }
}
