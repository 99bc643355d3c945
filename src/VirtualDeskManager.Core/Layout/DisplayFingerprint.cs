using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Layout;

/// <summary>
/// A stable identity for a monitor arrangement, built from monitor sizes and positions.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why not the monitor's <c>HMONITOR</c>, which is the obvious choice.</b>
/// Device names (<c>\\.\DISPLAY1</c>) and the handles built on them are
/// assigned by Windows in the order a display mode is enumerated, not by
/// where the connector is on the GPU. Undock the laptop and re-dock it next
/// week and the external monitor may come back under another name: the same
/// physical monitor, the same resolution, silently a different identity - and
/// a layout saved against it restores windows onto the wrong one.
/// </para>
/// <para>
/// <b>Why size and position, which has the opposite blind spot.</b> Two
/// different monitors with the same resolution placed in the same position
/// produce the same fingerprint: a known limitation, accepted because the
/// consequence is choosing <i>a</i> layout rather than corrupting anything.
/// </para>
/// </remarks>
public readonly record struct DisplayFingerprint : IEquatable<DisplayFingerprint>
{
    /// <summary>
    /// The "nothing is known" fingerprint - what <see cref="Of"/> returns when
    /// no monitors were reported.
    /// </summary>
    public static readonly DisplayFingerprint Unknown = new(string.Empty);

    /// <summary>
    /// Wrap an existing fingerprint string.
    /// </summary>
    /// <param name="Value">
    /// The fingerprint string itself - stable, filesystem-safe, and
    /// human-readable on purpose so logs read as sizes and positions.
    /// </param>
    public DisplayFingerprint(string Value)
    {
        this.Value = Value;
    }

    /// <summary>
    /// The fingerprint string itself - stable, filesystem-safe, and
    /// human-readable on purpose so logs read as sizes and positions.
    /// </summary>
    public string Value { get; init; }

    /// <summary>True unless this is <see cref="Unknown"/>.</summary>
    public bool IsKnown => !string.IsNullOrEmpty(Value);

    /// <summary>
    /// Build a fingerprint from monitors. Order of enumeration does not
    /// matter - that is the point - so the input is sorted first.
    /// </summary>
    public static DisplayFingerprint Of(IEnumerable<MonitorInfo> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);

        // Sorting by position makes the fingerprint independent of enumeration order: monitors
        // reported as (1920,0),(0,0) and (0,0),(1920,0) give the same string.
        var sorted = monitors.OrderBy(monitor => monitor.Bounds.X).ThenBy(monitor => monitor.Bounds.Y).ToList();
        // No monitors yields Unknown, whose empty Value makes IsKnown false.
        if (sorted.Count == 0)
        {
            return Unknown;
        }

        var text = new StringBuilder();
        foreach (var monitor in sorted)
        {
            // The separator goes only between monitors, never first or last.
            if (text.Length > 0)
            {
                text.Append('|');
            }

            // Each monitor becomes WidthxHeight@X,Y, for example two 1920x1080 side by side with
            // the left primary give "1920x1080@0,0*|1920x1080@1920,0".
            text
                .Append(monitor.Bounds.Width).Append('x')
                .Append(monitor.Bounds.Height).Append('@')
                .Append(monitor.Bounds.X).Append(',')
                .Append(monitor.Bounds.Y);

            // The primary flag is part of the identity because it moves where newly opened windows land - the same arrangement with the primary switched is a different experience, and worth a different remembered layout if the user wants one.
            if (monitor.IsPrimary)
            {
                text.Append('*');
            }
        }

        return new(text.ToString());
    }

    /// <inheritdoc />
    public override string ToString() => Value;

    /// <summary>Extract the fingerprint string.</summary>
    public void Deconstruct(out string Value)
    {
        Value = this.Value;
    }
}
