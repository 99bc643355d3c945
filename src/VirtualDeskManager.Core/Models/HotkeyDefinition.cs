namespace VirtualDeskManager.Core.Models;

/// <summary>A hotkey binding: an id, a key combination (optionally with an alternate) and the command to run.</summary>
public sealed class HotkeyDefinition
{
    /// <summary>Stable identifier of the action.</summary>
    public string Id { get; set; } = "";

    /// <summary>True when the binding is active.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The primary modifiers.</summary>
    public HotkeyModifiers Modifiers { get; set; }

    /// <summary>The primary key.</summary>
    public HotkeyKey Key { get; set; }

    /// <summary>The alternate modifiers; unused when <see cref="AlternateKey"/> is None.</summary>
    public HotkeyModifiers AlternateModifiers { get; set; }

    /// <summary>An alternate key; None means there is no alternate binding.</summary>
    public HotkeyKey AlternateKey { get; set; }

    /// <summary>True when an alternate binding is set.</summary>
    public bool HasAlternate => AlternateKey != HotkeyKey.None;

    /// <summary>The primary binding as a <see cref="HotkeyCombination"/>.</summary>
    public HotkeyCombination Primary => new(Modifiers, Key);

    /// <summary>The alternate binding as a <see cref="HotkeyCombination"/>.</summary>
    public HotkeyCombination Alternate => new(AlternateModifiers, AlternateKey);

    /// <summary>Every set combination (primary first, then alternate when present).</summary>
    public System.Collections.Generic.IEnumerable<HotkeyCombination> Combinations
    {
        get
        {
            // The sequence holds only combinations whose IsSet is true, primary first. So an unset
            // primary yields only the alternate, and a definition with neither set yields an empty
            // sequence.
            if (Primary.IsSet) yield return Primary;
            if (Alternate.IsSet) yield return Alternate;
        }
    }

    /// <summary>The command to run on activation.</summary>
    public CommandDefinition Command { get; set; } = new();

    /// <summary>Allows the hotkey to repeat while held.</summary>
    public bool AllowRepeat { get; set; }

    /// <summary>True when a key is configured.</summary>
    public bool IsValid => Key != HotkeyKey.None;

    /// <summary>Human-readable shortcut, e.g. "Win + Alt + 1" or "Ctrl + Alt + 1  /  Alt + PgUp" when alternate is set.</summary>
    public string DisplayText
    {
        get
        {
            // The alternate appears only when AlternateKey is not None; alternate modifiers alone
            // are never shown. The two shortcuts are joined by two spaces, a slash and two spaces.
            if (!HasAlternate) return Format(Modifiers, Key);
            return Format(Modifiers, Key) + "  /  " + AlternateDisplayText;
        }
    }

    /// <summary>Human-readable alternate shortcut; empty when no alternate is set.</summary>
    public string AlternateDisplayText => HasAlternate ? Format(AlternateModifiers, AlternateKey) : "";

    /// <summary>Optional resolver for custom physical key labels.</summary>
    public static System.Func<HotkeyKey, string>? KeyNameResolver { get; set; }

    /// <summary>Formats a key combination as human-readable text.</summary>
    public static string Format(HotkeyModifiers modifiers, HotkeyKey key)
    {
        var parts = new System.Text.StringBuilder();
        // Modifiers always print in the fixed order Ctrl, Alt, Shift, Win, whatever order the
        // flags were set in. For example, Control|Windows with D1 gives "Ctrl + Win + 1".
        if (modifiers.HasFlag(HotkeyModifiers.Control)) parts.Append("Ctrl + ");
        if (modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Append("Alt + ");
        if (modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Append("Shift + ");
        if (modifiers.HasFlag(HotkeyModifiers.Windows)) parts.Append("Win + ");
        parts.Append(FormatKey(key));
        return parts.ToString();
    }

    private static string FormatKey(HotkeyKey key)
    {
        // The resolver wins when it returns text; null or whitespace falls back to the built-in
        // naming.
        var resolved = KeyNameResolver?.Invoke(key);
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        // Enum ToString gives the member name, or the plain number when the value has no named
        // member.
        var text = key.ToString();
        // Digit-row names such as D1 become "1"; other member names pass through unchanged.
        if (text.Length == 2 && text[0] == 'D' && char.IsDigit(text[1])) return text[1].ToString();
        // Unknown physical keys keep a stable scan-code label for deterministic tests and diagnostics.
        return int.TryParse(text, out var n) ? $"Key 0x{n:X2}" : text;
    }

    /// <summary>Short description for diagnostics.</summary>
    public override string ToString() => $"{Id}: {DisplayText} -> {Command}";
}

/// <summary>
/// None stands for no command.
/// </summary>
public enum CommandType
{
    None,
    SwitchDesktopLeft,
    SwitchDesktopRight,
    SwitchToDesktop,
    MoveWindowLeft,
    MoveWindowRight,
    MoveWindowToDesktop,
    ToggleAlwaysOnTop,
    TogglePinWindow,
    TogglePinApplication,
    RestoreWindowLayout,
    MoveWindowToZone,

    /// <summary>Show the all-desktops overlay.</summary>
    ShowAllDesktops,

    /// <summary>Dismiss the all-desktops overlay.</summary>
    HideAllDesktops,

    /// <summary>Open the desktop grid overlay.</summary>
    ShowDesktopGrid,

    /// <summary>Close the desktop grid overlay.</summary>
    HideDesktopGrid,

    /// <summary>Toggle the desktop grid overlay.</summary>
    ToggleDesktopGrid,

    /// <summary>Toggle the drop-down console.</summary>
    ToggleDropDownConsole,

    /// <summary>Toggle the drop-down console's pinned state.</summary>
    ToggleDropDownConsolePin
}

/// <summary>
/// Flags combine bitwise, e.g. Control | Shift is 6. NoRepeat sits far above the key bits so it can
/// ride along with any combination.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8,
    NoRepeat = 0x4000
}
