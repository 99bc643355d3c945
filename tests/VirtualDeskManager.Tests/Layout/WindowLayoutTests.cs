/*
 * Exercises the window layout round trip. Placement snapshots are taken from the fake window
 * manager and kept per display fingerprint by WindowLayoutStore.Remember. They are written and
 * read back through WindowLayoutRepository in a temporary folder, found again by fingerprint, and
 * matched to open windows to decide which ones to move. Further tests pin down the matching order,
 * the eight-snapshot limit and the loading of unreadable files.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Layout;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Layout;

/// <summary>
/// Window layout save and match as WindowLayoutService runs them: fingerprint the monitors,
/// remember a snapshot, save it, load it back and match it against the open windows.
/// </summary>
public sealed class WindowLayoutTests : IDisposable
{
    /// <summary>
    /// A fresh folder name for each test class instance, which xUnit creates for each test, so
    /// tests never share a layouts file; Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vdm-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FakeWindowManager _windows = new();

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private static WindowPlacement Placement(string process, string className, string title, int x, WindowVisualState state = WindowVisualState.Normal) =>
        new(process, className, title, new WindowBounds(x, 0, 800, 600), state);

    /// <summary>
    /// The minutes set the snapshot time, so a test fixes which snapshot is newer; minutes 30
    /// stamps 00:30 on the same day.
    /// </summary>
    private static WindowLayoutSnapshot Snapshot(string fingerprint, int minutes, params WindowPlacement[] placements) =>
        new(new DisplayFingerprint(fingerprint), new DateTimeOffset(2025, 1, 1, 0, minutes, 0, TimeSpan.Zero), placements);

    [Fact]
    public void A_saved_layout_is_found_for_the_same_monitors_and_moves_the_windows_back()
    {
        _windows.Monitors.Add(FakeWindowManager.Monitor(2, 1920, 1280, 1024));
        _windows.Add(1, "code.exe", new WindowBounds(10, 0, 800, 600), "main.cs", "Chrome");
        _windows.Add(2, "notepad.exe", new WindowBounds(20, 0, 800, 600), "todo", "Notepad", maximized: true);
        var placements = _windows.GetTopLevelWindows()
            .Select(w => new WindowPlacement(w.ProcessName, w.ClassName, w.Title, w.Bounds, WindowLayoutStore.CurrentState(w))).ToList();
        var repository = new WindowLayoutRepository(new ConfigurationPaths(_root));
        repository.Save(WindowLayoutStore.Remember([], new WindowLayoutSnapshot(DisplayFingerprint.Of(_windows.Monitors), DateTimeOffset.Now, placements)));

        // Re-adding the handles changes the live state: window 1 is moved away, and window 2 is no
        // longer maximised while its bounds stay as saved.
        _windows.Add(1, "code.exe", new WindowBounds(500, 500, 400, 300), "main.cs", "Chrome");
        _windows.Add(2, "notepad.exe", new WindowBounds(20, 0, 800, 600), "todo", "Notepad");
        // The monitors are listed in the opposite order and the snapshot must still be found, so
        // the fingerprint does not depend on monitor order.
        var reversed = new List<MonitorInfo>(_windows.Monitors);
        reversed.Reverse();
        var snapshot = WindowLayoutStore.Find(new WindowLayoutRepository(new ConfigurationPaths(_root)).Load(), DisplayFingerprint.Of(reversed));

        Assert.NotNull(snapshot);
        Assert.Equal(placements, snapshot.Placements);
        var moves = WindowLayoutStore.Match(snapshot, _windows.GetTopLevelWindows());
        // Window 2 is moved although its bounds match, because its saved state is maximised and it
        // is now normal.
        Assert.Equal(new[] { (nint)1, 2 }, moves.Select(m => m.Handle));
        Assert.Equal(WindowVisualState.Maximized, moves[1].Placement.State);
    }

    [Fact]
    public void Matching_prefers_the_exact_title_then_the_class_then_the_process_and_uses_each_once()
    {
        var windows = new[]
        {
            _windows.Add(1, "explorer.exe", default, "Downloads", "Cabinet"),
            _windows.Add(2, "explorer.exe", default, "Documents", "Cabinet"),
            _windows.Add(3, "explorer.exe", default, "Taskbar", "Shell"),
            _windows.Add(4, "other.exe"),
        };
        var snapshot = Snapshot("a", 0,
            Placement("explorer.exe", "Shell", "Start", 10),
            Placement("EXPLORER.EXE", "Cabinet", "Documents", 20),
            Placement("explorer.exe", "Cabinet", "Music", 30),
            Placement("explorer.exe", "Cabinet", "Pictures", 40));

        // Traced: Documents takes window 2 by exact title, with the process name compared
        // regardless of case. Start takes window 3 by its Shell class. Music takes window 1, the
        // Cabinet window left over. Pictures finds no unused explorer window and is dropped, and
        // window 4 belongs to another process.
        var moves = WindowLayoutStore.Match(snapshot, windows).ToDictionary(m => m.Handle, m => m.Placement.Bounds.X);

        Assert.Equal(new Dictionary<nint, int> { [2] = 20, [1] = 30, [3] = 10 }, moves);
    }

    [Fact]
    public void Two_identical_placements_move_two_windows()
    {
        var snapshot = Snapshot("a", 0, Placement("a.exe", "", "", 10), Placement("a.exe", "", "", 10));
        var windows = new[] { _windows.Add(1, "a.exe", new WindowBounds(50, 0, 800, 600)), _windows.Add(2, "a.exe", new WindowBounds(60, 0, 800, 600)) };

        Assert.Equal(new nint[] { 1, 2 }, WindowLayoutStore.Match(snapshot, windows).Select(m => m.Handle));
    }

    [Fact]
    public void Minimised_windows_and_windows_already_in_place_are_not_moved()
    {
        var snapshot = Snapshot("a", 0, Placement("a.exe", "", "", 10), Placement("b.exe", "", "", 20), Placement("c.exe", "", "", 30, WindowVisualState.Maximized),
            Placement("a.exe", "", "other", 40));
        var windows = new[]
        {
            _windows.Add(1, "a.exe", new WindowBounds(10, 0, 800, 600)),
            _windows.Add(2, "b.exe", minimized: true),
            _windows.Add(3, "c.exe", new WindowBounds(30, 0, 800, 600)),
            // Another window of a.exe, renamed since: it takes its own placement, not the one window 1 holds.
            _windows.Add(4, "a.exe", new WindowBounds(70, 0, 800, 600), "renamed"),
        };

        // Window 1 already sits at x 10 and window 2 is minimised, so neither moves. Window 3 sits
        // at x 30 but is normal where its placement is maximised, so it moves.
        var moves = WindowLayoutStore.Match(snapshot, windows).ToDictionary(m => m.Handle, m => m.Placement.Bounds.X);

        Assert.Equal(new Dictionary<nint, int> { [3] = 30, [4] = 40 }, moves);
    }

    [Fact]
    public void Remember_keeps_one_snapshot_per_fingerprint_and_the_newest_eight()
    {
        var existing = Enumerable.Range(0, 8).Select(i => Snapshot("m" + i, i)).ToList();

        // Remembering m3 again replaces the older m3 instead of adding a ninth entry. The new
        // fingerprint then pushes out m0, the oldest, and the list runs newest first.
        var remembered = WindowLayoutStore.Remember(WindowLayoutStore.Remember(existing, Snapshot("m3", 30)), Snapshot("new", 40));

        Assert.Equal(8, remembered.Count);
        Assert.Equal(new[] { "new", "m3" }, remembered.Take(2).Select(s => s.Fingerprint.Value));
        Assert.Single(remembered, s => s.Fingerprint.Value == "m3");
        Assert.DoesNotContain(remembered, s => s.Fingerprint.Value == "m0");
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void A_broken_layouts_file_loads_as_empty(string text)
    {
        var paths = new ConfigurationPaths(_root);
        // The folder has to exist before the file can be written into it.
        paths.EnsureCreated();
        File.WriteAllText(paths.Layouts, text);

        Assert.Empty(new WindowLayoutRepository(paths).Load());
    }
}
