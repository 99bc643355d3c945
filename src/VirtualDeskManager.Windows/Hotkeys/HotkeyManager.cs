/*
 * Maps configured shortcuts to Windows hotkeys on the message loop's window, and raises
 * HotkeyTriggered when a WM_HOTKEY message or the reserved-key hook reports a press. Register
 * first clears earlier state for the ID and validates the definition. It then passes the primary
 * and any alternate combination to TryRegisterOne, which stores the native ID or, when Windows
 * refuses and InterceptReserved is on, queues the combination for the hook. Four collections
 * guarded by _gate hold the shared state. Hooked combinations reach the hook only when
 * ApplyHookedCombinations is called, so callers register first and apply afterwards.
 */
using System.Runtime.InteropServices;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Hotkeys;

/// <summary>
/// Registers global shortcuts with <c>RegisterHotKey</c> and reports each press.
/// </summary>
/// <remarks>
/// <para>
/// Registrations are created with <c>MOD_NOREPEAT</c> unless the hotkey allows repeat, so a held
/// key press normally produces a single notification rather than a stream of events.
/// </para>
/// <para>
/// When Windows refuses a combination and <see cref="InterceptReserved"/> is set, the combination
/// is handed to a low-level keyboard hook instead.
/// </para>
/// </remarks>
public sealed class HotkeyManager : IHotkeyManager
{
    /// <summary>
    /// Native IDs start here and increase up to <see cref="LastNativeId"/>, the top of the range
    /// RegisterHotKey takes from an application, then start here again, passing over IDs still in
    /// use.
    /// </summary>
    private const int FirstNativeId = 0xB000;
    private const int LastNativeId = 0xBFFF;

    private readonly Win32MessageLoop _loop;
    private readonly IAppLogger _logger;
    private readonly ReservedHotkeyHook _hook;

    private readonly object _gate = new();
    /// <summary>
    /// Holds only combinations Windows accepted; OnMessageReceived looks them up here with the ID
    /// carried in WM_HOTKEY.
    /// </summary>
    private readonly Dictionary<int, HotkeyDefinition> _byNativeId = new();
    /// <summary>
    /// Maps a hotkey ID to its native IDs, at most one per combination and so at most two, because
    /// Register unregisters the ID before adding any.
    /// </summary>
    private readonly Dictionary<string, List<int>> _nativeIdsByHotkeyId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one status entry per hotkey ID, written by Record, including disabled, invalid and
    /// failed hotkeys; OnHookTriggered searches only this list.
    /// </summary>
    private readonly List<HotkeyRegistration> _registrations = new();
    /// <summary>
    /// Holds combinations Windows refused, left for the hook; they take effect only when
    /// ApplyHookedCombinations passes them on.
    /// </summary>
    private readonly List<(HotkeyCombination Combination, string HotkeyId, bool AllowRepeat)> _hooked = new();
    /// <summary>
    /// The next native ID to try; it is read and advanced only under _gate.
    /// </summary>
    private int _nextNativeId = FirstNativeId;

    /// <summary>
    /// Takes over combinations Windows refuses to register with a low-level keyboard hook.
    /// </summary>
    /// <remarks>
    /// <c>RegisterHotKey</c> refuses shortcuts the shell owns. The hook exists only to cover that
    /// gap; with a combination Windows accepts, the native registration runs and the hook stays idle.
    /// </remarks>
    public bool InterceptReserved { get; set; } = true;

    /// <summary>
    /// The loop subscription made here is how WM_HOTKEY messages for this handle reach
    /// OnMessageReceived; Dispose removes it.
    /// </summary>
    public HotkeyManager(Win32MessageLoop loop, IAppLogger? logger = null)
    {
        _loop = loop;
        _logger = logger ?? NullAppLogger.Instance;
        _loop.MessageReceived += OnMessageReceived;
        _hook = new ReservedHotkeyHook(loop, _logger);
        _hook.Triggered += OnHookTriggered;
    }

