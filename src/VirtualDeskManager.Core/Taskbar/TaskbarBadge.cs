namespace VirtualDeskManager.Core.Taskbar;

/// <summary>
/// The label to draw over one taskbar button. Pure data, on purpose: <i>which</i> text a
/// window should carry is policy, and policy is where the bugs hide.
/// </summary>
public readonly record struct TaskbarBadge(string Text)
{
    /// <summary>
    /// The empty badge: nothing is drawn.
    /// </summary>
    public static readonly TaskbarBadge None = new(string.Empty);

    /// <summary>
    /// Null text also counts as nothing to show, so a default-constructed badge draws nothing just
    /// like None.
    /// </summary>
    public bool ShouldShow => !string.IsNullOrEmpty(Text);
}
