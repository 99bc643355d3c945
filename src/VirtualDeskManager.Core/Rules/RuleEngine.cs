using System.Text;
using System.Text.RegularExpressions;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Diagnostics;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Evaluates <see cref="WindowRule"/>s against windows.
///
/// This class is deliberately free of any Windows dependency: it only sees
/// <see cref="WindowInfo"/> snapshots, so every piece of matching and
/// precedence logic can be tested without a desktop session.
/// </summary>
public sealed class RuleEngine : IRuleEngine
{
    private readonly Diagnostics.IAppLogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by pattern text, not by rule, so rules sharing a pattern compile it once. A null value
    /// records a pattern that failed to compile, so it is not retried on every evaluation.
    /// </summary>
    private readonly Dictionary<string, Regex?> _regexCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Always replaced as a whole, never edited in place. A reader that copied the reference under
    /// the lock can therefore iterate it after releasing the lock.
    /// </summary>
    private IReadOnlyList<WindowRule> _rules = Array.Empty<WindowRule>();
    private IReadOnlyList<WindowRule> _invalidRules = Array.Empty<WindowRule>();

    public RuleEngine(Diagnostics.IAppLogger? logger = null)
    {
        _logger = logger ?? Diagnostics.NullAppLogger.Instance;
    }

    public IReadOnlyList<WindowRule> Rules
    {
        get { lock (_gate) return _rules; }
    }

    /// <summary>Rules whose regular expression could not be compiled. They are shown to the user, never evaluated.</summary>
    public IReadOnlyList<WindowRule> InvalidRules
    {
        get { lock (_gate) return _invalidRules; }
    }

    /// <summary>
    /// Replaces the rule set. Rules are kept in the order given; priority decides the winner,
    /// the list order only breaks exact ties.
    /// </summary>
    public void SetRules(IEnumerable<WindowRule> rules)
    {
        // Materialised before taking the lock, so a lazy or slow enumerable never runs while other
        // threads wait on the gate.
        var list = rules.ToList();
        lock (_gate)
        {
            _rules = list;
            // Invalid rules are found again lazily. A rule only reappears here once Evaluate tries
            // to compile its pattern.
            _invalidRules = Array.Empty<WindowRule>();
            // Compiled regexes are cached per pattern; the cache is rebuilt rather than
            // patched so edited or removed rules can never leave a stale entry behind.
            _regexCache.Clear();
        }
    }

    public RuleEvaluationResult Evaluate(WindowInfo window)
    {
        ArgumentNullException.ThrowIfNull(window);

        IReadOnlyList<WindowRule> snapshot;
        // Take the reference under the lock, then iterate without it. SetRules swaps in a new list
        // rather than changing this one.
        lock (_gate) snapshot = _rules;
        if (snapshot.Count == 0)
        {
            return RuleEvaluationResult.Empty;
        }

        var matched = new List<WindowRule>();
        foreach (var rule in snapshot)
        {
            // Disabled rules are skipped before matching, so they never count as matched and never
            // compile a regex.
            if (!rule.Enabled)
            {
                continue;
            }
            if (Matches(rule, window))
            {
                matched.Add(rule);
            }
        }

        if (matched.Count == 0)
        {
            return RuleEvaluationResult.Empty;
        }

        // Highest priority first. OrderByDescending is stable, so for equal priority
        // the earlier rule in the configuration wins.
        var ordered = matched.OrderByDescending(r => r.Priority).ToList();

        var resolved = new ResolvedWindowActions();
        foreach (var rule in ordered)
        {
            // Merge only fills fields that are still null, so merging in priority order gives each
            // field to the highest matching rule that sets it. Example: a rule with priority 10
            // sets Monitor=1, and a rule with priority 5 sets Monitor=0 and Maximized=true. The
            // result is Monitor 1 from the first rule and Maximized true from the second.
            Merge(resolved, rule);
        }

        // The matched list also includes rules whose actions set no field, or only fields already
        // claimed.
        return new RuleEvaluationResult(ordered, resolved);
    }

    private static void Merge(ResolvedWindowActions target, WindowRule rule)
    {
        var actions = rule.Actions;

        // A field that is already set was claimed by a higher-priority rule and is not overridden.
        if (actions.AlwaysOnTop is { } aot && target.AlwaysOnTop is null)
        {
            target.AlwaysOnTop = aot;
            // Sources maps each field to the rule name that supplied it. Names are not required to
            // be unique, so two rules with the same name cannot be told apart here.
            target.Sources[nameof(WindowActions.AlwaysOnTop)] = rule.Name;
        }

        if (actions.PinWindow is { } pinWindow && target.PinWindow is null)
        {
            target.PinWindow = pinWindow;
            target.Sources[nameof(WindowActions.PinWindow)] = rule.Name;
        }

        if (actions.PinApplication is { } pinApp && target.PinApplication is null)
        {
            target.PinApplication = pinApp;
            target.Sources[nameof(WindowActions.PinApplication)] = rule.Name;
        }

        if (actions.Desktop is not null && target.Desktop is null)
        {
            target.Desktop = actions.Desktop;
            target.Sources[nameof(WindowActions.Desktop)] = rule.Name;
        }

        if (actions.Monitor is { } monitor && target.Monitor is null)
        {
            target.Monitor = monitor;
            target.Sources[nameof(WindowActions.Monitor)] = rule.Name;
        }

        if (actions.Maximized is { } maximized && target.Maximized is null)
        {
            target.Maximized = maximized;
            target.Sources[nameof(WindowActions.Maximized)] = rule.Name;
        }

        if (actions.NewInstance is { } newInstance && target.NewInstance is null)
        {
            target.NewInstance = newInstance;
            target.Sources[nameof(WindowActions.NewInstance)] = rule.Name;
        }

        if (actions.ReuseExistingWindow is { } reuse && target.ReuseExistingWindow is null)
        {
            target.ReuseExistingWindow = reuse;
            target.Sources[nameof(WindowActions.ReuseExistingWindow)] = rule.Name;
        }

        if (actions.Bounds is { } bounds && target.Bounds is null)
        {
            target.Bounds = bounds;
            target.Sources[nameof(WindowActions.Bounds)] = rule.Name;
        }
    }

