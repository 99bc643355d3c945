namespace VirtualDeskManager.App.ViewModels;

/// <summary>Identifies one of the two capture slots.</summary>
public enum CaptureSlot
{
    /// <summary>
    /// Member order fixes the underlying values, Primary 0 and Alternate 1.
    /// </summary>
    Primary,
    Alternate,
}
