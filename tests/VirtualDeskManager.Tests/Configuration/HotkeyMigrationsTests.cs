/*
 * Tests for HotkeyMigrations, which adds shipped hotkeys to a user's list and repairs shipped ones
 * bound to the wrong keys. Each migration edits the list or definitions it is given and returns
 * what it added or moved. The tests check both the returned items and the list afterwards, and
 * that running a migration again returns nothing.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;
using Xunit;

namespace VirtualDeskManager.Tests.Configuration;

/// <summary>The one-shot additions of shipped hotkeys and the repairs of shipped ones on wrong keys.</summary>
public sealed class HotkeyMigrationsTests
{
    /// <summary>
    /// Joins id, display text and command text so that two definitions compare by what the user
    /// sees, for example "switch-desktop-1 Ctrl + Win + 1 SwitchToDesktop(number=1)".
    /// </summary>
    private static string Shape(HotkeyDefinition hotkey) => hotkey.Id + " " + hotkey.DisplayText + " " + hotkey.Command;

    /// <summary>
    /// A number, when given, goes into the command's "number" parameter, which the command text
    /// shows as "(number=…)".
    /// </summary>
    private static HotkeyDefinition Define(string id, HotkeyModifiers modifiers, HotkeyKey key, CommandType command, string? number = null)
    {
        var hotkey = new HotkeyDefinition { Id = id, Modifiers = modifiers, Key = key, Command = new CommandDefinition(command) };
        if (number is not null)
        {
            hotkey.Command.Parameters["number"] = number;
        }
        return hotkey;
    }

    [Fact]
    public void Each_addition_appends_what_it_returns_as_a_fresh_installation_has_it()
    {
        var existing = Define("mine", HotkeyModifiers.Alt, HotkeyKey.F1, CommandType.ToggleAlwaysOnTop);
        var hotkeys = new List<HotkeyDefinition> { existing };

        // ToList fixes the result once, before the assertions compare it with the list.
        var added = HotkeyMigrations.AddNumberedDesktopHotkeys(hotkeys).ToList();

        Assert.Equal(9, added.Count);
        Assert.Equal("switch-desktop-1 Ctrl + Win + 1 SwitchToDesktop(number=1)", Shape(added[0]));
        // The additions come after the existing entry, in the order they were returned, and the
        // user's own entry stays first as the same instance.
        Assert.Equal(added, hotkeys.Skip(1));
        Assert.Same(existing, hotkeys[0]);
        var fresh = DefaultConfiguration.CreateHotkeys().ToDictionary(h => h.Id);
        // Each added hotkey has the same id, keys and command as the default configuration's entry
        // of that id.
        Assert.All(added, hotkey => Assert.Equal(Shape(fresh[hotkey.Id]), Shape(hotkey)));
    }

    [Fact]
    public void An_addition_skips_ids_already_there_in_any_case_and_leaves_them_as_the_user_has_them()
    {
        // The id is upper case and bound to Alt + F3, so this shows that id matching ignores case
        // and that a user's rebinding is kept.
        var rebound = Define("SWITCH-DESKTOP-3", HotkeyModifiers.Alt, HotkeyKey.F3, CommandType.SwitchToDesktop, "3");
        var hotkeys = new List<HotkeyDefinition> { rebound };

        var added = HotkeyMigrations.AddNumberedDesktopHotkeys(hotkeys).ToList();

        // Eight, which is the nine additions less the one id already present, so the list grows
        // from 1 to 9.
        Assert.Equal(8, added.Count);
        Assert.DoesNotContain(added, h => h.Id == "switch-desktop-3");
        Assert.Equal(9, hotkeys.Count);
        Assert.Equal("Alt + F3", rebound.DisplayText);
        // A second run finds all nine ids and adds nothing.
        Assert.Empty(HotkeyMigrations.AddNumberedDesktopHotkeys(hotkeys));
    }

    [Fact]
    public void Numbered_desktop_hotkeys_on_their_digit_with_other_modifiers_move_to_win_ctrl()
    {
        // Only this entry qualifies: the command is SwitchToDesktop on its own digit key with
        // other modifiers.
        var wrong = Define("switch-desktop-2", HotkeyModifiers.Alt, HotkeyKey.D2, CommandType.SwitchToDesktop, "2");
        // Kept as it is because F3 is not the digit key, so the user rebound it on purpose.
        var rebound = Define("switch-desktop-3", HotkeyModifiers.Alt, HotkeyKey.F3, CommandType.SwitchToDesktop, "3");
        // Kept because the command is not SwitchToDesktop, even though the key is the digit.
        var other = Define("switch-desktop-4", HotkeyModifiers.Alt, HotkeyKey.D4, CommandType.ToggleAlwaysOnTop);
        // Already on Win + Ctrl, so nothing is returned for it.
        var right = Define("switch-desktop-5", HotkeyModifiers.Windows | HotkeyModifiers.Control, HotkeyKey.D5, CommandType.SwitchToDesktop, "5");
        var hotkeys = new List<HotkeyDefinition> { wrong, rebound, other, right };

        var repaired = HotkeyMigrations.RepairNumberedDesktopHotkeys(hotkeys).ToList();

        // The repaired entry is the same instance, so the repair edits definitions in place and
        // does not replace them.
        Assert.Same(wrong, Assert.Single(repaired));
        Assert.Equal("Ctrl + Win + 2", wrong.DisplayText);
        Assert.Equal("Alt + F3", rebound.DisplayText);
        Assert.Equal("Alt + 4", other.DisplayText);
        Assert.Equal(4, hotkeys.Count);
    }

    [Theory]
    [InlineData(HotkeyModifiers.Windows, HotkeyKey.Oem3, CommandType.ToggleDropDownConsole, "Win + Space")]
    [InlineData(HotkeyModifiers.Control, HotkeyKey.Oem3, CommandType.ToggleDropDownConsole, "Ctrl + Oem3")]
    [InlineData(HotkeyModifiers.Windows, HotkeyKey.Oem3, CommandType.ToggleDropDownConsolePin, "Win + Oem3")]
    public void The_console_hotkey_on_the_pins_key_moves_to_win_space(HotkeyModifiers modifiers, HotkeyKey key, CommandType command, string after)
    {
        var console = Define("Drop-Down-Console", modifiers, key, command);

        var repaired = HotkeyMigrations.RepairDropDownConsoleHotkey([console]).ToList();

        Assert.Equal(after, console.DisplayText);
        // The repair returns the console only when it was moved, and otherwise returns an empty
        // list.
        Assert.Equal(after == "Win + Space" ? [console] : new List<HotkeyDefinition>(), repaired);
        Assert.Empty(HotkeyMigrations.RepairDropDownConsoleHotkey([]));
    }
}
