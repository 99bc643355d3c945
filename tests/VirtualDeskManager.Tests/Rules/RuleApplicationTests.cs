/*
 * Drives RuleApplicationService through fake window, desktop and event services. Start loads rules
 * into the RuleEngine, subscribes the service and starts the event source. After that, Open
 * registers a window on the current desktop and raises its event. Tests check the recorded calls,
 * the desktop each window ends up on, and the moves announced through WindowMovedToAnotherDesktop.
 * The second half tests RuleEngine directly: matcher criteria, priority between rules and
 * DesktopResolver.
 */
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Rules;

/// <summary>
/// Rules applied to new windows by RuleApplicationService as AppHost creates it, and the
/// RuleEngine matching and precedence they rest on.
/// </summary>
public sealed class RuleApplicationTests
{
    private const uint OwnProcess = 1;

    private readonly FakeWindowManager _windows = new();
    /// <summary>
    /// Three desktops, numbered 1 to 3 by position, with Work current.
    /// </summary>
    private readonly FakeVirtualDesktopService _desktops = new("Work", "Mail", "Chat");
    private readonly FakeWindowEventService _events = new();
    private readonly RuleEngine _engine = new();
    private readonly RuleApplicationService _service;
    private readonly List<WindowMovedEventArgs> _announced = [];

    public RuleApplicationTests()
    {
        _service = new RuleApplicationService(_engine, _windows, _desktops, _events, OwnProcess);
        _service.WindowMovedToAnotherDesktop += (_, e) => _announced.Add(e);
    }

    private static WindowRule Rule(string process, WindowActions actions, int priority = 0, string? name = null) => new()
    {
        Name = name ?? process, Priority = priority, Match = new WindowMatcher { ProcessName = process }, Actions = actions,
    };

    /// <summary>
    /// Rules are set and the service subscribed before the event source starts, so the first event
    /// raised finds the rules in place.
    /// </summary>
    private void Start(params WindowRule[] rules)
    {
        _engine.SetRules(rules);
        _service.Start();
        _events.Start();
    }

    /// <summary>A window appears after Start, on the current desktop, and is reported created.</summary>
    private WindowInfo Open(nint handle, string process = "mail.exe", uint processId = 100, WindowEventKind kind = WindowEventKind.Created)
    {
        var window = _windows.Add(handle, process, processId: processId);
        // The window is placed on the current desktop before its event is raised, so any move a
        // rule makes starts from Work, the first desktop.
        _desktops.WindowDesktops[handle] = _desktops.CurrentId;
        _events.Raise(kind, window);
        return window;
    }

    [Fact]
    public void A_new_window_gets_its_rule_actions_and_the_move_is_announced()
    {
        Start(Rule("mail", new WindowActions { Desktop = "Mail", AlwaysOnTop = true }));

        Open(0x10);

        // The name Mail resolves to the second desktop, which the announcement reports as number
        // 2.
        Assert.Equal(_desktops[1].Id, _desktops.WindowDesktops[0x10]);
        Assert.True(_windows.IsAlwaysOnTop(0x10));
        var moved = Assert.Single(_announced);
        Assert.Equal(("mail.exe", 2), (moved.Window.ProcessName, moved.Desktop.Number));
    }

    [Fact]
    public void Pinning_rule_moves_first_then_pins_and_leaves_an_already_pinned_window_where_it_is()
    {
        var actions = new WindowActions { Desktop = "3", PinWindow = true };
        Start(Rule("mail", actions), Rule("chat", actions));

        Open(0x10);
        // Handle 0x10 is logged as 16, and "3" resolves to the third desktop; the move is logged
        // before the pin.
        Assert.Equal(new[] { "MoveWindowToDesktop(16,3)", "SetWindowPinned(16,True)" }, _desktops.Calls);

        _desktops.Calls.Clear();
        _windows.Add(0x11, "chat.exe");
        _desktops.PinnedWindows.Add(0x11);
        _events.Raise(WindowEventKind.Created, _windows.Windows[0x11]);
        // A window that is already pinned gets no desktop calls at all, neither a move nor a pin.
        Assert.Empty(_desktops.Calls);
    }

    [Fact]
    public void Own_windows_and_a_paused_service_are_left_alone()
    {
        Start(Rule("mail", new WindowActions { AlwaysOnTop = true }));

        Open(0x10, processId: OwnProcess);
        _service.Paused = true;
        Open(0x11);

        // Neither the window of the service's own process nor the one opened while paused gets any
        // window call.
        Assert.Empty(_windows.Calls);
    }