    private bool Matches(WindowRule rule, WindowInfo window)
    {
        var m = rule.Match;
        if (!m.HasAnyCriteria)
        {
            // A rule with no criteria at all would match every window, which is never what is wanted.
            return false;
        }

        // Criteria are combined with AND. Blank or whitespace criteria are ignored, and any
        // criterion that is given but not met rejects the window.
        if (!string.IsNullOrWhiteSpace(m.ProcessName) && !ProcessNameMatches(m.ProcessName, window.ProcessName))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(m.ExecutablePath) && !PathMatches(m.ExecutablePath, window.ExecutablePath))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(m.TitleContains) &&
            window.Title.IndexOf(m.TitleContains, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(m.WindowClass) &&
            !string.Equals(m.WindowClass, window.ClassName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(m.TitleRegex))
        {
            // The regex check runs last, after the cheaper string checks have already rejected
            // most windows.
            var regex = GetRegex(rule, m.TitleRegex);
            if (regex is null)
            {
                return false; // invalid pattern: this rule can never match
            }
            try
            {
                if (!regex.IsMatch(window.Title))
                {
                    return false;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout counts as no match for this window only. The pattern stays cached and
                // is tried again on the next evaluation.
                _logger.Warn("RuleInvalid", "Regex evaluation timed out.", ("Rule", rule.Name));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Process name matching is case-insensitive and tolerant of a trailing ".exe",
    /// so "code" matches "Code.exe" while still matching an explicit "Code".
    /// </summary>
    public static bool ProcessNameMatches(string pattern, string actual)
    {
        // Both sides are stripped, so a pattern of "Code.exe" also matches a process named "code".
        // Only one trailing ".exe" is removed.
        return string.Equals(StripExecutableExtension(pattern), StripExecutableExtension(actual), StringComparison.OrdinalIgnoreCase);
    }

    private static string StripExecutableExtension(string value)
    {
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? value[..^".exe".Length]
            : value;
    }

    /// <summary>
    /// Path matching: a pattern containing '*' or '?' is treated as a wildcard pattern;
    /// anything else must equal the path exactly (case-insensitive).
    /// </summary>
    internal static bool PathMatches(string pattern, string actual)
    {
        // A window with no known path never matches a path criterion, not even "*".
        if (string.IsNullOrEmpty(actual))
        {
            return false;
        }

        if (pattern.Contains('*', StringComparison.Ordinal) || pattern.Contains('?', StringComparison.Ordinal))
        {
            // The wildcard pattern is anchored to the whole path. Because '*' becomes ".*", which
            // also crosses backslashes, "C:\Apps\*.exe" matches executables in any subfolder.
            return Regex.IsMatch(actual, WildcardToRegex(pattern), RegexOptions.IgnoreCase, RegexTimeout);
        }

        return string.Equals(pattern, actual, StringComparison.OrdinalIgnoreCase);
    }

    private static string WildcardToRegex(string pattern)
    {
        var sb = new StringBuilder("^");
        foreach (var ch in pattern)
        {
            // Every other character is escaped, so dots and backslashes in a path are taken
            // literally.
            sb.Append(ch switch
            {
                '*' => ".*",
                '?' => ".",
                _ => Regex.Escape(ch.ToString()),
            });
        }
        return sb.Append('$').ToString();
    }

    private Regex? GetRegex(WindowRule rule, string pattern)
    {
        // The lock is held while compiling, so two threads cannot both compile the same pattern or
        // both add the rule to the invalid list.
        lock (_gate)
        {
            // A pattern that failed is compiled again for a rule not yet listed as invalid, so every
            // rule sharing it is reported.
            if (_regexCache.TryGetValue(pattern, out var cached) && (cached is not null || _invalidRules.Contains(rule)))
            {
                return cached;
            }

            Regex? compiled;
            try
            {
                compiled = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
            }
            catch (ArgumentException ex)
            {
                compiled = null;
                _logger.Warn(
                    "RuleInvalid",
                    "The title regular expression could not be compiled; the rule will never match.",
                    ("Rule", rule.Name),
                    ("Pattern", pattern),
                    ("Error", ex.Message));
                if (!_invalidRules.Contains(rule))
                {
                    // A new list is built instead of appending, so callers still holding the
                    // previous InvalidRules list see it unchanged.
                    _invalidRules = _invalidRules.Append(rule).ToList();
                }
            }

            _regexCache[pattern] = compiled;
            return compiled;
        }
    }

    /// <summary>
    /// Limits each title match and each wildcard path match to 100 ms.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
}
