/*
 * Contract that holds window rules, keeps invalid rules apart in InvalidRules, replaces the whole
 * set through SetRules, and evaluates a single window to produce a result.
 */
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;

namespace VirtualDeskManager.Core.Rules;

public interface IRuleEngine
{
    IReadOnlyList<WindowRule> Rules { get; }

    IReadOnlyList<WindowRule> InvalidRules { get; }

    void SetRules(IEnumerable<WindowRule> rules);

    RuleEvaluationResult Evaluate(WindowInfo window);
}
