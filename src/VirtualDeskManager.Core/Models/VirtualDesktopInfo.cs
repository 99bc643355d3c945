namespace VirtualDeskManager.Core.Models;

/// <summary>A virtual desktop (workspace).</summary>
/// <param name="Id">Stable GUID assigned by Windows.</param>
/// <param name="Index">Zero-based position in the desktop order.</param>
/// <param name="Name">User-facing name; null when the desktop has no custom name.</param>
public sealed record VirtualDesktopInfo(Guid Id, int Index, string? Name)
{
    /// <summary>One-based number as shown in the Task View.</summary>
    public int Number => Index + 1;

    /// <summary>True when the desktop has a custom name.</summary>
    public bool HasName => !string.IsNullOrWhiteSpace(Name);

    /// <summary>Short description for diagnostics.</summary>
    public override string ToString() => HasName ? Name! : $"Desktop {Number}";
}
