namespace VirtualDeskManager.Core.Models;

/// <summary>
/// A modifier set plus a key: the value the Settings dialog works with while recording.
/// </summary>
public readonly record struct HotkeyCombination(HotkeyModifiers Modifiers, HotkeyKey Key)
{
    /// <summary>Nothing held, nothing chosen. The working shape of an unset hotkey.</summary>
    public static readonly HotkeyCombination None = new(HotkeyModifiers.None, HotkeyKey.None);

    /// <summary>Whether a key has been chosen. The modifiers on their own say nothing.</summary>
    public bool IsSet => Key != HotkeyKey.None;

    /// <summary>The form a combination compares in: the modifiers without the no-repeat flag.</summary>
    public HotkeyCombination Normalised => new(Modifiers & ~HotkeyModifiers.NoRepeat, Key);

    /// <summary>
    /// Same key AND same modifiers — the only way two set combinations collide.
    /// </summary>
    public bool SameAs(HotkeyCombination other) => IsSet && other.IsSet && Normalised == other.Normalised;

    /// <summary>The human readable label, e.g. "Ctrl + Alt + M" — empty when unset.</summary>
    public string DisplayText => IsSet ? HotkeyDefinition.Format(Modifiers, Key) : "";

    /// <summary>
    /// Returns an empty string for an unset combination.
    /// </summary>
    public override string ToString() => DisplayText;
}
