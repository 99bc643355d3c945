/*
 * Registers the command handlers on one CommandDispatcher over fakes: a window manager, a
 * three-desktop service ("Work", "Mail", "Chat"), navigation, two overlays and a console. Window
 * 0x100 sits at 100,100 with size 800x600, is the foreground window and starts on desktop 1.
 * Settings and the layout restore are read through delegates, so a test can change them after
 * registration. Run builds a CommandDefinition from string key/value pairs and dispatches it with
 * a hotkey context unless a UI context is given. Assertions read the OperationResult status and
 * the fakes' state and call logs, whose order the tests check exactly.
 */
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Commands.Handlers;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Commands;

/// <summary>
/// Commands through the dispatcher with the handlers registered as AppHost.Start and the
/// Attach calls register them.
/// </summary>
public sealed class CommandDispatcherTests
{
    /// <summary>
    /// The handle that hotkey-context commands act on, because the constructor makes it the
    /// foreground window.
    /// </summary>
    private const nint Window = 0x100;

    private readonly FakeWindowManager _windows = new();
    /// <summary>
    /// The desktops are indexed from 0 through the indexer, while Number and the call log count
    /// from 1, so _desktops[2] is desktop 3, "Chat".
    /// </summary>
    private readonly FakeVirtualDesktopService _desktops = new("Work", "Mail", "Chat");
    private readonly FakeDesktopNavigationService _navigation = new();
    private readonly FakeOverlay _taskView = new();
    private readonly FakeOverlay _grid = new();
    private readonly FakeDropDownConsole _console = new();
    private readonly AppSettings _settings = DefaultConfiguration.CreateSettings();
    private readonly CommandDispatcher _commands = new();
    /// <summary>
    /// Replaced per test; the handler calls it through a lambda, so an assignment made after
    /// registration still takes effect.
    /// </summary>
    private Func<int> _restore = () => 0;

    public CommandDispatcherTests()
    {
        _commands.Register(new ToggleAlwaysOnTopCommandHandler(_windows));
        _commands.Register(new SwitchDesktopCommandHandler(_navigation));
        _commands.Register(new TaskViewCommandHandler(_taskView));
        // FollowMovedWindow is read on each command, so the value set at the start of a test
        // applies.
        _commands.Register(new DesktopCommandHandler(_windows, _desktops, () => _settings.FollowMovedWindow));
        // Zones are read through a delegate too, so ThreeColumns and per-test changes to
        // _settings.Zones reach the handler.
        _commands.Register(new ZoneCommandHandler(_windows, () => _settings.Zones, new WindowEdgeKeeper(_windows)));
        _commands.Register(new WindowLayoutCommandHandler(() => _restore()));

        // Window bounds matter only to the zone tests, which pick a monitor from them.
        _windows.Add(Window, bounds: new WindowBounds(100, 100, 800, 600));
        _windows.Foreground = Window;
        _desktops.WindowDesktops[Window] = _desktops[0].Id;
    }

    /// <summary>
    /// A hotkey context has no window of its own, so window commands fall back to the foreground
    /// window; setting Foreground to 0 leaves them without a target.
    /// </summary>
    private Task<OperationResult> Run(CommandType type, params (string Key, string Value)[] parameters) =>
        Run(type, CommandContext.FromHotkey(), parameters);

    private Task<OperationResult> Run(CommandType type, CommandContext context, params (string Key, string Value)[] parameters)
    {
        var command = new CommandDefinition(type);
        // Parameters travel as strings; each handler parses and resolves them.
        foreach (var (key, value) in parameters) command.Parameters[key] = value;
        return _commands.DispatchAsync(command, context);
    }

    [Theory]
    [InlineData(CommandType.SwitchDesktopLeft, 1, 0)]
    [InlineData(CommandType.SwitchDesktopRight, 0, 1)]
    public async Task Switch_left_and_right_go_through_navigation(CommandType type, int left, int right)
    {
        // Each direction must bump only its own counter, so the expected pair is (1,0) for left
        // and (0,1) for right.
        Assert.True((await Run(type)).IsSuccess);
        Assert.Equal((left, right), (_navigation.Left, _navigation.Right));
    }