    /// <inheritdoc/>
    public event EventHandler<HotkeyTriggeredEventArgs>? HotkeyTriggered;

    /// <inheritdoc/>
    public IReadOnlyList<HotkeyRegistration> Registrations
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while other threads register or
                // unregister.
                return _registrations.ToList();
            }
        }
    }

    /// <inheritdoc/>
    public bool Register(HotkeyDefinition hotkey)
    {
        ArgumentNullException.ThrowIfNull(hotkey);

        // After Dispose nothing is registered and false is returned.
        if (_disposed)
        {
            return false;
        }

        // Re-registering an ID first drops its old native IDs and hooked entries, so a changed,
        // disabled or invalid shortcut never leaves the previous combination active.
        Unregister(hotkey.Id);

        // A disabled hotkey still gets a status entry, so it appears in Registrations with its
        // reason.
        if (!hotkey.Enabled)
        {
            Record(hotkey, registered: false, error: "Disabled in hotkeys.json.");
            return false;
        }

        if (!hotkey.IsValid)
        {
            Record(hotkey, registered: false, error: "Invalid combination: a key plus at least one of Ctrl, Alt or Shift is required.");
            _logger.Warn("HotkeyRegistrationFailed", ("Id", hotkey.Id), ("Reason", "invalid"));
            return false;
        }

        // The alternate combination registers exactly like the primary: one hotkey, several
        // native IDs. Track them all under the same hotkey ID so unregistering removes both.
        if (!TryRegisterOne(hotkey, hotkey.Modifiers, hotkey.Key, out var primaryError, out var primaryViaHook))
        {
            Record(hotkey, registered: false, error: primaryError);
            return false;
        }

        string? alternateError = null;
        bool alternateViaHook = false;
        // The alternate is tried only after the primary succeeded; a primary failure has already
        // returned above.
        if (hotkey.HasAlternate && !TryRegisterOne(hotkey, hotkey.AlternateModifiers, hotkey.AlternateKey, out alternateError, out alternateViaHook))
        {
            // The primary still works, so a failing alternate downgrades the registration
            // instead of dropping it.
            Record(hotkey, registered: true, error: alternateError, viaHook: primaryViaHook);
            _logger.Warn("HotkeyRegistrationFailed", alternateError ?? "", ("Id", hotkey.Id), ("Shortcut", hotkey.AlternateDisplayText), ("Which", "alternate"));
            return true;
        }

        // ViaHook is set when either combination went to the hook, for example when Windows
        // accepted the primary but refused the alternate.
        Record(hotkey, registered: true, error: null, viaHook: primaryViaHook || alternateViaHook);
        _logger.Info("HotkeyRegistered", ("Id", hotkey.Id), ("Shortcut", hotkey.DisplayText), ("Command", hotkey.Command.Type));
        return true;
    }

    private bool TryRegisterOne(HotkeyDefinition hotkey, HotkeyModifiers combinationModifiers, HotkeyKey key, out string? error, out bool viaHook)
    {
        int nativeId;
        error = null;
        viaHook = false;

        lock (_gate)
        {
            // Example: with _nextNativeId at 0xBFFF this takes 0xBFFF and resets the counter to
            // 0xB000; any candidate already in _byNativeId is skipped, and the IDs taken for
            // hooked combinations are never stored, so they can be taken again.
            do
            {
                nativeId = _nextNativeId;
                _nextNativeId = nativeId == LastNativeId ? FirstNativeId : nativeId + 1;
            }
            while (_byNativeId.ContainsKey(nativeId));
        }

        // The caller's modifiers never decide repeat: the NOREPEAT bit is cleared here and set
        // again only from AllowRepeat.
        var modifiers = (uint)combinationModifiers & ~User32.MOD_NOREPEAT;
        if (!hotkey.AllowRepeat)
        {
            modifiers |= User32.MOD_NOREPEAT;
        }

        var registered = false;
        var lastError = 0;
        try
        {
            // RegisterHotKey only works for a window owned by the calling thread, so the call runs
            // on the loop thread. The error code is read in the same delegate because
            // GetLastWin32Error is per thread and must follow the failing call.
            _loop.Invoke(() =>
            {
                registered = User32.RegisterHotKey(_loop.Handle, nativeId, modifiers, (uint)key);
                if (!registered)
                {
                    lastError = Marshal.GetLastWin32Error();
                }
            });
        }
        catch (Exception ex)
        {
            // An exception from Invoke counts as a plain failure and never falls back to the hook.
            error = ex.Message;
            _logger.Error("HotkeyRegistrationFailed", ex, ("Id", hotkey.Id));
            return false;
        }

        if (!registered)
        {
            error = lastError == NativeConstants.ERROR_HOTKEY_ALREADY_REGISTERED
                ? "The combination is already used by another application."
                : $"Windows rejected the combination (error {lastError}).";

            // A refused combination still counts as success: it is queued for the hook and
            // reported back as hook-backed, and the native ID picked above stays unused.
            if (InterceptReserved)
            {
                lock (_gate)
                {
                    _hooked.Add((new HotkeyCombination(combinationModifiers, key), hotkey.Id, hotkey.AllowRepeat));
                }

                _logger.Info("HotkeyRegistered",
                    ("Id", hotkey.Id),
                    ("Shortcut", HotkeyDefinition.Format(combinationModifiers, key)),
                    ("Via", "hook"),
                    ("WindowsSaid", lastError));
                viaHook = true;
                return true;
            }

            _logger.Warn("HotkeyRegistrationFailed", error,
                ("Id", hotkey.Id),
                ("Shortcut", HotkeyDefinition.Format(combinationModifiers, key)),
                ("Error", lastError));
            return false;
        }

        // Only native registrations that succeeded are stored, in both maps, so the WM_HOTKEY
        // lookup and Unregister see the same IDs.
        lock (_gate)
        {
            _byNativeId[nativeId] = hotkey;
            if (!_nativeIdsByHotkeyId.TryGetValue(hotkey.Id, out var ids))
            {
                ids = new List<int>(2);
                _nativeIdsByHotkeyId[hotkey.Id] = ids;
            }

            ids.Add(nativeId);
        }

        return true;
    }

    /// <inheritdoc/>
    public void Unregister(string id)
    {
        // Blank IDs and calls after Dispose are ignored.
        if (string.IsNullOrWhiteSpace(id) || _disposed)
        {
            return;
        }

        List<int> nativeIds;
        lock (_gate)
        {
            // Removes the hooked entries from the list, but the hook keeps watching its previous
            // set until ApplyHookedCombinations runs again.
            _hooked.RemoveAll(one => string.Equals(one.HotkeyId, id, StringComparison.OrdinalIgnoreCase));
        }

        lock (_gate)
        {
            // A hotkey with no native IDs (disabled, invalid, failed or hook-only) still loses its
            // status entry.
            if (!_nativeIdsByHotkeyId.TryGetValue(id, out var registered))
            {
                _registrations.RemoveAll(r => string.Equals(r.Definition.Id, id, StringComparison.OrdinalIgnoreCase));
                return;
            }

            nativeIds = registered;
            _nativeIdsByHotkeyId.Remove(id);
            foreach (var one in nativeIds)
            {
                _byNativeId.Remove(one);
            }

            _registrations.RemoveAll(r => string.Equals(r.Definition.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        // The native calls run after the lock is released, so _gate is not held across
        // _loop.Invoke while OnMessageReceived takes the same lock on the loop thread.
        foreach (var nativeId in nativeIds)
        {
            UnregisterNative(nativeId, id);
        }
    }

    /// <inheritdoc/>
    public void UnregisterAll()
    {
        List<KeyValuePair<string, List<int>>> all;
        lock (_gate)
        {
            // All maps are copied and cleared under one lock, so a WM_HOTKEY handled in the
            // meantime finds nothing; the native unregistrations follow outside the lock.
            all = _nativeIdsByHotkeyId.ToList();
            _nativeIdsByHotkeyId.Clear();
            _byNativeId.Clear();
            _registrations.Clear();
            _hooked.Clear();
        }

        foreach (var pair in all)
        {
            foreach (var nativeId in pair.Value)
            {
                UnregisterNative(nativeId, pair.Key);
            }
        }
    }

    /// <summary>
    /// Failures are logged per ID and do not stop the callers' loops from unregistering the
    /// remaining IDs.
    /// </summary>
    private void UnregisterNative(int nativeId, string hotkeyId)
    {
        try
        {
            _loop.Invoke(() => User32.UnregisterHotKey(_loop.Handle, nativeId));
            _logger.Debug("HotkeyUnregistered", ("Id", hotkeyId));
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", "UnregisterNative"), ("Id", hotkeyId));
        }
    }

    /// <inheritdoc/>
    public void ApplyHookedCombinations()
    {
        List<(HotkeyCombination Combination, string HotkeyId, bool AllowRepeat)> combinations;
        lock (_gate)
        {
            // The copy is handed to the hook outside the lock, and each call passes the whole
            // current set.
            combinations = _hooked.Select(one => (one.Combination, one.HotkeyId, one.AllowRepeat)).ToList();
        }

        _hook.Watch(combinations);
    }

    private void OnHookTriggered(object? sender, string hotkeyId)
    {
        HotkeyDefinition? hotkey;
        lock (_gate)
        {
            // Hook presses are resolved by hotkey ID through the status list; an ID unregistered
            // since the last ApplyHookedCombinations finds nothing and is ignored.
            hotkey = _registrations.FirstOrDefault(r => string.Equals(r.Definition.Id, hotkeyId, StringComparison.OrdinalIgnoreCase))?.Definition;
        }

        if (hotkey is null)
        {
            return;
        }

        _logger.Info("HotkeyTriggered", ("Id", hotkey.Id), ("Shortcut", hotkey.DisplayText), ("Command", hotkey.Command.Type), ("Via", "hook"));
        HotkeyTriggered?.Invoke(this, new HotkeyTriggeredEventArgs(hotkey));
    }

    private void Record(HotkeyDefinition hotkey, bool registered, string? error, bool viaHook = false)
    {
        lock (_gate)
        {
            // Replacing by ID keeps one entry per hotkey, so the new status from a re-registration
            // overwrites the old one.
            _registrations.RemoveAll(r => string.Equals(r.Definition.Id, hotkey.Id, StringComparison.OrdinalIgnoreCase));
            _registrations.Add(new HotkeyRegistration { Definition = hotkey, IsRegistered = registered, Error = error, ViaHook = viaHook });
        }
    }

    private void OnMessageReceived(object? sender, Win32Message message)
    {
        if (message.Message != User32.WM_HOTKEY)
        {
            return;
        }

        // WParam carries the ID given to RegisterHotKey; IDs no longer in the map, such as ones
        // already unregistered, are dropped below.
        var nativeId = (int)message.WParam;
        HotkeyDefinition? hotkey;
        lock (_gate)
        {
            _byNativeId.TryGetValue(nativeId, out hotkey);
        }

        if (hotkey is null)
        {
            return;
        }

        _logger.Info("HotkeyTriggered", ("Id", hotkey.Id), ("Shortcut", hotkey.DisplayText), ("Command", hotkey.Command.Type));
        HotkeyTriggered?.Invoke(this, new HotkeyTriggeredEventArgs(hotkey));
    }

    #region Dispose

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Native registrations are released before the message subscription is removed, and
        // _disposed is set last; after that Register returns false and Unregister does nothing.
        UnregisterAll();
        _hook.Triggered -= OnHookTriggered;
        _hook.Dispose();
        _loop.MessageReceived -= OnMessageReceived;
        _disposed = true;
    }

    #endregion
}
