using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Hotkeys;

using static VirtualDeskManager.Windows.Native.User32;

/// <summary>
/// Watches a fixed set of key combinations and raises <see cref="Triggered"/> when one occurs,
/// swallowing the keystroke so the application behind it never sees it. Global hotkeys normally
/// only *observe*; a launcher tile or a desk-transition action must also *consume*, otherwise
/// <c>Ctrl+Win+Left</c> would both switch the desk and move the focus underneath.
///
/// This is a low-level keyboard hook (<c>WH_KEYBOARD_LL</c>) and will happily see every key the
/// user types, so the disciplines that follow from that are written into it:
/// <list type="bullet">
/// <item>the callback does nothing but compare and raise — no registry, UI Automation or virtual
/// desktop work, because Windows cuts a hook that is slow or hangs;</item>
/// <item>the watched set lives behind one lock and is only swapped, never mutated;</item>
/// <item>it is a single global hook: it is installed once the hotkeys are known, so editing a
/// binding reconfigures it rather than adding another one.</item>
/// </list>
/// </summary>
public sealed class ReservedHotkeyHook : IDisposable
{
    private readonly Win32MessageLoop _loop;
    private readonly IAppLogger _logger;
    private readonly LowLevelKeyboardProc _callback;

    private nint _hook;
    private readonly object _gate = new();
    private Dictionary<HotkeyCombination, WatchedHotkey> _watched = [];
    /// <summary>
    /// The last non-modifier key that fired a binding; zero means none is held. It is only read and
    /// written on the pump thread inside the hook callback.
    /// </summary>
    private ushort _held;
    private bool _disposed;

    public ReservedHotkeyHook(Win32MessageLoop loop, IAppLogger? logger = null)
    {
        _loop = loop;
        _logger = logger ?? NullAppLogger.Instance;
        // Keeping the delegate in a field stops the garbage collector from collecting it while
        // native code still holds the hook pointer.
        _callback = OnKey;
    }

    public event EventHandler<string>? Triggered;

    public bool IsRunning => _hook != 0;

    public int WatchedCount
    {
        get { lock (_gate) return _watched.Count; }
    }

    /// <summary>
    /// Replaces the watched set and installs or removes the hook accordingly. An empty set leaves
    /// the keyboard completely untouched.
    /// </summary>
    public void Watch(IEnumerable<(HotkeyCombination Combination, string Id, bool AllowRepeat)> hotkeys)
    {
        ArgumentNullException.ThrowIfNull(hotkeys);
        if (_disposed)
        {
            return;
        }

        // Built outside the lock and then published with one reference swap, so the callback never
        // sees a half-filled table.
        var watched = new Dictionary<HotkeyCombination, WatchedHotkey>();
        foreach (var (combination, id, allowRepeat) in hotkeys)
        {
            if (combination.IsSet)
            {
                // Keys are normalised so that two spellings of one combination collide; a later
                // duplicate overwrites an earlier one, so the last id wins.
                watched[combination.Normalised] = new WatchedHotkey(id, allowRepeat);
            }
        }

        lock (_gate)
        {
            _watched = watched;
        }

        // Unhooking on an empty set means no process-wide hook stays installed with nothing to
        // match.
        if (watched.Count == 0)
        {
            Uninstall();
            return;
        }

        Install();
    }

    public void Clear() => Watch([]);

    private void Install()
    {
        // The hook is installed only once; a later Watch call just swaps the table the running
        // hook reads.
        if (_hook != 0)
        {
            return;
        }

        try
        {
            // SetWindowsHookEx on WH_KEYBOARD_LL must run on a thread with a message loop, and the
            // loop is that thread's business, so the hook is installed from it.
            _loop.Invoke(() => _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _callback, 0, 0));
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", nameof(Install)));
            return;
        }

        // A zero handle means SetWindowsHookEx failed. The hook then stays off until the next
        // Watch call tries to install it again.
        if (_hook == 0)
        {
            _logger.Warn("HotkeyRegistrationFailed",
                "No se ha podido instalar el gancho para las combinaciones reservadas.");
            return;
        }

