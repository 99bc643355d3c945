namespace VirtualDeskManager.Core.Configuration;

using System.Text.RegularExpressions;
using VirtualDeskManager.Core.Models;

/// <summary>
/// Checks a hotkey being edited against the others, in the terms of <see cref="ValidationIssue"/>.
/// </summary>
public static class ConfigurationValidator
{
    /// <summary>An id from the command's name, e.g. "toggle-always-on-top", numbered when another hotkey has it.</summary>
    public static string SuggestHotkeyId(CommandType type, IReadOnlyList<HotkeyDefinition> others)
    {
        var stem = Regex.Replace(type.ToString(), "(?<=[a-z0-9])(?=[A-Z])", "-").ToLowerInvariant();
        var id = stem;
        for (var number = 2; others.Any(other => string.Equals(other.Id, id, StringComparison.OrdinalIgnoreCase)); number++)
        {
            id = stem + "-" + number;
        }
        return id;
    }

    /// <summary>The first other hotkey with this combination; null for none or for an unset combination.</summary>
    public static HotkeyDefinition? FindConflict(HotkeyCombination combination, IReadOnlyList<HotkeyDefinition> others) =>
        others.FirstOrDefault(other => other.Combinations.Any(combination.SameAs));

    /// <summary>What may stop the hotkey working without making it invalid.</summary>
    public static IEnumerable<ValidationIssue> Warnings(HotkeyDefinition definition)
    {
        if (definition.Combinations.Any(combination => combination.Modifiers.HasFlag(HotkeyModifiers.Windows)))
        {
            yield return ValidationIssue.HotkeyWindowsKeyOftenReserved;
        }
    }

    /// <summary>Everything that keeps the hotkey from being saved beside the others; empty when it can be.</summary>
    public static IReadOnlyList<ValidationIssue> Validate(HotkeyDefinition definition, IReadOnlyList<HotkeyDefinition> others)
    {
        var issues = new List<ValidationIssue>();
        if (string.IsNullOrWhiteSpace(definition.Id))
        {
            issues.Add(ValidationIssue.HotkeyEmptyId);
        }
        else if (others.Any(other => string.Equals(other.Id, definition.Id, StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(ValidationIssue.HotkeyDuplicateId);
        }

        if (!definition.Primary.IsSet)
        {
            issues.Add(ValidationIssue.HotkeyNeedsKey);
        }
        else if (definition.Combinations.Any(combination => combination.Normalised.Modifiers == HotkeyModifiers.None))
        {
            issues.Add(ValidationIssue.HotkeyNeedsModifier);
        }

        if (definition.Command.Type == CommandType.None)
        {
            issues.Add(ValidationIssue.HotkeyNoCommand);
        }

        if (definition.Combinations.Any(combination => FindConflict(combination, others) is not null))
        {
            issues.Add(ValidationIssue.HotkeyDuplicateCombination);
        }

        if (definition.Primary.SameAs(definition.Alternate))
        {
            issues.Add(ValidationIssue.HotkeySameCombinationTwice);
        }

        return issues;
    }
}
