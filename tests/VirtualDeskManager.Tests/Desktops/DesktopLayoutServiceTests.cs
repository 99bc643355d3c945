/*
 * Tests DesktopLayoutService over a fake desktop service and a configuration in a temporary
 * folder. Restore applies the saved names in Settings.Desktops.Names by creating and renaming
 * desktops. Remember saves the current names. The constructor loads the default configuration, and
 * the Service property builds a new DesktopLayoutService on each use.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Desktops;

/// <summary>Desktop layout restore at start, over the configuration in a temporary folder.</summary>
public sealed class DesktopLayoutServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vdm-tests-" + Guid.NewGuid().ToString("N"));
    private readonly JsonConfigurationService _configuration;
    /// <summary>
    /// The fake starts with one desktop that has no name.
    /// </summary>
    private readonly FakeVirtualDesktopService _desktops = new(new string?[] { null });

    public DesktopLayoutServiceTests()
    {
        _configuration = new JsonConfigurationService(new ConfigurationPaths(_root));
        _configuration.Load();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private DesktopLayoutService Service => new(_desktops, _configuration);

    /// <summary>
    /// Replaces the saved layout. With no arguments, nothing is saved.
    /// </summary>
    private void Saved(params string[] names) => _configuration.Settings.Desktops = new DesktopLayout { Names = [.. names] };

    /// <summary>
    /// Reads the files as a new service would, to show that Remember wrote them to disk.
    /// </summary>
    private static JsonConfigurationService Reloaded(string root)
    {
        var configuration = new JsonConfigurationService(new ConfigurationPaths(root));
        configuration.Load();
        return configuration;
    }

    [Fact]
    public void Restore_creates_the_missing_desktops_names_them_and_goes_back_to_the_first()
    {
        // The empty string leaves the second desktop unnamed. The existing desktop, named "Old",
        // is renamed to "Work".
        Saved("Work", "", "Chat");
        _desktops.Desktops[0] = _desktops[0] with { Name = "Old" };
        // Creating a desktop also switches to it, so the last assertion shows that Restore returns
        // to the desktop it started on.
        _desktops.CreateSwitches = true;
        var started = _desktops.CurrentId;

        var outcome = Service.Restore();

        // Two desktops are created, the 2nd and 3rd. Two are renamed: Old becomes Work, and the
        // new 3rd becomes Chat. The empty name leaves the 2nd as null.
        Assert.Equal(new DesktopLayoutService.RestoreOutcome(2, 2, Skipped: false), outcome);
        Assert.Equal(new[] { "Work", null, "Chat" }, _desktops.Desktops.Select(d => d.Name));
        Assert.Equal(started, _desktops.CurrentId);
    }

    [Fact]
    public void A_desktop_that_cannot_be_created_stops_the_rest_but_still_renames()
    {
        Saved("A", "B", "C");
        _desktops.CreateFails = true;

        var outcome = Service.Restore();

        // Only the first desktop is renamed. Restore stops after the one failed CreateDesktop call
        // and does not try "C".
        Assert.Equal((0, 1, false), (outcome.Created, outcome.Renamed, outcome.Skipped));
        Assert.Equal(1, _desktops.Calls.Count(c => c == "CreateDesktop"));
        Assert.Equal("A", _desktops[0].Name);
        // The saved names are cut down to the one desktop that exists.
        Assert.Equal(new[] { "A" }, _configuration.Settings.Desktops.Names);
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("nothing saved")]
    [InlineData("enumerate")]
    [InlineData("create")]
    public void Restore_is_skipped_without_touching_the_desktops(string why)
    {
        Saved("A", "B");
        switch (why)
        {
            case "disabled": _configuration.Settings.RestoreDesktopLayout = false; break;
            case "nothing saved": Saved(); break;
            // Desktops cannot be enumerated here.
            case "enumerate": _desktops.Capabilities = new() { CanCreateDesktop = true, CanRenameDesktop = true }; break;
            // Desktops cannot be created here.
            case "create": _desktops.Capabilities = new() { CanEnumerateDesktops = true, CanRenameDesktop = true }; break;
        }

        var outcome = Service.Restore();

        Assert.True(outcome.Skipped);
        Assert.Contains(why, outcome.Reason);
        // A skipped restore makes no call at all, not even to list the desktops.
        Assert.Empty(_desktops.Calls);
    }

    [Fact]
    public void Remember_saves_only_a_change()
    {
        _desktops.AddDesktop("Mail");

        Assert.True(Service.Remember());
        // The unnamed first desktop is saved as "".
        Assert.Equal(new[] { "", "Mail" }, Reloaded(_root).Settings.Desktops.Names);
        // Nothing has changed since the last save, so Remember returns false.
        Assert.False(Service.Remember());
    }
}