    [Fact]
    public void The_same_actions_are_not_repeated_on_one_window_until_it_is_destroyed()
    {
        _windows.Monitors.Add(FakeWindowManager.Monitor(2, 1920, 1920, 1080));
        Start(Rule("mail", new WindowActions { Monitor = 2 }));

        var window = Open(0x10);
        _events.Raise(WindowEventKind.ForegroundChanged, window);
        // The foreground event after creation does not repeat the monitor move.
        Assert.Single(_windows.Calls);

        _events.Raise(WindowEventKind.Destroyed, window);
        _events.Raise(WindowEventKind.Shown, window);
        // Once the window is destroyed, showing it again applies the rule a second time.
        Assert.Equal(2, _windows.Calls.Count);
    }

    [Fact]
    public void A_second_window_of_a_program_goes_to_the_desktop_of_the_first()
    {
        _windows.Add(0x10, "mail.exe");
        _desktops.WindowDesktops[0x10] = _desktops[2].Id;
        Start(Rule("mail", new WindowActions { Desktop = "Mail" }));

        Open(0x11);

        // The rule names Mail, but the new window joins the first mail.exe window on the third
        // desktop.
        Assert.Equal(_desktops[2].Id, _desktops.WindowDesktops[0x11]);
        Assert.Equal(3, Assert.Single(_announced).Desktop.Number);
    }

    [Fact]
    public void Reuse_existing_window_switches_to_it_and_closes_the_duplicate()
    {
        _windows.Add(0x10, "mail.exe");
        _desktops.WindowDesktops[0x10] = _desktops[2].Id;
        Start(Rule("mail", new WindowActions { ReuseExistingWindow = true }));

        Open(0x11);

        Assert.Equal(_desktops[2].Id, _desktops.CurrentId);
        // Instead of keeping the new window, the service switches to the existing window's
        // desktop, activates 0x10 and closes 0x11, logged as 16 and 17.
        Assert.Equal(new[] { "ActivateWindow(16)", "CloseWindow(17)" }, _windows.Calls);
    }

    [Fact]
    public void New_instance_skips_reuse_and_follows_the_rule()
    {
        _windows.Add(0x10, "mail.exe");
        _desktops.WindowDesktops[0x10] = _desktops[2].Id;
        Start(Rule("mail", new WindowActions { Desktop = "Mail", NewInstance = true }));

        Open(0x11);

        // NewInstance ignores the existing window on the third desktop and follows the rule to
        // Mail, the second desktop.
        Assert.Equal(_desktops[1].Id, _desktops.WindowDesktops[0x11]);
    }

    [Fact]
    public void Existing_windows_are_placed_without_announcing_or_reusing()
    {
        _windows.Add(0x10, "mail.exe");
        _windows.Add(0x11, "mail.exe");
        _desktops.WindowDesktops[0x10] = _desktops[0].Id;
        _desktops.WindowDesktops[0x11] = _desktops[2].Id;
        Start(Rule("mail", new WindowActions { Desktop = "Mail" }));

        _service.ApplyToExistingWindows();

        Assert.All(new nint[] { 0x10, 0x11 }, handle => Assert.Equal(_desktops[1].Id, _desktops.WindowDesktops[handle]));
        // Both existing windows go to Mail, including the one that was on the third desktop, and
        // placing them announces nothing.
        Assert.Empty(_announced);
    }

    [Theory]
    [InlineData("Nowhere", true)]
    [InlineData("Mail", false)]
    public void A_desktop_that_does_not_resolve_or_a_backend_that_cannot_move_leaves_the_window(string desktop, bool canMove)
    {
        // Either Nowhere fails to resolve, or the backend reports it cannot move windows; in both
        // cases the window stays on the first desktop.
        _desktops.Capabilities = new() { CanMoveWindow = canMove, CanEnumerateDesktops = true };
        Start(Rule("mail", new WindowActions { Desktop = desktop }));

        Open(0x10);

        Assert.Equal(_desktops[0].Id, _desktops.WindowDesktops[0x10]);
        Assert.Empty(_announced);
    }

    [Fact]
    public void Stop_unsubscribes()
    {
        Start(Rule("mail", new WindowActions { AlwaysOnTop = true }));
        _service.Stop();

        // After Stop, the event reaches no handler and no window call is made.
        Open(0x10);

        Assert.Empty(_windows.Calls);
    }

    // ------------------------------------------------------------------ engine

    private static readonly WindowInfo Code = new()
    {
        Handle = 1, ProcessName = "Code.exe", ExecutablePath = @"C:\Apps\Code\Code.exe",
        Title = "main.cs - Project", ClassName = "Chrome_WidgetWin_1",
    };