        _logger.Info("ReservedHotkeyHookStarted", ("Watched", WatchedCount));
    }

    private void Uninstall()
    {
        if (_hook == 0)
        {
            return;
        }

        try
        {
            _loop.Invoke(() =>
            {
                if (_hook != 0)
                {
                    UnhookWindowsHookEx(_hook);
                    _hook = 0;
                }
            });
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", nameof(Uninstall)));
            // The handle is cleared even when unhooking threw, so IsRunning reports stopped and a
            // later Install can try again.
            _hook = 0;
        }

        _logger.Info("ReservedHotkeyHookStopped");
    }

    /// <summary>
    /// Runs on the pump thread, once per key transition on the whole keyboard. Everything is
    /// guarded because an exception here does not surface — it silently disables the hook.
    /// </summary>
    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on untouched, as the hook contract requires.
        if (code != HC_ACTION)
        {
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        try
        {
            var message = (uint)wParam;
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var virtualKey = (ushort)info.vkCode;

            // Injected events come from other software rather than the keyboard; a reserved
            // combination only reacts to keys the user actually pressed.
            if ((info.flags & LLKHF_INJECTED) != 0)
            {
                return CallNextHookEx(_hook, code, wParam, lParam);
            }

            var released = message is WM_KEYUP or WM_SYSKEYUP;
            if (released)
            {
                // The held key is cleared only when the key released is the one that fired.
                // Releasing a modifier first leaves it set, so pressing the same key again while
                // it is still down still counts as a repeat.
                if (virtualKey == _held)
                {
                    _held = 0;
                }

                return CallNextHookEx(_hook, code, wParam, lParam);
            }

            var pressed = message is WM_KEYDOWN or WM_SYSKEYDOWN;
            if (!pressed)
            {
                return CallNextHookEx(_hook, code, wParam, lParam);
            }

            // The bare modifier is not a binding by itself; it only ever qualifies another key.
            if (IsModifier(virtualKey))
            {
                return CallNextHookEx(_hook, code, wParam, lParam);
            }

            // Modifiers are read from the live async key state rather than from the event itself.
            // For example, Ctrl held together with Left builds Control plus Left.
            var combination = new HotkeyCombination(
                CurrentModifiers(),
                (Core.Models.HotkeyKey)virtualKey);

            WatchedHotkey? match;
            lock (_gate)
            {
                _watched.TryGetValue(combination.Normalised, out match);
            }

            if (match is null)
            {
                return CallNextHookEx(_hook, code, wParam, lParam);
            }

            // A launcher tile is a switch rather than a running total, so holding the key down
            // must not blink every desk until it reaches the last one.
            if (!match.AllowRepeat && _held == virtualKey)
            {
                return GuardHotkeyMessage;
            }

            _held = virtualKey;
            Triggered?.Invoke(this, match.Id);
            return GuardHotkeyMessage;
        }
        catch (Exception exception)
        {
            _logger.Error("NativeApiError", exception, ("Where", nameof(OnKey)));
            // On failure the key is passed on, so a fault never eats the user's typing.
            return CallNextHookEx(_hook, code, wParam, lParam);
        }
    }

    private static bool IsModifier(ushort virtualKey)
        => virtualKey is VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN
            or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU;

    /// <summary>
    /// The modifiers currently held down. Sides are not distinguished: either Windows key
    /// counts as Win.
    /// </summary>
    private static HotkeyModifiers CurrentModifiers()
    {
        var modifiers = HotkeyModifiers.None;

        if (Down(VK_CONTROL))
        {
            modifiers |= HotkeyModifiers.Control;
        }
        if (Down(VK_MENU))
        {
            modifiers |= HotkeyModifiers.Alt;
        }
        if (Down(VK_SHIFT))
        {
            modifiers |= HotkeyModifiers.Shift;
        }
        if (Down(VK_LWIN) || Down(VK_RWIN))
        {
            modifiers |= HotkeyModifiers.Windows;
        }

        return modifiers;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private static bool Down(ushort virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>The id a watched combination raises, and whether holding its key down repeats it.</summary>
    private sealed record WatchedHotkey(string Id, bool AllowRepeat);

    /// <summary>
    /// A non-zero return from the hook swallows the key, so the window behind it never sees
    /// the keystroke that triggered a combination.
    /// </summary>
    private const nint GuardHotkeyMessage = 1;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that a Watch call racing with disposal returns early instead of
        // installing the hook again.
        _disposed = true;
        Uninstall();
    }
}
