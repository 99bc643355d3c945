using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Outcome of evaluating the rule set against one window.
/// </summary>
public sealed class RuleEvaluationResult
{
    public RuleEvaluationResult(IReadOnlyList<WindowRule> matchedRules, ResolvedWindowActions actions)
    {
        MatchedRules = matchedRules;
        Actions = actions;
    }

    /// <summary>Matching rules, highest priority first.</summary>
    public IReadOnlyList<WindowRule> MatchedRules { get; }

    public ResolvedWindowActions Actions { get; }

    /// <summary>
    /// HasMatches can be true while HasActions is false, when the matching rules set no action
    /// fields.
    /// </summary>
    public bool HasMatches => MatchedRules.Count > 0;

    public bool HasActions => Actions.HasAny;

    /// <summary>
    /// One instance is shared by every empty result, so its Actions should not be modified.
    /// </summary>
    public static RuleEvaluationResult Empty { get; } = new(Array.Empty<WindowRule>(), new ResolvedWindowActions());
}
