/*
 * Exercises ConfigurationValidator's Validate, FindConflict, Warnings and SuggestHotkeyId against
 * a single existing hotkey, Ctrl+Alt+K with the alternate Shift+F5. Define builds a hotkey that,
 * by default, has no alternate and runs ToggleAlwaysOnTop, so each case sets only the fields it
 * tests. Validate and the id suggestion are checked together at the end, so that a suggested id
 * passes validation.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;
using Xunit;

namespace VirtualDeskManager.Tests.Configuration;

/// <summary>Checks of a hotkey being edited against the others, as the hotkey editor makes them.</summary>
public sealed class ConfigurationValidatorTests
{
    private const HotkeyModifiers CtrlAlt = HotkeyModifiers.Control | HotkeyModifiers.Alt;

    /// <summary>
    /// Both the primary and the alternate combination of this hotkey count as taken.
    /// </summary>
    private static readonly HotkeyDefinition Existing = Define("existing", CtrlAlt, HotkeyKey.K, HotkeyModifiers.Shift, HotkeyKey.F5);

    private static readonly IReadOnlyList<HotkeyDefinition> Others = [Existing];

    private static HotkeyDefinition Define(
        string id, HotkeyModifiers modifiers, HotkeyKey key,
        HotkeyModifiers alternateModifiers = HotkeyModifiers.None, HotkeyKey alternateKey = HotkeyKey.None,
        CommandType command = CommandType.ToggleAlwaysOnTop) => new()
    {
        Id = id,
        Modifiers = modifiers,
        Key = key,
        AlternateModifiers = alternateModifiers,
        AlternateKey = alternateKey,
        Command = new CommandDefinition(command),
    };

    [Fact]
    public void A_complete_hotkey_on_a_free_combination_is_valid()
    {
        // Neither Ctrl+Alt+A nor Shift+F6 belongs to the existing hotkey, so no issue is raised.
        Assert.Empty(ConfigurationValidator.Validate(Define("mine", CtrlAlt, HotkeyKey.A, HotkeyModifiers.Shift, HotkeyKey.F6), Others));
    }

    [Theory]
    [InlineData(" ", CtrlAlt, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyEmptyId)]
    [InlineData("EXISTING", CtrlAlt, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyDuplicateId)]
    [InlineData("mine", CtrlAlt, HotkeyKey.None, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyNeedsKey)]
    [InlineData("mine", HotkeyModifiers.None, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyNeedsModifier)]
    [InlineData("mine", HotkeyModifiers.NoRepeat, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyNeedsModifier)]
    [InlineData("mine", CtrlAlt, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.B, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyNeedsModifier)]
    [InlineData("mine", CtrlAlt, HotkeyKey.A, HotkeyModifiers.None, HotkeyKey.None, CommandType.None, ValidationIssue.HotkeyNoCommand)]
    [InlineData("mine", CtrlAlt | HotkeyModifiers.NoRepeat, HotkeyKey.K, HotkeyModifiers.None, HotkeyKey.None, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyDuplicateCombination)]
    [InlineData("mine", CtrlAlt, HotkeyKey.A, HotkeyModifiers.Shift, HotkeyKey.F5, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeyDuplicateCombination)]
    [InlineData("mine", CtrlAlt, HotkeyKey.A, CtrlAlt, HotkeyKey.A, CommandType.ToggleAlwaysOnTop, ValidationIssue.HotkeySameCombinationTwice)]
    public void Each_fault_gives_its_issue(
        string id, HotkeyModifiers modifiers, HotkeyKey key, HotkeyModifiers alternateModifiers, HotkeyKey alternateKey,
        CommandType command, ValidationIssue expected)
    {
        // Each row has exactly one fault and must give exactly that one issue. Ids compare without
        // regard to case ("EXISTING"), NoRepeat alone is no modifier, and an alternate key needs
        // its own modifiers. NoRepeat is ignored when comparing combinations, so
        // Ctrl+Alt+NoRepeat+K still clashes, and the same combination as both primary and
        // alternate is its own fault.
        var issues = ConfigurationValidator.Validate(Define(id, modifiers, key, alternateModifiers, alternateKey, command), Others);

        Assert.Equal([expected], issues);
    }

    [Theory]
    [InlineData(CtrlAlt, HotkeyKey.K, true)]
    [InlineData(HotkeyModifiers.Shift, HotkeyKey.F5, true)]   // the other's alternate
    [InlineData(HotkeyModifiers.Control, HotkeyKey.K, false)]
    [InlineData(CtrlAlt, HotkeyKey.None, false)]
    public void A_conflict_is_the_other_hotkey_holding_the_combination(HotkeyModifiers modifiers, HotkeyKey key, bool clashes)
    {
        // Only a full match on the other hotkey's primary or alternate combination returns it.
        // Control+K differs by a modifier, and a missing key never clashes.
        var conflict = ConfigurationValidator.FindConflict(new HotkeyCombination(modifiers, key), Others);

        Assert.Equal(clashes ? Existing : null, conflict);
    }

    [Theory]
    [InlineData(HotkeyModifiers.Windows | HotkeyModifiers.Control, HotkeyModifiers.None, HotkeyKey.None, true)]
    [InlineData(CtrlAlt, HotkeyModifiers.Windows, HotkeyKey.B, true)]
    [InlineData(CtrlAlt, HotkeyModifiers.Shift, HotkeyKey.B, false)]
    public void The_windows_key_is_warned_about_in_either_combination(
        HotkeyModifiers modifiers, HotkeyModifiers alternateModifiers, HotkeyKey alternateKey, bool warned)
    {
        // The Windows modifier in the primary or the alternate combination raises the warning,
        // which Warnings reports apart from the issues Validate returns.
        var warnings = ConfigurationValidator.Warnings(Define("mine", modifiers, HotkeyKey.A, alternateModifiers, alternateKey));

        Assert.Equal(warned ? [ValidationIssue.HotkeyWindowsKeyOftenReserved] : new List<ValidationIssue>(), warnings);
    }

    [Fact]
    public void A_suggested_id_follows_the_command_and_is_free()
    {
        // The suggestion is the command name in lower-case words joined by hyphens.
        Assert.Equal("toggle-always-on-top", ConfigurationValidator.SuggestHotkeyId(CommandType.ToggleAlwaysOnTop, Others));

        var taken = new[] { Define("Toggle-Always-On-Top", CtrlAlt, HotkeyKey.A), Define("toggle-always-on-top-2", CtrlAlt, HotkeyKey.B) };
        // "Toggle-Always-On-Top" blocks the plain id despite its capitals, and "-2" is taken, so
        // the first free suffix is 3.
        var suggested = ConfigurationValidator.SuggestHotkeyId(CommandType.ToggleAlwaysOnTop, taken);

        Assert.Equal("toggle-always-on-top-3", suggested);
        Assert.Empty(ConfigurationValidator.Validate(Define(suggested, CtrlAlt, HotkeyKey.C), taken));
    }
}