    [Fact]
    public async Task Switch_is_unsupported_while_navigation_is_off()
    {
        _navigation.IsSupported = false;

        // IsSupported follows the navigation service, and the dispatch then returns Unsupported
        // without touching the right counter.
        Assert.False(_commands.IsSupported(CommandType.SwitchDesktopRight));
        Assert.Equal(OperationStatus.Unsupported, (await Run(CommandType.SwitchDesktopRight)).Status);
        Assert.Equal(0, _navigation.Right);
    }

    [Theory]
    [InlineData("number", "3", 3)]
    [InlineData("index", "1", 2)]
    [InlineData("name", "CHAT", 3)]
    [InlineData("number", "9", 0)]   // out of range, nothing else to try
    [InlineData("name", "Nowhere", 0)]
    public async Task Switch_to_desktop_resolves_its_parameter(string key, string value, int expected)
    {
        // "number" counts from 1 (3 is "Chat"), "index" counts from 0 (1 is desktop 2, "Mail"),
        // and "name" ignores case ("CHAT" is desktop 3). A number beyond the three desktops or an
        // unknown name fails and leaves desktop 1 current.
        var result = await Run(CommandType.SwitchToDesktop, (key, value));

        Assert.Equal(expected != 0, result.IsSuccess);
        Assert.Equal(expected == 0 ? 1 : expected, _desktops.Number(_desktops.CurrentId));
    }

