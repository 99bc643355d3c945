/*
 * Tests the static DesktopRemoval helpers over three fake desktops: Work, Mail and one with no
 * name. CanRemove decides whether a desktop may go, Destination picks where its windows move, and
 * RulesUsing finds the rules whose Desktop action refers to it.
 */
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Desktops;

/// <summary>Removing a desktop: whether it may go, where its windows go, which rules point at it.</summary>
public sealed class DesktopRemovalTests
{
    private readonly List<VirtualDeskManager.Core.Models.VirtualDesktopInfo> _desktops = new FakeVirtualDesktopService("Work", "Mail", null).Desktops;

    [Theory]
    [InlineData(0, 2)]   // the first goes right
    [InlineData(1, 1)]
    public void Windows_go_to_the_left_neighbour_or_the_right_one_from_the_first(int removed, int destinationNumber)
    {
        // Numbers start at 1. Removing the first desktop sends its windows to number 2, and
        // removing the second sends them to number 1.
        Assert.Equal(destinationNumber, DesktopRemoval.Destination(_desktops, _desktops[removed].Id)?.Number);
    }

    [Fact]
    public void The_last_desktop_and_an_unknown_one_cannot_be_removed()
    {
        Assert.False(DesktopRemoval.CanRemove(_desktops.Take(1).ToList(), _desktops[0].Id));
        Assert.False(DesktopRemoval.CanRemove(_desktops, Guid.NewGuid()));
        Assert.Null(DesktopRemoval.Destination(_desktops, Guid.NewGuid()));
        Assert.True(DesktopRemoval.CanRemove(_desktops, _desktops[2].Id));
    }

    [Fact]
    public void Rules_naming_the_desktop_by_name_number_or_id_are_found()
    {
        WindowRule Rule(string? desktop) => new() { Name = desktop ?? "none", Actions = new WindowActions { Desktop = desktop } };
        // "mail" matches Mail regardless of case, "2" matches by number, and the Guid text matches
        // by id. "Work", "3" and a null desktop name other desktops or none.
        var rules = new[] { Rule("mail"), Rule("2"), Rule(_desktops[1].Id.ToString()), Rule("Work"), Rule("3"), Rule(null) };

        var found = DesktopRemoval.RulesUsing(rules, _desktops, _desktops[1].Id);

        // The rules come back in their given order.
        Assert.Equal(new[] { "mail", "2", _desktops[1].Id.ToString() }, found.Select(r => r.Name));
    }
}
