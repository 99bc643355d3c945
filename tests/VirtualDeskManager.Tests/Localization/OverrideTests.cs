/*
 * Checks that English files in an override folder, set on the service after it is created, replace
 * embedded texts for English. They also fill in keys that another language's override lacks.
 */
using VirtualDeskManager.Core.Localization;
using Xunit;

namespace VirtualDeskManager.Tests.Localization;

/// <summary>User files in the override folder, set after start-up as AppHost sets it.</summary>
public sealed class OverrideTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vdm-lang-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void An_english_override_applies_to_english_and_behind_other_languages()
    {
        File.WriteAllText(Path.Combine(_folder, "en.json"), """{ "Test.Override": "Mine", "Test.Both": "English" }""");
        File.WriteAllText(Path.Combine(_folder, "fr.json"), """{ "Test.Both": "Français" }""");
        var localization = new LocalizationService();
        // Without an override, the unknown key comes back as itself.
        Assert.Equal("Test.Override", localization.Get("Test.Override"));

        localization.OverrideDirectory = _folder;
        localization.Use("en");

        Assert.Equal("Mine", localization.Get("Test.Override"));
        Assert.Equal("English", localization.Get("Test.Both"));

        localization.Use("fr");

        // fr.json has no Test.Override, so the English override answers it.
        Assert.Equal("Mine", localization.Get("Test.Override"));
        Assert.Equal("Français", localization.Get("Test.Both"));
    }
}