    [Fact]
    public async Task Switch_to_desktop_by_id_does_not_fall_back_to_number()
    {
        Assert.True((await Run(CommandType.SwitchToDesktop, ("desktop", _desktops[1].Id.ToString()))).IsSuccess);
        Assert.Equal(_desktops[1].Id, _desktops.CurrentId);

        // An id names the target outright: an unknown id fails even though a usable number 3 is
        // also given, and desktop 2 stays current.
        var unknown = await Run(CommandType.SwitchToDesktop, ("desktop", Guid.NewGuid().ToString()), ("number", "3"));
        Assert.Equal(OperationStatus.Failed, unknown.Status);
        Assert.Equal(_desktops[1].Id, _desktops.CurrentId);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public async Task Move_window_to_desktop_follows_it_when_the_setting_says_so(bool follow, int shownAfter)
    {
        // Both cases move the window to desktop 3; only when following does the current desktop
        // change from 1 to 3.
        _settings.FollowMovedWindow = follow;

        Assert.True((await Run(CommandType.MoveWindowToDesktop, ("number", "3"))).IsSuccess);

        Assert.Equal(_desktops[2].Id, _desktops.WindowDesktops[Window]);
        Assert.Equal(shownAfter, _desktops.Number(_desktops.CurrentId));
    }

    [Fact]
    public async Task A_failed_move_is_passed_through_and_not_followed()
    {
        // A result keyed by method name overrides what the fake returns, so the denial passes
        // through as AccessDenied and no switch follows.
        _desktops.Results[nameof(FakeVirtualDesktopService.MoveWindowToDesktop)] = OperationResult.Denied();

        var result = await Run(CommandType.MoveWindowToDesktop, ("number", "2"));

        Assert.Equal(OperationStatus.AccessDenied, result.Status);
        Assert.Equal(_desktops[0].Id, _desktops.CurrentId);
    }

    [Fact]
    public async Task Move_of_a_pinned_window_unpins_it_first()
    {
        _desktops.PinnedWindows.Add(Window);

        Assert.True((await Run(CommandType.MoveWindowToDesktop, ("name", "Mail"))).IsSuccess);

        // The call order is part of the contract: unpin, then move to desktop 2, then switch to it
        // because the default settings follow the move.
        Assert.Equal(new[] { $"SetWindowPinned({Window},False)", $"MoveWindowToDesktop({Window},2)", "SwitchToDesktop(2)" }, _desktops.Calls);
    }

    [Fact]
    public async Task Move_to_the_desktop_it_is_on_touches_nothing()
    {
        // Desktop 1 already holds the window, so not even a switch is made.
        Assert.True((await Run(CommandType.MoveWindowToDesktop, ("number", "1"))).IsSuccess);
        Assert.Empty(_desktops.Calls);
    }

    [Theory]
    [InlineData(CommandType.MoveWindowLeft, 2, OperationStatus.Success, 1)]
    [InlineData(CommandType.MoveWindowRight, 2, OperationStatus.Success, 3)]
    [InlineData(CommandType.MoveWindowLeft, 1, OperationStatus.Conflict, 1)]
    [InlineData(CommandType.MoveWindowRight, 3, OperationStatus.Conflict, 3)]
    public async Task Move_left_and_right_go_to_the_neighbour_of_the_window_desktop(CommandType type, int from, OperationStatus status, int to)
    {
        // Following is off, so only the window's desktop changes. A move left from desktop 1 or
        // right from desktop 3 has no neighbour and returns Conflict, leaving the window where it
        // was.
        _settings.FollowMovedWindow = false;
        _desktops.WindowDesktops[Window] = _desktops[from - 1].Id;

        Assert.Equal(status, (await Run(type)).Status);
        Assert.Equal(to, _desktops.Number(_desktops.WindowDesktops[Window]));
    }

    [Theory]
    [InlineData(CommandType.MoveWindowRight)]
    [InlineData(CommandType.TogglePinWindow)]
    [InlineData(CommandType.ToggleAlwaysOnTop)]
    public async Task Window_commands_without_a_window_report_an_invalid_window(CommandType type)
    {
        // No foreground window means no target, whichever kind of command it is.
        _windows.Foreground = 0;
        Assert.Equal(OperationStatus.InvalidWindow, (await Run(type)).Status);
    }

    [Fact]
    public async Task Pin_window_toggles_and_refuses_an_unknown_state()
    {
        Assert.True((await Run(CommandType.TogglePinWindow)).IsSuccess);
        Assert.Contains(Window, _desktops.PinnedWindows);

        Assert.True((await Run(CommandType.TogglePinWindow)).IsSuccess);
        Assert.DoesNotContain(Window, _desktops.PinnedWindows);

        // With the pin state unknown the toggle cannot choose a direction, so it returns
        // Unsupported; the two calls counted are the two earlier successful toggles.
        _desktops.PinStateUnknown = true;
        Assert.Equal(OperationStatus.Unsupported, (await Run(CommandType.TogglePinWindow)).Status);
        Assert.Equal(2, _desktops.Calls.Count);
    }

    [Fact]
    public async Task Pin_application_toggles_the_application_and_not_the_window()
    {
        Assert.True((await Run(CommandType.TogglePinApplication)).IsSuccess);
        Assert.Contains(Window, _desktops.PinnedApplications);
        Assert.DoesNotContain(Window, _desktops.PinnedWindows);

        Assert.True((await Run(CommandType.TogglePinApplication)).IsSuccess);
        Assert.DoesNotContain(Window, _desktops.PinnedApplications);
    }

    [Theory]
    [InlineData(CommandType.TogglePinWindow)]
    [InlineData(CommandType.TogglePinApplication)]
    [InlineData(CommandType.SwitchToDesktop)]
    [InlineData(CommandType.MoveWindowToDesktop)]
    [InlineData(CommandType.MoveWindowLeft)]
    public async Task Desktop_commands_follow_the_backend_capabilities(CommandType type)
    {
        // The backend can only tell a window's desktop, which none of these commands can work with
        // alone, so each is unsupported and no call reaches the service.
        _desktops.Capabilities = new() { CanGetWindowDesktop = true };

        Assert.False(_commands.IsSupported(type));
        Assert.Equal(OperationStatus.Unsupported, (await Run(type, ("number", "2"))).Status);
        Assert.Empty(_desktops.Calls);
    }

    [Fact]
    public async Task Always_on_top_toggles_the_target_window_or_sets_the_value_given()
    {
        const nint other = 0x200;
        _windows.Add(other);

        Assert.True((await Run(CommandType.ToggleAlwaysOnTop)).IsSuccess);
        Assert.True(_windows.IsAlwaysOnTop(Window));
        Assert.True((await Run(CommandType.ToggleAlwaysOnTop)).IsSuccess);
        Assert.False(_windows.IsAlwaysOnTop(Window));

        // A UI context names its own window, and "enabled" sets the value rather than toggling it,
        // so two runs leave 0x200 on top and 0x100 untouched.
        await Run(CommandType.ToggleAlwaysOnTop, CommandContext.FromUi(other), ("enabled", "true"));
        await Run(CommandType.ToggleAlwaysOnTop, CommandContext.FromUi(other), ("enabled", "true"));
        Assert.True(_windows.IsAlwaysOnTop(other));
        Assert.False(_windows.IsAlwaysOnTop(Window));
    }

    [Fact]
    public async Task Always_on_top_of_a_closed_window_is_an_invalid_window()
    {
        // 0x999 was never added to the fake, so it counts as a closed window.
        var result = await Run(CommandType.ToggleAlwaysOnTop, CommandContext.FromUi(0x999));
        Assert.Equal(OperationStatus.InvalidWindow, result.Status);
    }

    /// <summary>
    /// Monitor 1 split into three columns; the expected rectangles imply a work area 1920 wide and
    /// 1040 high, so each column is 640 wide.
    /// </summary>
    private void ThreeColumns(int gap = 0)
    {
        _settings.Zones.Enabled = true;
        _settings.Zones.Monitors.Add(new MonitorZoneSettings { Monitor = 1, Template = ZoneTemplate.Columns, Count = 3, Gap = gap });
    }

    [Fact]
    public async Task Zone_moves_the_window_to_its_zone_and_makes_its_edges_flush()
    {
        ThreeColumns();
        _windows.Add(Window, bounds: new WindowBounds(100, 100, 800, 600), maximized: true);

        // Zone 2 starts at x 640. A maximized window is first set to Normal, then moved, and with
        // seamless edges on by default its corners are squared and its border hidden.
        Assert.True((await Run(CommandType.MoveWindowToZone, ("zone", "2"))).IsSuccess);

        Assert.Equal(new[]
        {
            $"SetWindowState({Window},Normal)", $"MoveWindowVisible({Window},640,0,640,1040)",
            $"SetSquareCorners({Window},True)", $"SetBorderVisible({Window},False)",
        }, _windows.Calls);
    }

    [Fact]
    public async Task Zone_keeps_the_border_without_seamless_edges_and_uses_the_monitor_the_window_is_mostly_on()
    {
        ThreeColumns();
        _settings.Zones.SeamlessEdges = false;
        // The window spans x 1800 to 2600: 120 px lie on monitor 1 and 680 on monitor 2, so
        // monitor 2 and its two rows apply, and zone 2 is the lower row starting at y 492.
        _windows.Monitors.Add(FakeWindowManager.Monitor(2, 1920, 1280, 1024));
        _settings.Zones.Monitors.Add(new MonitorZoneSettings { Monitor = 2, Template = ZoneTemplate.Rows, Count = 2 });
        _windows.Add(Window, bounds: new WindowBounds(1800, 100, 800, 600));

        Assert.True((await Run(CommandType.MoveWindowToZone, ("zone", "2"))).IsSuccess);

        Assert.Equal(new[] { $"MoveWindowVisible({Window},1920,492,1280,492)" }, _windows.Calls);
    }

    [Fact]
    public async Task Zone_of_a_window_on_no_monitor_uses_the_primary_one()
    {
        ThreeColumns();
        // Monitor 2 is inserted first in the list, yet a window at 5000,5000 lies on neither
        // monitor, so monitor 1's columns are used rather than the first entry.
        _windows.Monitors.Insert(0, FakeWindowManager.Monitor(2, -1280, 1280, 1024));
        _windows.Add(Window, bounds: new WindowBounds(5000, 5000, 100, 100));

        Assert.True((await Run(CommandType.MoveWindowToZone, ("zone", "1"))).IsSuccess);
        Assert.Equal($"MoveWindowVisible({Window},0,0,640,1040)", _windows.Calls[0]);
    }

    [Theory]
    [InlineData(false, "1", OperationStatus.Unsupported)]
    [InlineData(true, null, OperationStatus.Failed)]
    [InlineData(true, "4", OperationStatus.Failed)]
    public async Task Zone_refuses_when_off_or_the_zone_is_missing(bool enabled, string? zone, OperationStatus status)
    {
        ThreeColumns();
        // Zones off gives Unsupported. With zones on, a missing zone parameter or zone 4 of three
        // columns gives Failed, and no window call is made in any case.
        _settings.Zones.Enabled = enabled;

        var result = zone is null ? await Run(CommandType.MoveWindowToZone) : await Run(CommandType.MoveWindowToZone, ("zone", zone));

        Assert.Equal(status, result.Status);
        Assert.Empty(_windows.Calls);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    public async Task Restore_layout_fails_only_when_nothing_is_saved(int moved, bool success)
    {
        // The delegate returns how many windows were moved: 0 still succeeds, and -1 means no
        // layout was saved.
        _restore = () => moved;
        Assert.Equal(success, (await Run(CommandType.RestoreWindowLayout)).IsSuccess);
    }

    [Fact]
    public async Task Task_view_shows_and_hides()
    {
        await Run(CommandType.ShowAllDesktops);
        Assert.True(_taskView.IsOpen);
        await Run(CommandType.HideAllDesktops);
        Assert.False(_taskView.IsOpen);
    }

    [Fact]
    public async Task Grid_is_unavailable_until_attached_then_toggles()
    {
        // No grid handler is registered yet, so the command is unsupported. After Register, two
        // toggles open and close the grid, and the hide that follows on a closed grid is still
        // counted, giving 1 shown and 2 hidden.
        Assert.Equal(OperationStatus.Unsupported, (await Run(CommandType.ToggleDesktopGrid)).Status);

        _commands.Register(new DesktopGridCommandHandler(_grid));
        await Run(CommandType.ToggleDesktopGrid);
        Assert.True(_grid.IsOpen);
        await Run(CommandType.ToggleDesktopGrid);
        Assert.False(_grid.IsOpen);
        await Run(CommandType.HideDesktopGrid);
        Assert.Equal((1, 2), (_grid.Shown, _grid.Hidden));
    }

    [Fact]
    public async Task Console_toggles_and_pins_separately()
    {
        // Opening and pinning are separate commands, so closing the console leaves the pin set.
        _commands.Register(new DropDownConsoleCommandHandler(_console));

        await Run(CommandType.ToggleDropDownConsole);
        await Run(CommandType.ToggleDropDownConsolePin);
        Assert.True(_console.IsOpen && _console.IsPinned);

        await Run(CommandType.ToggleDropDownConsole);
        Assert.False(_console.IsOpen);
        Assert.True(_console.IsPinned);
    }

    [Fact]
    public async Task None_is_a_failure_and_an_unhandled_type_is_unsupported()
    {
        // None fails rather than being unsupported, while a command whose handler was never
        // registered reports Unsupported.
        Assert.Equal(OperationStatus.Failed, (await Run(CommandType.None)).Status);
        Assert.False(_commands.IsSupported(CommandType.None));
        Assert.Equal(OperationStatus.Unsupported, (await Run(CommandType.ToggleDropDownConsole)).Status);
    }

    [Fact]
    public async Task A_throwing_or_cancelled_handler_becomes_a_failed_result()
    {
        // The dispatcher turns the exception's message into a failed result equal to Fail("boom");
        // a cancellation also fails, with an error that mentions "cancelled".
        _restore = () => throw new InvalidOperationException("boom");
        var thrown = await Run(CommandType.RestoreWindowLayout);
        Assert.Equal(OperationResult.Fail("boom"), thrown);

        _restore = () => throw new OperationCanceledException();
        var cancelled = await Run(CommandType.RestoreWindowLayout);
        Assert.Equal(OperationStatus.Failed, cancelled.Status);
        Assert.Contains("cancelled", cancelled.Error);
    }
}
