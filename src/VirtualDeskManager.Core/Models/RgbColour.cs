namespace VirtualDeskManager.Core.Models;

/// <summary>A small value colour used for user-chosen palette buckets.</summary>
public readonly record struct RgbColour(byte R, byte G, byte B)
{
    /// <summary>Neutral fallback for an unreadable configured colour.</summary>
    public static readonly RgbColour Grey = new(128, 128, 128);

    /// <summary>Canonical uppercase #RRGGBB value.</summary>
    public string Text => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>Perceptual luminance in the inclusive 0..1 range.</summary>
    public double Luminance => (0.299 * R + 0.587 * G + 0.114 * B) / 255.0;

    /// <summary>True when text/accent colours should be dark for readability.</summary>
    public bool IsLight => Luminance > 0.55;

    /// <summary>Parses #RGB or #RRGGBB and never throws for user configuration.</summary>
    public static bool TryParse(string? text, out RgbColour colour)
    {
        // colour is Grey on every path that returns false.
        colour = Grey;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // TrimStart removes any number of leading '#' characters, so "##abc" parses too.
        var raw = text.Trim().TrimStart('#');
        // The short form doubles each digit: "#1af" becomes "11aaff".
        if (raw.Length == 3) raw = string.Concat(raw[0], raw[0], raw[1], raw[1], raw[2], raw[2]);
        if (raw.Length != 6 || !int.TryParse(raw, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value)) return false;
        // For example, "1AF0C3" gives R=0x1A, G=0xF0, B=0xC3.
        colour = new RgbColour((byte)((value >> 16) & 255), (byte)((value >> 8) & 255), (byte)(value & 255));
        return true;
    }

    /// <summary>Fail-soft parse convenience.</summary>
    public static RgbColour Parse(string? text) => TryParse(text, out var colour) ? colour : Grey;

    /// <summary>Diagnostic representation.</summary>
    public override string ToString() => Text;
}
