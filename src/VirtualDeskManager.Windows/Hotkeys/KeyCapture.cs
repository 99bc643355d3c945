using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Hotkeys;

/// <summary>
/// Reports a key that arrives with modifiers already held.
/// </summary>
public sealed class KeyCapturedEventArgs : EventArgs
{
    public KeyCapturedEventArgs(HotkeyModifiers modifiers, HotkeyKey key)
    {
        Modifiers = modifiers;
        Key = key;
    }

    public HotkeyModifiers Modifiers { get; }

    public HotkeyKey Key { get; }
}

/// <summary>
/// Captures the keystroke that completes a shortcut.
/// </summary>
/// <remarks>
/// <para>
/// A low-level keyboard hook sees every key, including ones the shell owns, which is what a
/// shortcut recorder needs.
/// </para>
/// <para>
/// Starting installs the hook, stopping only pauses reporting and disposing removes it. Being
/// low level it runs on the thread that installed it, so the owner must keep that thread pumping
/// messages for as long as capture is running.
/// </para>
/// <para>
/// The hook callback has to return promptly, so it only translates the key and raises an event.
/// </para>
/// </remarks>
public sealed class KeyCaptureHook : IDisposable
{
    private readonly IAppLogger _logger;
    private readonly User32.LowLevelKeyboardProc _callback;
    private nint _hook;
    private bool _capturing;

    public KeyCaptureHook(IAppLogger? logger = null)
    {
        _logger = logger ?? NullAppLogger.Instance;
        // Keep the delegate in a field so the garbage collector cannot reclaim it while native
        // code still holds the hook pointer.
        _callback = OnKey;
    }

    /// <summary>Raised with the modifiers and the key the user pressed.</summary>
    public event EventHandler<KeyCapturedEventArgs>? KeyCaptured;

    public bool IsCapturing => _capturing;

    /// <summary>
    /// Starts reporting. Returns false when the hook could not be installed.
    /// </summary>
    public bool Start()
    {
        if (_disposed)
        {
            return false;
        }

        if (_hook == 0)
        {
            try
            {
                // A zero thread ID and null module make this a global low-level hook; it calls
                // back on the installing thread.
                _hook = User32.SetWindowsHookEx(User32.WH_KEYBOARD_LL, _callback, nint.Zero, 0);
            }
            catch (Exception ex)
            {
                _logger.Error("NativeApiError", ex, ("Where", nameof(Start)));
                return false;
            }

            if (_hook == 0)
            {
                _logger.Warn("NativeApiError", "SetWindowsHookEx no instalo el hook de captura.");
                return false;
            }
        }

        _capturing = true;
        return true;
    }

    public void Stop()
    {
        _capturing = false;
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on untouched; when not capturing, keys pass through so
        // the installed hook stays idle.
        if (code != User32.HC_ACTION || !_capturing)
        {
            return User32.CallNextHookEx(_hook, code, wParam, lParam);
        }

        try
        {
            var message = (uint)wParam;
            // Only key-down counts; WM_SYSKEYDOWN is included because keys pressed with Alt arrive
            // as system keys.
            if (message is not User32.WM_KEYDOWN and not User32.WM_SYSKEYDOWN)
            {
                return User32.CallNextHookEx(_hook, code, wParam, lParam);
            }

            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var key = (ushort)info.vkCode;

            // A modifier arriving on its own is not a capture; it is the first step of one.
            if (IsModifier(key))
            {
                return User32.CallNextHookEx(_hook, code, wParam, lParam);
            }

            var modifiers = CurrentModifiers();
            KeyCaptured?.Invoke(this, new KeyCapturedEventArgs(modifiers, (HotkeyKey)key));

            // Swallow the key: during a capture the pressed combination must not also land in
            // the focused control or fire its shortcut.
            return (nint)1;
        }
        catch (Exception ex)
        {
            // A capture that dies silently would look exactly like the app not responding.
            _logger.Error("NativeApiError", ex, ("Where", nameof(OnKey)));
            return User32.CallNextHookEx(_hook, code, wParam, lParam);
        }
    }

    /// <summary>
    /// Only the left/right codes are listed, because the low-level hook reports side-specific
    /// virtual keys.
    /// </summary>
    private static bool IsModifier(ushort virtualKey) => virtualKey is
        User32.VK_LWIN or User32.VK_RWIN or
        User32.VK_LSHIFT or User32.VK_RSHIFT or User32.VK_LCONTROL or User32.VK_RCONTROL or User32.VK_LMENU or User32.VK_RMENU;

    /// <summary>
    /// The modifiers held at the instant of the key, read from the keyboard state.
    /// </summary>
    private static HotkeyModifiers CurrentModifiers()
    {
        var modifiers = HotkeyModifiers.None;
        if (IsDown(User32.VK_LCONTROL) || IsDown(User32.VK_RCONTROL)) modifiers |= HotkeyModifiers.Control;
        if (IsDown(User32.VK_LMENU) || IsDown(User32.VK_RMENU)) modifiers |= HotkeyModifiers.Alt;
        if (IsDown(User32.VK_LSHIFT) || IsDown(User32.VK_RSHIFT)) modifiers |= HotkeyModifiers.Shift;
        if (IsDown(User32.VK_LWIN) || IsDown(User32.VK_RWIN)) modifiers |= HotkeyModifiers.Windows;
        return modifiers;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    private static bool IsDown(ushort key) => (User32.GetAsyncKeyState(key) & 0x8000) != 0;

    #region Dispose

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _capturing = false;

        if (_hook == 0)
        {
            return;
        }

        try
        {
            User32.UnhookWindowsHookEx(_hook);
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", nameof(Dispose)));
        }

        // Cleared even if unhooking threw, so Start cannot reuse a handle; Start refuses anyway
        // once disposed.
        _hook = 0;
    }

    #endregion
}
