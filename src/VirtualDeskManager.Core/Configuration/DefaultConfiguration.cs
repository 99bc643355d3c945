namespace VirtualDeskManager.Core.Configuration;

using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

/// <summary>
/// What a fresh installation starts with.
/// </summary>
public static class DefaultConfiguration
{
    /// <summary>The defaults, with the one-shot hotkey flags set: <see cref="CreateHotkeys"/> already holds them.</summary>
    public static AppSettings CreateSettings() => new()
    {
        NumberedDesktopHotkeysAdded = true,
        TaskViewHotkeysAdded = true,
        DesktopGridHotkeyAdded = true,
        DropDownConsoleHotkeyAdded = true,
        DropDownConsolePinHotkeyAdded = true,
    };

    /// <summary>The shipped hotkeys, the same that <see cref="HotkeyMigrations"/> adds to older installations.</summary>
    public static IReadOnlyList<HotkeyDefinition> CreateHotkeys()
    {
        var hotkeys = new List<HotkeyDefinition>();
        HotkeyMigrations.AddNumberedDesktopHotkeys(hotkeys);
        HotkeyMigrations.AddTaskViewHotkeys(hotkeys);
        HotkeyMigrations.AddDesktopGridHotkeys(hotkeys);
        HotkeyMigrations.AddDropDownConsoleHotkeys(hotkeys);
        HotkeyMigrations.AddDropDownConsolePinHotkeys(hotkeys);
        return hotkeys;
    }

    /// <summary>No rules: each one is the user's own.</summary>
    public static IReadOnlyList<WindowRule> CreateRules() => [];
}
