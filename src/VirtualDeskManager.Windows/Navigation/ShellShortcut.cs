using System.Runtime.InteropServices;

using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Navigation;

/// <summary>
/// Sends one of Explorer's own keyboard shortcuts to the shell.
///
/// The shortcuts are reproduced by injecting the key presses Explorer is
/// already listening for. Modifiers the user is physically holding are
/// released first, so they do not combine with the injected keys into a
/// different shortcut.
/// </summary>
public static class ShellShortcut
{
    /// <summary>
    /// Sends win+ctrl+<paramref name="key"/>.
    /// </summary>
    public static OperationResult Send(ushort key)
    {
        // Room for the most this method adds: two releases and six shortcut events, eight in all.
        var events = new List<INPUT>(10);

        // Held Alt and Shift are released first so they do not join the shortcut.
        if (IsPhysicallyDown(NativeConstants.VK_MENU)) events.Add(Key(NativeConstants.VK_MENU, false));
        if (IsPhysicallyDown(NativeConstants.VK_SHIFT)) events.Add(Key(NativeConstants.VK_SHIFT, false));

        // Windows keys are extended keys, so both the press and the release carry
        // KEYEVENTF_EXTENDEDKEY.
        events.Add(Key(NativeConstants.VK_LWIN, true, extended: true));
        events.Add(Key(NativeConstants.VK_CONTROL, true));
        events.Add(Key(key, true));
        // Releases mirror the presses in reverse, so win and ctrl stay held for the whole stroke
        // of the key.
        events.Add(Key(key, false));
        events.Add(Key(NativeConstants.VK_CONTROL, false));
        events.Add(Key(NativeConstants.VK_LWIN, false, extended: true));

        // One SendInput call: its events are inserted back to back, with no real keystrokes
        // between them.
        return Inject(events.ToArray());
    }

    /// <summary>
    /// Plain win+<paramref name="key"/>, with no other modifiers.
    /// </summary>
    /// <remarks>
    /// Built only from what is physically held. A stray key-up for a key that
    /// is *not* down is noise the foreground application receives as a stroke
    /// the user never made.
    /// </remarks>
    public static OperationResult SendWin(ushort key)
    {
        var events = new List<INPUT>(10);

        // This waits for the user to let go first; past the cap the shortcut goes out regardless,
        // with releases only for the modifiers still held.
        WaitUntilNoKeysDown();

        foreach (var modifier in new ushort[] { NativeConstants.VK_MENU, NativeConstants.VK_CONTROL, NativeConstants.VK_SHIFT })
        {
            if (IsPhysicallyDown(modifier)) events.Add(Key(modifier, false));
        }

        events.Add(Key(NativeConstants.VK_LWIN, true));
        events.Add(Key(key, true));
        events.Add(Key(key, false));
        events.Add(Key(NativeConstants.VK_LWIN, false));

        return Inject(events.ToArray());
    }

    /// <summary>
    /// Delivers a lone key as the user typing it: a press and its release,
    /// nothing held around it.
    /// </summary>
    /// <remarks>
    /// Escape is this one's customer. Sent with a modifier still down it stops
    /// being a press of Escape and becomes a shortcut.
    /// </remarks>
    public static OperationResult SendPlain(ushort key) => Inject([Key(key, true), Key(key, false)]);

    private static OperationResult Inject(INPUT[] buffer)
    {
        // SendInput returns how many events it inserted; anything short of the whole buffer counts
        // as failure.
        var sent = User32.SendInput((uint)buffer.Length, buffer, Marshal.SizeOf<INPUT>());
        if (sent == buffer.Length) return OperationResult.Ok();

        // Read at once, before another call can replace the thread's last error.
        var error = Marshal.GetLastWin32Error();

        // UIPI drops input bound for a higher-integrity window without telling
        // us. Probing for that is flaky; the honest answer is to name the most
        // likely reason for what little happens.
        return error == NativeConstants.ERROR_ACCESS_DENIED
            ? OperationResult.Denied("Input was blocked, usually by a window running elevated.")
            : OperationResult.Fail($"SendInput failed (Win32 error {error}).");
    }

    /// <summary>
    /// Blocks until the shell modifiers are really up, bounded so a key
    /// that never registers going up cannot stall the shortcut forever.
    /// </summary>
    private static void WaitUntilNoKeysDown(int cap = 600)
    {
        ushort[] keys =
        [
            NativeConstants.VK_MENU, NativeConstants.VK_CONTROL, NativeConstants.VK_SHIFT,
            NativeConstants.VK_LWIN, NativeConstants.VK_RWIN
        ];

        // With the default cap this polls every 20 ms up to 30 times, about 600 ms, then returns
        // whether or not the keys came up.
        for (var waited = 0; waited < cap; waited += 20)
        {
            if (!keys.Any(IsPhysicallyDown)) { Thread.Sleep(40); return; }
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// The key's hardware state rather than <c>GetKeyState</c>, whose value is
    /// the process's synchronous idea of things and can read down for a key
    /// released a moment ago.
    /// </summary>
    private static bool IsPhysicallyDown(ushort virtualKey) =>
        (User32.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// wScan 0 leaves the virtual key to name the key. An extended release gets flags 0x0001 |
    /// 0x0002 = 0x0003.
    /// </summary>
    private static INPUT Key(ushort virtualKey, bool down, bool extended = false) => new()
    {
        type = NativeConstants.INPUT_KEYBOARD,
        ki = new KEYBDINPUT
        {
            wVk = virtualKey,
            wScan = 0,
            dwFlags = (extended ? NativeConstants.KEYEVENTF_EXTENDEDKEY : 0)
                    | (down ? 0 : NativeConstants.KEYEVENTF_KEYUP),
            time = 0,
            dwExtraInfo = UIntPtr.Zero
        }
    };
}