    /// <summary>
    /// Code.exe matches a process name given with or without .exe in any case, but not a prefix.
    /// Paths compare regardless of case and accept * and ? wildcards, while a folder alone fails.
    /// Title text and window class ignore case. A blank process name matches nothing, and one
    /// failing criterion rejects the rule.
    /// </summary>
    [Theory]
    [InlineData("code", null, null, null, null, true)]
    [InlineData("CODE.EXE", null, null, null, null, true)]
    [InlineData("Cod", null, null, null, null, false)]
    [InlineData(null, @"c:\apps\code\code.exe", null, null, null, true)]
    [InlineData(null, @"C:\Apps\*.exe", null, null, null, true)]
    [InlineData(null, @"C:\Apps\Cod?\Code.exe", null, null, null, true)]
    [InlineData(null, @"C:\Apps\Code", null, null, null, false)]
    [InlineData(null, null, "MAIN.CS", null, null, true)]
    [InlineData(null, null, null, @"^main\.\w+ -", null, true)]
    [InlineData(null, null, null, null, "chrome_widgetwin_1", true)]
    [InlineData("code", null, "other", null, null, false)]
    [InlineData(" ", null, null, null, null, false)]
    public void Matcher_criteria_are_combined_with_and(string? process, string? path, string? title, string? regex, string? windowClass, bool matches)
    {
        var engine = new RuleEngine();
        engine.SetRules([new WindowRule
        {
            Match = new WindowMatcher { ProcessName = process, ExecutablePath = path, TitleContains = title, TitleRegex = regex, WindowClass = windowClass },
            Actions = new WindowActions { AlwaysOnTop = true },
        }]);

        Assert.Equal(matches, engine.Evaluate(Code).HasMatches);
    }

    [Fact]
    public void A_window_without_a_path_never_matches_a_path_wildcard()
    {
        var engine = new RuleEngine();
        engine.SetRules([new WindowRule { Match = new WindowMatcher { ExecutablePath = "*" }, Actions = new WindowActions { PinWindow = true } }]);

        // The window has no ExecutablePath, so even * does not match it.
        Assert.False(engine.Evaluate(new WindowInfo { ProcessName = "x" }).HasMatches);
    }

    [Fact]
    public void An_invalid_regex_never_matches_and_is_listed()
    {
        var engine = new RuleEngine();
        var broken = new WindowRule { Name = "broken", Match = new WindowMatcher { TitleRegex = "([" }, Actions = new WindowActions { PinWindow = true } };
        engine.SetRules([broken]);

        Assert.False(engine.Evaluate(Code).HasMatches);
        // The rule with the unparsable pattern is reported in InvalidRules.
        Assert.Same(broken, Assert.Single(engine.InvalidRules));
    }

    [Fact]
    public void Each_action_goes_to_the_highest_priority_rule_that_sets_it()
    {
        var engine = new RuleEngine();
        engine.SetRules([
            Rule("code", new WindowActions { Monitor = 0, Maximized = true }, priority: 5, name: "low"),
            Rule("code", new WindowActions { Monitor = 1, Desktop = "A" }, priority: 10, name: "high"),
            Rule("code", new WindowActions { Desktop = "B", AlwaysOnTop = true }, priority: 10, name: "high-later"),
            new WindowRule { Name = "off", Enabled = false, Priority = 99, Match = new WindowMatcher { ProcessName = "code" }, Actions = new WindowActions { Monitor = 7 } },
            new WindowRule { Name = "empty", Priority = 99, Actions = new WindowActions { Monitor = 8 } },
        ]);

        // Traced: off is disabled and empty has no criteria, so neither matches; the rest are
        // ordered by priority, with ties kept in list order. Monitor 1 and Desktop A come from
        // high, beating low and high-later. AlwaysOnTop is set only by high-later, and Maximized
        // only by low.
        var result = engine.Evaluate(Code);

        Assert.Equal(new[] { "high", "high-later", "low" }, result.MatchedRules.Select(r => r.Name));
        Assert.Equal((1, "A", true, true), (result.Actions.Monitor, result.Actions.Desktop, result.Actions.AlwaysOnTop, result.Actions.Maximized));
        Assert.Equal("high", result.Actions.Sources[nameof(WindowActions.Desktop)]);
        Assert.Equal("high-later", result.Actions.Sources[nameof(WindowActions.AlwaysOnTop)]);
        Assert.Equal("low", result.Actions.Sources[nameof(WindowActions.Maximized)]);
    }

    [Theory]
    [InlineData("Mail", 2)]
    [InlineData(" 3 ", 3)]
    [InlineData("2", 1)]   // a desktop named "2" wins over the second desktop
    [InlineData("9", 0)]
    [InlineData("", 0)]
    public void Desktop_resolver_prefers_the_name_then_the_number(string value, int number)
    {
        // The desktops are named 2 and Mail, and the third is unnamed. " 3 " is trimmed and picks
        // the third desktop. 9 is out of range and the empty value resolves to nothing, so both
        // give 0.
        var desktops = new FakeVirtualDesktopService("2", "Mail", null).Desktops;

        Assert.Equal(number, DesktopResolver.Resolve(value, desktops)?.Number ?? 0);
    }
}
