/*
 * Checks the embedded language catalogs through LocalizationService. Each translation must carry
 * exactly the English keys with the same numbered placeholders. Every key the code builds from
 * enum member names or capability names must have English text.
 */
using System.Text.RegularExpressions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;
using Xunit;

namespace VirtualDeskManager.Tests.Localization;

/// <summary>The ten embedded catalogs, read through the service that serves them.</summary>
public sealed class CatalogTests
{
    private static readonly LocalizationService Service = new();

    /// <summary>
    /// One theory case for each available language other than the fallback.
    /// </summary>
    public static TheoryData<string> Translations =>
        new(Service.AvailableLanguages.Select(l => l.Code).Where(c => c != LocalizationService.FallbackCode));

    [Theory]
    [MemberData(nameof(Translations))]
    public void A_translation_holds_exactly_the_english_keys_with_the_same_placeholders(string code)
    {
        var english = Service.GetCatalog(LocalizationService.FallbackCode);
        var translated = Service.GetCatalog(code);

        // A catalog that fails to parse comes back empty, so this also catches broken JSON.
        Assert.NotEmpty(english);
        // Sorting both key lists ordinally makes this a set comparison, catching keys that are
        // missing from or extra in the translation.
        Assert.Equal(english.Keys.Order(StringComparer.Ordinal), translated.Keys.Order(StringComparer.Ordinal));
        var mismatched = english.Keys
            .Where(key => translated[key].Length == 0 || Placeholders(english[key]) != Placeholders(translated[key]))
            .ToList();
        Assert.Empty(mismatched);
    }

    [Fact]
    public void Every_key_built_from_a_member_name_has_an_english_text()
    {
        var english = Service.GetCatalog(LocalizationService.FallbackCode);
        // None is skipped for commands; every status, validation issue and zone template gets a
        // key, plus each capability name.
        var keys = Enum.GetValues<CommandType>().Where(c => c != CommandType.None).Select(c => "Command." + c)
            .Concat(Enum.GetValues<OperationStatus>().Select(s => "Status." + s))
            .Concat(Enum.GetValues<ValidationIssue>().Select(i => "Validation." + i))
            .Concat(Enum.GetValues<ZoneTemplate>().Select(t => "Zone." + t))
            .Concat(new VirtualDesktopCapabilities().Describe().Select(c => c.Name));

        var missing = keys.Where(key => !english.TryGetValue(key, out var text) || text.Length == 0).ToList();

        Assert.Empty(missing);
    }

    /// <summary>
    /// Collects the distinct placeholders in ordinal order, so "{1} of {0} ({0})" gives "{0},{1}"
    /// and word order may differ between languages.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().Order(StringComparer.Ordinal));
}
