namespace VirtualDeskManager.Windows.Messaging;

/// <summary>
/// Identifies a Win32 message delivered to a native window handle.
/// </summary>
/// <param name="Hwnd">The destination window handle.</param>
/// <param name="Message">The Win32 message identifier.</param>
/// <param name="WParam">The first message parameter.</param>
/// <param name="LParam">The second message parameter.</param>
public readonly record struct Win32Message(nint Hwnd, uint Message, nint WParam, nint LParam);
