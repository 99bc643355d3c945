namespace VirtualDeskManager.Core.Configuration;

/// <summary>
/// The console that drops down from the top of the screen on its hotkey.
/// </summary>
public sealed class DropDownConsoleSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Slide the console away when another window takes the focus, unless it is pinned.</summary>
    public bool HideWhenFocusLost { get; set; } = true;

    /// <summary>Drop down on the monitor under the mouse rather than the primary one.</summary>
    public bool FollowMouse { get; set; } = true;

    public ConsoleShell Shell { get; set; } = ConsoleShell.PowerShell;

    /// <summary>The command line run when <see cref="Shell"/> is Custom.</summary>
    public string CustomCommand { get; set; } = "";

    /// <summary>10% to 100% of the monitor.</summary>
    public int WidthPercent { get; set; } = 100;

    /// <summary>10% to 100% of the monitor.</summary>
    public int HeightPercent { get; set; } = 40;

    /// <summary>10% to 100%.</summary>
    public int OpacityPercent { get; set; } = 95;

    /// <summary>How long the slide takes; 0 shows and hides at once.</summary>
    public int AnimationMilliseconds { get; set; } = 150;

    /// <summary>The opacity as the 0 to 255 alpha a layered window takes.</summary>
    public byte Alpha => (byte)Math.Clamp(OpacityPercent * 255 / 100, 0, 255);

    public void Normalise()
    {
        WidthPercent          = Math.Clamp(WidthPercent, 10, 100);
        HeightPercent         = Math.Clamp(HeightPercent, 10, 100);
        OpacityPercent        = Math.Clamp(OpacityPercent, 10, 100);
        AnimationMilliseconds = Math.Max(0, AnimationMilliseconds);
        CustomCommand       ??= "";
    }
}
