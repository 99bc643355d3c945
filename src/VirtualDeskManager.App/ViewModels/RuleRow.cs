using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>One rule as listed, with a switch that turns it on or off.</summary>
public sealed class RuleRow
{
    private readonly Action<RuleRow> _enabledChanged;

    public RuleRow(WindowRule rule, Action<RuleRow> enabledChanged)
    {
        Rule = rule;
        _enabledChanged = enabledChanged;
    }

    public WindowRule Rule { get; }

    public string Name => Rule.Name;

    public string Match => UiText.DescribeMatch(Rule.Match);

    public string Actions => UiText.DescribeActions(Rule.Actions);

    public bool Enabled
    {
        get => Rule.Enabled;
        set
        {
            // Written to the rule first, because the callback saves every row's rule.
            Rule.Enabled = value;
            _enabledChanged(this);
        }
    }
}
