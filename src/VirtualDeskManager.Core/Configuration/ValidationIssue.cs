/*
 * Lists the checks that hotkey and rule definitions can fail, such as empty or duplicate ids,
 * clashing combinations, missing actions or an invalid regex.
 */
namespace VirtualDeskManager.Core.Configuration;

public enum ValidationIssue
{
    HotkeyEmptyId,
    HotkeyDuplicateId,
    HotkeyNeedsKey,
    HotkeyNeedsModifier,
    HotkeyNoCommand,
    HotkeyDuplicateCombination,
    HotkeySameCombinationTwice,
    HotkeyWindowsKeyOftenReserved,
    RuleNeedsName,
    RuleNeedsCriteria,
    RuleNeedsActions,
    RuleInvalidRegex
}
