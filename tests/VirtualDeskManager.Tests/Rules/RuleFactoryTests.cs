using System.Text.Json;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using Xunit;

namespace VirtualDeskManager.Tests.Rules;

/// <summary>Merging the actions of a remembered window into an application's rule.</summary>
public sealed class RuleFactoryTests
{
    [Fact]
    public void Merge_copies_every_action_set_and_keeps_the_rest()
    {
        var extra = new WindowActions
        {
            Desktop = "Mail",
            AlwaysOnTop = true,
            PinWindow = false,
            PinApplication = true,
            Monitor = 1,
            Maximized = false,
            Bounds = new WindowBounds(10, 20, 300, 400),
            ReuseExistingWindow = true,
            NewInstance = false,
        };
        var target = new WindowActions();

        RuleFactory.Merge(target, extra);

        // Compared whole, so an action added later and left out of Merge shows up here.
        Assert.Equal(JsonSerializer.Serialize(extra), JsonSerializer.Serialize(target));

        var kept = new WindowActions { ReuseExistingWindow = false, NewInstance = true, Desktop = "Work" };
        RuleFactory.Merge(kept, new WindowActions { Monitor = 2 });
        Assert.Equal((false, true, "Work", 2), (kept.ReuseExistingWindow, kept.NewInstance, kept.Desktop, kept.Monitor));
    }
}
