using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Windows.Taskbar;

/// <summary>One application's button on the taskbar, and where the user put it.</summary>
/// <param name="AppId">The application identity the button's UI Automation id carries.</param>
/// <param name="Bounds">The button's rectangle in virtual-screen coordinates.</param>
public sealed record TaskbarButton(string AppId, WindowBounds Bounds);
