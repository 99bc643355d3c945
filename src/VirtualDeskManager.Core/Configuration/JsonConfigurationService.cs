/*
 * Loads settings, hotkeys and rules from three JSON files under Paths and writes them back,
 * recording problems as ConfigurationIssue entries instead of throwing. Load clears the issue list
 * and reads each file in turn. A missing file is created from the defaults. An empty or unreadable
 * file falls back to the defaults, or to no rules, and adds an issue. A newer schema version is
 * noted but still loaded. Saving replaces the in-memory snapshot and writes through WriteFile,
 * which goes through a temporary file and brackets the write with the optional History's
 * BeforeChange and AfterChange.
 */
namespace VirtualDeskManager.Core.Configuration;

using System.Text.Json;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

/// <summary>
/// Persists the user's configuration as small JSON files.
/// </summary>
public sealed class JsonConfigurationService : IConfigurationService
{
    /// <summary>
    /// Stamped on every written file; a loaded file with a higher version produces an issue but is
    /// still used.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Shared by reading and writing: camel-case names, case-insensitive matching, enums as strings
    /// and null properties left out, with comments and trailing commas tolerated so hand-edited
    /// files still parse.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy          = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive   = true,
        WriteIndented                 = true,
        DefaultIgnoreCondition        = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling           = JsonCommentHandling.Skip,
        AllowTrailingCommas           = true,
        Converters                    = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    // Commands that no longer exist. They are skipped rather than reported as errors so a settings
    // file written by an older build still loads.
    private static readonly HashSet<string> RetiredCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "SendClipboardToLinkedMachines", "ShowRemoteWindows", "ShowFiles",
    };

    private readonly IAppLogger _logger;
    /// <summary>
    /// Cleared at the start of each Load and added to by any later failed write; Issues returns
    /// this same list.
    /// </summary>
    private readonly List<ConfigurationIssue> _issues = [];

    public JsonConfigurationService(ConfigurationPaths? paths = null, IAppLogger? logger = null)
    {
        Paths   = paths ?? new ConfigurationPaths();
        _logger = logger ?? NullAppLogger.Instance;
    }

    public ConfigurationPaths Paths { get; }

    /// <summary>
    /// Records changes so they can be undone and redone. Null when history is unavailable.
    /// </summary>
    public IConfigurationHistory? History { get; set; }

    public AppSettings Settings { get; private set; } = DefaultConfiguration.CreateSettings();
    public IReadOnlyList<HotkeyDefinition> Hotkeys { get; private set; } = [];
    public IReadOnlyList<WindowRule> Rules { get; private set; } = [];
    public IReadOnlyList<ConfigurationIssue> Issues => _issues;

    public event EventHandler? Reloaded;

    public void Load()
    {
        _issues.Clear();
        // A failure here is only recorded, and loading continues so that each read reports its own
        // errors.
        try { Paths.EnsureCreated(); }
        catch (Exception ex) { AddIssue(Paths.Root, "The configuration folder could not be created: " + ex.Message); }

        Settings = LoadSettings();
        Hotkeys  = LoadHotkeys();
        Rules    = LoadRules();

        _logger.Info("ConfigurationLoaded",
            ("Directory", Paths.Root), ("Hotkeys", Hotkeys.Count), ("Rules", Rules.Count), ("Issues", _issues.Count));
    }

    /// <summary>
    /// Unlike Load, also raises Reloaded, after all three lists have been replaced.
    /// </summary>
    public void Reload()
    {
        Load();
        Reloaded?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings LoadSettings()
    {
        var loaded = ReadFile<AppSettings>(Paths.Settings, out var missing);
        // Only a missing settings file is created from the defaults; an empty or invalid one gets
        // defaults in memory but is not overwritten.
        if (missing)
        {
            var created = DefaultConfiguration.CreateSettings();
            WriteFile(Paths.Settings, created);
            return created;
        }
        if (loaded is null)
        {
            return DefaultConfiguration.CreateSettings();
        }
        if (loaded.SchemaVersion > CurrentSchemaVersion)
        {
            AddIssue(Paths.Settings, $"settings.json declares schema {loaded.SchemaVersion} but this build " +
                $"understands {CurrentSchemaVersion}. Unknown values are ignored.");
        }
        // Ensures Logging is never null on the returned settings, whatever the file contained.
        loaded.Logging ??= new LoggingSettings();

        return loaded;
    }

    private IReadOnlyList<HotkeyDefinition> LoadHotkeys()
    {
        var file = ReadFile<HotkeysFile>(Paths.Hotkeys, out var missing);
        if (missing)
        {
            var created = DefaultConfiguration.CreateHotkeys();
            WriteHotkeys(created);
            return created;
        }
        if (file is null)
        {
            return DefaultConfiguration.CreateHotkeys();
        }
        if (file.SchemaVersion > CurrentSchemaVersion)
        {
            AddIssue(Paths.Hotkeys, $"hotkeys.json declares an unknown schema version ({file.SchemaVersion}).");
        }

        var definitions = new List<HotkeyDefinition>();
        // Ids are compared case-insensitively, so "Next" and "next" count as duplicates and the
        // later one is dropped with an issue.
        var seen        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in file.Hotkeys)
        {
            // Retired command names are dropped before mapping, so they produce no issue.
            if (RetiredCommands.Contains(entry.Command.Type))
            {
                continue;
            }
            // An entry the mapper rejects is skipped, recording its problem text or a generic
            // message when it gives none.
            var definition = ConfigurationMapper.ToDefinition(entry, out var problem);
            if (definition is null)
            {
                AddIssue(Paths.Hotkeys, problem ?? "Invalid hotkey entry.");
                continue;
            }
            if (!seen.Add(definition.Id))
            {
                AddIssue(Paths.Hotkeys, $"Duplicated hotkey id '{definition.Id}'; only the first one is used.");
                continue;
            }
            definitions.Add(definition);
        }
        return definitions;
    }

    private IReadOnlyList<WindowRule> LoadRules()
    {
        var file = ReadFile<RulesFile>(Paths.Rules, out var missing);
        if (missing)
        {
            var created = DefaultConfiguration.CreateRules();
            WriteRules(created);
            return created;
        }
        if (file is null)
        {
            // An unreadable rules file yields no rules rather than the default ones, unlike
            // settings and hotkeys.
            return [];
        }
        if (file.SchemaVersion > CurrentSchemaVersion)
        {
            AddIssue(Paths.Rules, $"rules.json declares an unknown schema version ({file.SchemaVersion}).");
        }
        var rules = new List<WindowRule>();
        foreach (var rule in file.Rules)
        {
            // Missing ids and names are filled in on the loaded objects; these repairs stay in
            // memory and reach disk only when the rules are next saved.
            if (rule.Id == Guid.Empty)
            {
                rule.Id = Guid.NewGuid();
            }
            if (string.IsNullOrWhiteSpace(rule.Name))
            {
                rule.Name = rule.Match.Describe();
            }
            // Rules without criteria or actions are still kept and are only reported.
            if (!rule.Match.HasAnyCriteria)
            {
                AddIssue(Paths.Rules, $"Rule '{rule.Name}' has no criteria and will never match.");
            }
            if (!rule.Actions.HasAny)
            {
                AddIssue(Paths.Rules, $"Rule '{rule.Name}' has no actions.");
            }
            rules.Add(rule);
        }
        return rules;
    }

    public void SaveSettings() => WriteFile(Paths.Settings, Settings);

    public void SaveRules(IEnumerable<WindowRule> rules)
    {
        // The sequence is materialised once, so the snapshot and the written file hold the same
        // entries even if the sequence is lazy.
        var list = rules.ToList();
        Rules = list;   // keep the returned snapshot in step with what was written
        WriteRules(list);
    }

    public void SaveHotkeys(IEnumerable<HotkeyDefinition> hotkeys)
    {
        var list = hotkeys.ToList();
        Hotkeys = list;
        WriteHotkeys(list);
    }

    private void WriteRules(IEnumerable<WindowRule> rules) =>
        WriteFile(Paths.Rules, new RulesFile { SchemaVersion = CurrentSchemaVersion, Rules = rules.ToList() });

    /// <summary>
    /// Converts each definition back to its file form with ConfigurationMapper.ToFile, the reverse
    /// of the mapping used when loading.
    /// </summary>
    private void WriteHotkeys(IEnumerable<HotkeyDefinition> hotkeys) => WriteFile(Paths.Hotkeys, new HotkeysFile
    {
        SchemaVersion = CurrentSchemaVersion,
        Hotkeys = hotkeys.Select(ConfigurationMapper.ToFile).ToList(),
    });

    /// <summary>
    /// Sets missing only when the file does not exist, so callers can tell "create the defaults"
    /// from "fall back without writing". Empty, invalid or unreadable files return null with
    /// missing false and an issue recorded. A file holding just the JSON literal null also returns
    /// null, but without an issue.
    /// </summary>
    private T? ReadFile<T>(string path, out bool missing) where T : class
    {
        missing = false;
        try
        {
            if (!File.Exists(path))
            {
                missing = true;
                return null;
            }
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
            {
                AddIssue(path, "The file is empty; the defaults are used.");
                return null;
            }
            return JsonSerializer.Deserialize<T>(text, SerializerOptions);
        }
        catch (JsonException ex)
        {
            AddIssue(path, "Invalid JSON: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            AddIssue(path, "The file could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Exceptions never leave this method; a failed write becomes an issue.
    /// </summary>
    private void WriteFile<T>(string path, T value)
    {
        var changing = false;
        try
        {
            Paths.EnsureCreated();
            History?.BeforeChange();
            // Set only after BeforeChange returns, so AfterChange is called only for a change that
            // was opened.
            changing = true;
            var json = JsonSerializer.Serialize(value, SerializerOptions);
            // Writing a temporary file and then moving it over the target means that a write
            // failing part way leaves the existing file in place rather than a partly written one.
            var temp = path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, path, overwrite: true);
            _logger.Debug("ConfigurationSaved", ("File", Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            AddIssue(path, "The file could not be written: " + ex.Message);
        }
        finally
        {
            // A failed write is reported as an issue and still closes the history entry that
            // BeforeChange opened.
            if (changing)
            {
                History?.AfterChange();
            }
        }
    }

    private void AddIssue(string path, string message)
    {
        // Only the file name is stored, so an issue reads the same whatever the configuration
        // folder is.
        _issues.Add(new ConfigurationIssue(Path.GetFileName(path), message));
        _logger.Warn("ConfigurationInvalid", message, ("File", Path.GetFileName(path)));
    }
}
