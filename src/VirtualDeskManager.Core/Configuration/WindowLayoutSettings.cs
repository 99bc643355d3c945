namespace VirtualDeskManager.Core.Configuration;

/// <summary>
/// Saving each window's position and size, and putting it back on screen afterwards.
/// </summary>
public sealed class WindowLayoutSettings
{
    /// <summary>Remember where windows are. On by default.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Put saved windows back on screen when the program starts.</summary>
    public bool RestoreOnStartup { get; set; }

    /// <summary>Put a window back when it closes and reopens.</summary>
    public bool RestoreAutomatically { get; set; } = true;

    /// <summary>
    /// How long to wait before putting a window back, kept between 500 and 15000 milliseconds.
    /// </summary>
    public int RestoreDelayMilliseconds { get; set; } = 2500;

    /// <summary>How often the current position of known windows is checked.</summary>
    public int SaveIntervalSeconds { get; set; } = 30;

    public void Normalise()
    {
        // A zero or negative value from the file becomes the minimum, for example 0 becomes 500
        // milliseconds.
        RestoreDelayMilliseconds     = Math.Clamp(RestoreDelayMilliseconds, 500, 15000);
        SaveIntervalSeconds          = Math.Clamp(SaveIntervalSeconds, 5, 600);
    }
}
