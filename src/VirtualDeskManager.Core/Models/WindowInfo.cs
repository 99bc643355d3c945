namespace VirtualDeskManager.Core.Models;

/// <summary>
/// Everything worth knowing about one top-level window, captured at the
/// moment of enumeration.
/// </summary>
/// <remarks>
/// <para>
/// This is a snapshot, not a live object: by the time a consumer reads it the
/// window may have moved desktops, changed title, or closed.
/// </para>
/// <para>
/// Process names, not window titles, identify the source application - so
/// every record carries <see cref="ProcessName"/> and
/// <see cref="ExecutablePath"/> alongside the title.
/// </para>
/// </remarks>
public sealed class WindowInfo
{
    /// <summary>
    /// The window's native handle (<c>HWND</c>).
    /// </summary>
    /// <remarks>
    /// Handles become invalid the instant their window is destroyed, and
    /// Windows may recycle the numeric value for an unrelated window.
    /// </remarks>
    public nint Handle { get; init; }

    /// <summary>
    /// The id of the process that owns the window.
    /// </summary>
    public uint ProcessId { get; init; }

    /// <summary>
    /// The virtual desktop this window lives on, as its GUID; null when it
    /// could not be determined.
    /// </summary>
    public Guid? VirtualDesktopId { get; init; }

    /// <summary>Executable name as shown to the user, e.g. <c>Code.exe</c>.</summary>
    public string ProcessName { get; init; } = "";

    /// <summary>Full path of the executable, empty when it is not known (an empty string, not null).</summary>
    public string ExecutablePath { get; init; } = "";

    /// <summary>The window's title-bar text.</summary>
    public string Title { get; init; } = "";

    /// <summary>The window's Win32 class name (<c>GetClassName</c>).</summary>
    public string ClassName { get; init; } = "";

    /// <summary>True if the window is visible.</summary>
    public bool IsVisible { get; init; }

    /// <summary>True if the window carries the topmost ex-style (always-on-top), a notable exception to normal z-order rules.</summary>
    public bool IsTopMost { get; init; }

    /// <summary>True if the window is minimized to the taskbar.</summary>
    public bool IsMinimized { get; init; }

    /// <summary>True if the window is currently maximized.</summary>
    public bool IsMaximized { get; init; }

    /// <summary>Where the window sits on its monitor, in desktop coordinates.</summary>
    public WindowBounds Bounds { get; init; }

    /// <summary>
    /// <see cref="Handle"/> rendered the way Spy++ and similar tools
    /// print it: <c>0x0000000000010A2C</c>.
    /// </summary>
    public string HandleText => "0x" + Handle.ToString("X16");

    /// <summary>Terse label for logs: <c>0x... Code.exe "title"</c>.</summary>
    public override string ToString() => $"{HandleText} {ProcessName} \"{Title}\"";
}
