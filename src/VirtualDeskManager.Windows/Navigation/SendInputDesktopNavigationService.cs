/*
 * Switches virtual desktops by sending a synthetic Win+Ctrl+arrow keystroke sequence. Switch
 * builds the keyboard events with Key, first releasing Alt or Shift if they are held, and submits
 * them all in one SendInput call. If fewer events were inserted than built, it logs the Win32
 * error and returns Denied for access denied or Fail otherwise; on success it logs the operation
 * and returns Ok.
 */
using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Navigation;

/// <summary>
/// Switches desktop the way Windows itself does: by sending
/// <c>Win + Ctrl + Left/Right</c> to the system with <c>SendInput</c>.
/// </summary>
public sealed class SendInputDesktopNavigationService : IDesktopNavigationService
{
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;
    private const ushort VK_LEFT = 0x25;
    private const ushort VK_RIGHT = 0x27;
    private const ushort VK_LWIN = 0x5B;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    private readonly IAppLogger _logger;

    /// <summary>
    /// IsSupported is fixed here; when false, every switch returns NotSupported without sending any
    /// input.
    /// </summary>
    public SendInputDesktopNavigationService(bool enabled, IAppLogger? logger = null)
    {
        IsSupported = enabled;
        _logger = logger ?? NullAppLogger.Instance;
    }

    public bool IsSupported { get; }

    /// <summary>
    /// Switching runs synchronously, so the returned task is already complete and the token is not
    /// consulted.
    /// </summary>
    public Task<OperationResult> SwitchLeftAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Switch(VK_LEFT, "left"));

    public Task<OperationResult> SwitchRightAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Switch(VK_RIGHT, "right"));

    private OperationResult Switch(ushort arrowKey, string direction)
    {
        if (!IsSupported)
            return OperationResult.NotSupported("Desktop navigation is disabled in settings.");

        // The capacity covers the most events added below: up to two releases plus six chord
        // events, eight in all.
        var events = new List<INPUT>(10);

        // Release Alt and Shift first if they are held, so the chord arrives as Win+Ctrl+arrow.
        if (IsPhysicallyDown(VK_MENU)) events.Add(Key(VK_MENU, down: false));
        if (IsPhysicallyDown(VK_SHIFT)) events.Add(Key(VK_SHIFT, down: false));

        // Win, then Ctrl, then the arrow; released in reverse order.
        events.Add(Key(VK_LWIN, down: true, extended: true));
        events.Add(Key(VK_CONTROL, down: true));
        // Arrow keys carry the extended flag so they are not read as numeric keypad keys.
        events.Add(Key(arrowKey, down: true, extended: true));
        events.Add(Key(arrowKey, down: false, extended: true));
        events.Add(Key(VK_CONTROL, down: false));
        events.Add(Key(VK_LWIN, down: false, extended: true));

        var array = events.ToArray();
        // One array in one call keeps the whole chord together in the input stream; the return
        // value counts events actually inserted.
        uint sent = User32.SendInput((uint)array.Length, array, Marshal.SizeOf<INPUT>());

        if (sent != array.Length)
        {
            // The error is read before logging, so that later calls cannot replace the thread's
            // last error first.
            int error = Marshal.GetLastWin32Error();
            _logger.Warn("DesktopOperationFailed", ("Operation", "SwitchDesktop"), ("Direction", direction),
                ("Sent", sent), ("Expected", array.Length), ("Error", error));

            // Input issued by a non-elevated client to an elevated foreground window is denied.
            return error == NativeConstants.ERROR_ACCESS_DENIED
                ? OperationResult.Denied("Input was blocked, usually by a window running elevated.")
                : OperationResult.Fail($"SendInput failed (Win32 error {error}).");
        }

        _logger.Info("DesktopOperation", ("Operation", "SwitchDesktop"), ("Direction", direction));
        return OperationResult.Ok();
    }

    /// <summary>
    /// Whether a key is currently down, from <c>GetAsyncKeyState</c>'s current-state bit.
    /// </summary>
    private static bool IsPhysicallyDown(ushort virtualKey) =>
        (User32.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Example: Key(VK_LEFT, down: false, extended: true) yields flags 0x0001 | 0x0002 = 0x0003, an
    /// extended key-up; wScan stays 0, so the virtual key alone names the key.
    /// </summary>
    private static INPUT Key(ushort virtualKey, bool down, bool extended = false)
    {
        uint flags = 0;
        if (extended) flags |= KEYEVENTF_EXTENDEDKEY;
        if (!down) flags |= KEYEVENTF_KEYUP;

        return new INPUT
        {
            @type = INPUT_KEYBOARD,
            ki = new KEYBDINPUT { wVk = virtualKey, wScan = 0, dwFlags = flags, time = 0, dwExtraInfo = 0 }
        };
    }
}
