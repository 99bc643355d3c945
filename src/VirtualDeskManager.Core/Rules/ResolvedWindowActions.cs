using System.Globalization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// What the matching rules decided to do with a window, one property per action, together
/// with the name of the rule each decision came from.
/// </summary>
public sealed class ResolvedWindowActions
{
    public string? Desktop { get; set; }

    public bool? AlwaysOnTop { get; set; }

    public bool? PinWindow { get; set; }

    public bool? PinApplication { get; set; }

    public int? Monitor { get; set; }

    public bool? Maximized { get; set; }

    public WindowBounds? Bounds { get; set; }

    public bool? ReuseExistingWindow { get; set; }

    public bool? NewInstance { get; set; }

    /// <summary>True when any action is set.</summary>
    public bool HasAny =>
        Desktop is not null || AlwaysOnTop.HasValue || PinWindow.HasValue || PinApplication.HasValue ||
        Monitor.HasValue || Maximized.HasValue || Bounds.HasValue || ReuseExistingWindow.HasValue ||
        NewInstance.HasValue;

    /// <summary>Which rule each property's value came from, keyed by property name.</summary>
    public Dictionary<string, string> Sources { get; } = new(StringComparer.Ordinal);

    /// <summary>A text that is equal for two sets of actions exactly when they would do the same.</summary>
    public string ComputeSignature()
    {
        var parts = new List<string>();

        if (AlwaysOnTop.HasValue)
        {
            parts.Add("top:" + AlwaysOnTop.Value.ToString());
        }

        if (PinWindow.HasValue)
        {
            parts.Add("pinw:" + PinWindow.Value.ToString());
        }

        if (PinApplication.HasValue)
        {
            parts.Add("pina:" + PinApplication.Value.ToString());
        }

        if (Desktop is not null)
        {
            // Desktop is the raw rule text, so "2" and " 2 " or different name casing count as
            // different even when they resolve to the same desktop.
            parts.Add("desk:" + Desktop);
        }

        if (Monitor.HasValue)
        {
            parts.Add("mon:" + Monitor.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (Maximized.HasValue)
        {
            parts.Add("max:" + Maximized.Value.ToString());
        }

        if (Bounds.HasValue)
        {
            // Bounds relies on WindowBounds' own ToString, so that text must stay distinct for
            // distinct rectangles.
            parts.Add("rect:" + Bounds.Value.ToString());
        }

        if (NewInstance.HasValue)
        {
            parts.Add("new:" + NewInstance.Value.ToString());
        }

        if (ReuseExistingWindow.HasValue)
        {
            parts.Add("reuse:" + ReuseExistingWindow.Value.ToString());
        }

        // The guard compares these strings, so reordering or renaming the prefixes changes which
        // repeats it treats as already in progress.
        return string.Join("|", parts);
    }
}
