/*
 * Tests JsonConfigurationService in a temporary folder that is new for each test instance. Load
 * reads settings.json, hotkeys.json and rules.json, or creates them from DefaultConfiguration, and
 * exposes Settings, Hotkeys, Rules and Issues. Each issue names its file. A file that cannot be
 * read is reported and left as written, and its defaults are used instead. Bad entries inside a
 * file are reported one at a time. Results are compared through JSON text or Describe strings, so
 * content is compared rather than references.
 */
using System.Text.Json;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Core.Zones;
using Xunit;

namespace VirtualDeskManager.Tests.Configuration;

/// <summary>Configuration load and save in a temporary folder, as AppHost loads it at start.</summary>
public sealed class JsonConfigurationServiceTests : IDisposable
{
    /// <summary>
    /// The "N" Guid format makes a folder name with no dashes, unique to this test instance.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vdm-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The Exists check keeps Dispose from throwing when no test step created the folder.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Each call builds a new service over the same folder, so a second Load reads what the first
    /// one wrote, as a restart would.
    /// </summary>
    private JsonConfigurationService Load()
    {
        var configuration = new JsonConfigurationService(new ConfigurationPaths(_root));
        configuration.Load();
        return configuration;
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Adds Enabled and AllowRepeat to ToString, whose format ("id: keys -&gt; command") does not
    /// show them.
    /// </summary>
    private static IEnumerable<string> Describe(IEnumerable<HotkeyDefinition> hotkeys) =>
        hotkeys.Select(h => $"{h} {h.Enabled} {h.AllowRepeat}");

    private string Write(string file, string text)
    {
        // The folder is created here because Write runs before any Load.
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, file);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void An_empty_folder_gets_the_default_files_which_read_back_the_same()
    {
        var first = Load();

        // The file name is passed as the assertion message, so a failure names the missing file.
        Assert.All(new[] { "settings.json", "hotkeys.json", "rules.json" }, file => Assert.True(File.Exists(Path.Combine(_root, file)), file));
        Assert.Empty(first.Issues);
        Assert.Equal(Json(DefaultConfiguration.CreateSettings()), Json(first.Settings));
        Assert.Equal(Describe(DefaultConfiguration.CreateHotkeys()), Describe(first.Hotkeys));
        Assert.Empty(first.Rules);

        // A second Load reads back the files the first one created. Equal results show that the
        // defaults survive a save and a load.
        var second = Load();
        Assert.Empty(second.Issues);
        Assert.Equal(Json(first.Settings), Json(second.Settings));
        Assert.Equal(Describe(first.Hotkeys), Describe(second.Hotkeys));
    }

    [Fact]
    public void Saved_settings_hotkeys_and_rules_reload_equal()
    {
        var configuration = Load();
        configuration.Settings.Language = "es";
        configuration.Settings.FollowMovedWindow = false;
        configuration.Settings.DropDownConsole.Shell = ConsoleShell.Custom;
        configuration.Settings.Zones.Monitors.Add(new MonitorZoneSettings { Monitor = 2, Template = ZoneTemplate.PriorityRight, Count = 4, Gap = 8 });
        // Settings, hotkeys and rules are saved by separate calls. SaveHotkeys and SaveRules take
        // the new lists.
        configuration.SaveSettings();
        var hotkey = new HotkeyDefinition
        {
            Id = "move-3", Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift, Key = HotkeyKey.D3,
            AlternateModifiers = HotkeyModifiers.Alt, AlternateKey = HotkeyKey.PgDn, AllowRepeat = true, Enabled = false,
            Command = new CommandDefinition(CommandType.MoveWindowToDesktop) { Parameters = { ["number"] = "3" } },
        };
        configuration.SaveHotkeys([hotkey]);
        var rule = new WindowRule
        {
            Name = "code", Priority = 3, Match = new WindowMatcher { ProcessName = "code", TitleRegex = "x+" },
            Actions = new WindowActions { Desktop = "Work", Bounds = new WindowBounds(1, 2, 3, 4), PinApplication = false },
        };
        configuration.SaveRules([rule]);

        var reloaded = Load();

        Assert.Empty(reloaded.Issues);
        Assert.Equal(Json(configuration.Settings), Json(reloaded.Settings));
        Assert.Equal(Describe([hotkey]), Describe(reloaded.Hotkeys));
        Assert.Equal(Json(rule), Json(Assert.Single(reloaded.Rules)));
    }

    [Theory]
    [InlineData("settings.json", "{ \"language\": ")]
    [InlineData("settings.json", "   ")]
    [InlineData("hotkeys.json", "[1, 2]")]
    [InlineData("rules.json", "{ broken")]
    public void A_broken_file_is_reported_kept_as_written_and_replaced_by_its_fallback(string file, string text)
    {
        var path = Write(file, text);

        var configuration = Load();

        // Exactly one issue, for the broken file. The other two files are missing, so they are
        // created without issue.
        Assert.Equal(file, Assert.Single(configuration.Issues).File);
        // The broken text is still on disk, so the fallback defaults never overwrite what the user
        // wrote.
        Assert.Equal(text, File.ReadAllText(path));
        Assert.Equal(Json(DefaultConfiguration.CreateSettings()), Json(configuration.Settings));
        Assert.Equal(Describe(DefaultConfiguration.CreateHotkeys()), Describe(configuration.Hotkeys));
        Assert.Empty(configuration.Rules);
    }

    [Fact]
    public void Bad_hotkey_entries_are_reported_one_by_one_and_retired_commands_dropped_silently()
    {
        // Names and values are matched regardless of case ("ctrl", "WIN", "d2",
        // "switchToDesktop"). The six reported entries are a duplicate id that differs only in
        // case, an unknown key, an unknown command, the None command, an unknown modifier and an
        // empty id. The retired ShowFiles command is dropped with no issue.
        Write("hotkeys.json", """
            { "hotkeys": [
              { "id": "ok", "modifiers": ["ctrl", "WIN"], "key": "d2", "command": { "type": "switchToDesktop", "parameters": { "number": "2" } } },
              { "id": "OK", "modifiers": ["Alt"], "key": "A", "command": { "type": "ToggleAlwaysOnTop" } },
              { "id": "no-key", "key": "Banana", "command": { "type": "ToggleAlwaysOnTop" } },
              { "id": "no-command", "key": "A", "command": { "type": "Dance" } },
              { "id": "none", "key": "A", "command": { "type": "None" } },
              { "id": "no-modifier", "modifiers": ["Hyper"], "key": "A", "command": { "type": "ToggleAlwaysOnTop" } },
              { "id": "", "key": "A", "command": { "type": "ToggleAlwaysOnTop" } },
              { "id": "old", "key": "A", "command": { "type": "ShowFiles" } }
            ] }
            """);

        var configuration = Load();

        var hotkey = Assert.Single(configuration.Hotkeys);
        Assert.Equal("ok: Ctrl + Win + 2 -> SwitchToDesktop(number=2)", hotkey.ToString());
        // Six issues, one for each rejected entry. The entry for the retired command adds none.
        Assert.Equal(6, configuration.Issues.Count);
        Assert.All(configuration.Issues, issue => Assert.Equal("hotkeys.json", issue.File));
    }

    [Fact]
    public void Rules_without_criteria_or_actions_are_reported_and_a_rule_without_id_or_name_gets_them()
    {
        // The first rule has no id and no name. The second has an empty match and empty actions.
        Write("rules.json", """
            { "rules": [
              { "match": { "processName": "code" }, "actions": { "alwaysOnTop": true } },
              { "name": "nothing", "match": { }, "actions": { } }
            ] }
            """);

        var configuration = Load();

        // Both rules are kept: problems with a rule are reported but do not drop it.
        Assert.Equal(2, configuration.Rules.Count);
        Assert.NotEqual(Guid.Empty, configuration.Rules[0].Id);
        // The missing name is built from the criteria, so processName "code" gives "process=code".
        Assert.Equal("process=code", configuration.Rules[0].Name);
        // Only the second rule causes issues: one because it has no criteria and one because it
        // has no actions, in that order.
        Assert.Equal(new[] { "Rule 'nothing' has no criteria and will never match.", "Rule 'nothing' has no actions." },
            configuration.Issues.Select(i => i.Message));
    }

    [Fact]
    public void A_newer_schema_is_reported_but_still_read()
    {
        // Schema version 9 is newer than the reader, and the logging section is null.
        Write("settings.json", """{ "schemaVersion": 9, "language": "fr", "logging": null }""");

        var configuration = Load();

        Assert.Equal("fr", configuration.Settings.Language);
        Assert.Equal("settings.json", Assert.Single(configuration.Issues).File);
        // A null logging section is replaced by a non-null one instead of staying null.
        Assert.NotNull(configuration.Settings.Logging);
    }
}
