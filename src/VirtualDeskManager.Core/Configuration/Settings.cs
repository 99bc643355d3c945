using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.Core.Configuration;

/// <summary>
/// Local logging.
/// </summary>
/// <remarks>
/// On by default. What to log and what not is the user's, which is why
/// the level is here rather than in code.
/// </remarks>
public sealed class LoggingSettings
{
    public bool Enabled { get; set; } = true;

    public LogLevel Level { get; set; } = LogLevel.Information;
}

/// <summary>
/// Backups.
/// </summary>
/// <remarks>
/// Off for the cloud: a configuration holds every rule and every
/// hotkey, and copying that somewhere is the user's decision. The
/// history is on, because it makes the common mistakes free - a bad
/// import, a deleted hotkey.
/// </remarks>
public sealed class BackupSettings
{
    public bool CopyToCloud { get; set; }

    public bool AutomaticHistory { get; set; } = true;

    public int HistoryLimit { get; set; } = 20;

    /// <summary>
    /// Where cloud copies go.
    /// </summary>
    public string CloudFolder { get; set; } = "";
}

/// <summary>
/// Everything the user can change, in one place.
/// </summary>
/// <remarks>
/// The file is plain JSON so it can be edited, copied between machines
/// or put under version control.
/// </remarks>
public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Whether Windows starts Virtual Desktop Manager at login.
    /// </summary>
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Whether the window itself uses the dark palette.
    /// </summary>
    public bool VdeskDark { get; set; }

    /// <summary>
    /// What the left and right keys do in the desktop grid.
    /// </summary>
    public DesktopNavigationMode DesktopNavigation { get; set; }

    /// <summary>
    /// Whether the win+ctrl+1..9 hotkeys have been added to an existing
    /// installation. They are added once, so that choosing to remove
    /// one is not undone on the next start.
    /// </summary>
    public bool NumberedDesktopHotkeysAdded { get; set; }

    /// <summary>
    /// Whether the task view hotkeys have been added.
    /// Added once, for the same reason as the others.
    /// </summary>
    public bool TaskViewHotkeysAdded { get; set; }

    /// <summary>
    /// Whether win+ctrl+space is bound to the desktop grid.
    /// Added once, for the same reason as the others.
    /// </summary>
    public bool DesktopGridHotkeyAdded { get; set; }

    /// <summary>
    /// Whether win+space is bound to the drop-down console.
    /// Added once, for the same reason as the others.
    /// </summary>
    public bool DropDownConsoleHotkeyAdded { get; set; }

    /// <summary>
    /// Whether win+` is bound to the console's pin.
    /// Added once, for the same reason as the others.
    /// </summary>
    public bool DropDownConsolePinHotkeyAdded { get; set; }

    public bool StartMinimized { get; set; } = true;

    public bool ShowTrayIcon { get; set; } = true;

    /// <summary>
    /// Whether the view follows a moved window to its new desktop.
    /// </summary>
    /// <remarks>
    /// On by default, because the window is about to be invisible on
    /// the current desktop; one setting turns it off.
    /// </remarks>
    public bool FollowMovedWindow { get; set; } = true;

    /// <summary>
    /// Whether following a move made by a window rule is asked first.
    /// </summary>
    /// <remarks>
    /// Following a drag is what the user asked for, following a rule
    /// they wrote is not.
    /// </remarks>
    public bool AskToFollowRuleMoves { get; set; } = true;

    public bool ApplyRulesOnStartup { get; set; } = true;

    /// <summary>
    /// Whether the desktops are made back to the ones that were there
    /// last time the app ran.
    /// </summary>
    /// <remarks>
    /// On by default, because win+ctrl+2 should work at the next login
    /// and the user should not have to open this window to make it so.
    /// </remarks>
    public bool RestoreDesktopLayout { get; set; } = true;

    /// <summary>
    /// The desktops there were last time the app ran.
    /// </summary>
    public DesktopLayout Desktops { get; set; } = new();

    /// <summary>
    /// The drop-down console's size, position and animation.
    /// </summary>
    public DropDownConsoleSettings DropDownConsole { get; set; } = new();

    /// <summary>
    /// Whether the tray shows the current desktop.
    /// </summary>
    public bool ShowDesktopInTray { get; set; } = true;

    /// <summary>
    /// Whether every window carries its desktop's button in its title bar.
    /// </summary>
    public bool ShowTitleBarButton { get; set; } = true;

    public TitleBarButtonSettings TitleBarButton { get; set; } = new();

    public int TitleBarButtonOffset { get; set; }

    public TaskbarBadgeSettings TaskbarBadges { get; set; } = new();

    public UpdateSettings Updates { get; set; } = new();

    /// <summary>"auto", or a language code.</summary>
    public string Language { get; set; } = "auto";

    public BackupSettings Backup { get; set; } = new();

    /// <summary>
    /// Whether the reserved combinations (win+left/right,
    /// win+ctrl+left/right, win+D) are taken from Windows defaults.
    /// </summary>
    /// <remarks>
    /// On by default. Turning it off releases the combinations instead.
    /// </remarks>
    public bool InterceptReservedHotkeys { get; set; } = true;

    public WindowLayoutSettings WindowLayout { get; set; } = new();

    public ZoneSettings Zones { get; set; } = new();

    public LoggingSettings Logging { get; set; } = new();
}

/// <summary>
/// What a hotkey does, as it is written in the JSON file.
/// </summary>
public sealed class HotkeyEntryFile
{
    public string Id { get; set; } = "";

    public List<string> Modifiers { get; set; } = [];

    public string Key { get; set; } = "";

    public bool Enabled { get; set; } = true;

    public CommandFile Command { get; set; } = new();

    /// <summary>
    /// The alternate combination, modifiers named as in
    /// <see cref="Modifiers"/>; the key as in <see cref="Key"/>.
    /// </summary>
    public List<string>? AlternateModifiers { get; set; }

    public string? AlternateKey { get; set; }

    /// <summary>
    /// Whether holding the combination repeats the command.
    /// </summary>
    public bool AllowRepeat { get; set; }
}

public sealed class CommandFile
{
    public string Type { get; set; } = "";

    public Dictionary<string, string>? Parameters { get; set; }
}

/// <summary>
/// The hotkeys file.
/// </summary>
public sealed class HotkeysFile
{
    public int SchemaVersion { get; set; } = 1;

    public List<HotkeyEntryFile> Hotkeys { get; set; } = [];
}

public sealed class RulesFile
{
    public int SchemaVersion { get; set; } = 1;

    public List<WindowRule> Rules { get; set; } = [];
}

/// <summary>
/// One problem found while loading, with the place it was found.
/// </summary>
public sealed record ConfigurationIssue(string File, string Message);

/// <summary>
/// Conversion between the JSON files and the models.
/// </summary>
/// <remarks>
/// The JSON deserializer fills the plain file type; everything the rest
/// of the program uses is the model in its own layer.
/// </remarks>
public static class ConfigurationMapper
{
    public static HotkeyDefinition? ToDefinition(HotkeyEntryFile entry, out string? error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(entry.Id))
        {
            error = "A hotkey without an id was ignored.";
            return null;
        }

        // Parsing is case-insensitive, and a key that parses to None is refused like an unknown
        // one.
        if (!Enum.TryParse(entry.Key, ignoreCase: true, out HotkeyKey key) || key == HotkeyKey.None)
        {
            error = $"Hotkey '{entry.Id}': unknown key '{entry.Key}'.";
            return null;
        }

        if (!TryParseModifiers(entry.Modifiers, entry.Id, out var modifiers, out error))
        {
            return null;
        }

        var alternateKey = HotkeyKey.None;
        var alternateModifiers = HotkeyModifiers.None;
        // The alternate combination is optional; without a key its modifiers are not read at all
        // and both stay None.
        if (!string.IsNullOrWhiteSpace(entry.AlternateKey))
        {
            if (!Enum.TryParse(entry.AlternateKey, ignoreCase: true, out alternateKey) || alternateKey == HotkeyKey.None)
            {
                error = $"Hotkey '{entry.Id}': unknown second key '{entry.AlternateKey}'.";
                return null;
            }

            if (!TryParseModifiers(entry.AlternateModifiers, entry.Id, out alternateModifiers, out error))
            {
                return null;
            }
        }

        // The command type follows the same rule as the key: unknown or None makes the whole entry
        // rejected.
        if (!Enum.TryParse(entry.Command.Type, ignoreCase: true, out CommandType commandType) || commandType == CommandType.None)
        {
            error = $"Hotkey '{entry.Id}': unknown command '{entry.Command.Type}'.";
            return null;
        }

        var definition = new HotkeyDefinition
        {
            Id = entry.Id,
            Modifiers = modifiers,
            Key = key,
            AlternateModifiers = alternateModifiers,
            AlternateKey = alternateKey,
            Enabled = entry.Enabled,
            AllowRepeat = entry.AllowRepeat,
            Command = new CommandDefinition(commandType)
            {
                Parameters = entry.Command.Parameters ?? new Dictionary<string, string>(),
            },
        };

        // Checked last, on the finished model, so the rule about required modifiers lives in one
        // place.
        if (!definition.IsValid)
        {
            error = $"Hotkey '{entry.Id}': at least one of Ctrl, Alt or Shift is required.";
            return null;
        }

        return definition;
    }

    private static bool TryParseModifiers(
        List<string>? names,
        string hotkeyId,
        out HotkeyModifiers modifiers,
        out string? error)
    {
        modifiers = HotkeyModifiers.None;
        error = null;

        // A missing list means no modifiers rather than an error.
        foreach (var name in names ?? Enumerable.Empty<string>())
        {
            HotkeyModifiers flag;
            // Names are trimmed and case-insensitive, and Ctrl and Win have long and short
            // spellings.
            switch (name.Trim().ToUpperInvariant())
            {
                case "CTRL":
                case "CONTROL": flag = HotkeyModifiers.Control; break;
                case "ALT": flag = HotkeyModifiers.Alt; break;
                case "SHIFT": flag = HotkeyModifiers.Shift; break;
                case "WIN":
                case "WINDOWS": flag = HotkeyModifiers.Windows; break;
                default: flag = HotkeyModifiers.None; break;
            }

            if (flag == HotkeyModifiers.None)
            {
                error = $"Hotkey '{hotkeyId}': unknown modifier '{name}'.";
                return false;
            }

            // Flags are OR-ed, so a repeated name has no further effect.
            modifiers |= flag;
        }

        return true;
    }

    /// <summary>
    /// Written in a fixed order and with the long names, which TryParseModifiers reads back to the
    /// same flags.
    /// </summary>
    private static List<string> ModifierNames(HotkeyModifiers modifiers)
    {
        var names = new List<string>();
        if (modifiers.HasFlag(HotkeyModifiers.Control)) names.Add("Control");
        if (modifiers.HasFlag(HotkeyModifiers.Alt)) names.Add("Alt");
        if (modifiers.HasFlag(HotkeyModifiers.Shift)) names.Add("Shift");
        if (modifiers.HasFlag(HotkeyModifiers.Windows)) names.Add("Windows");
        return names;
    }

    public static HotkeyEntryFile ToFile(HotkeyDefinition definition) => new()
    {
        Id = definition.Id,
        Modifiers = ModifierNames(definition.Modifiers),
        Key = definition.Key.ToString(),
        AlternateModifiers = definition.HasAlternate ? ModifierNames(definition.AlternateModifiers) : null,
        AlternateKey = definition.HasAlternate ? definition.AlternateKey.ToString() : null,
        Enabled = definition.Enabled,
        AllowRepeat = definition.AllowRepeat,
        Command = new CommandFile
        {
            Type = definition.Command.Type.ToString(),
            Parameters = definition.Command.Parameters.Count == 0 ? null : definition.Command.Parameters,
        },
    };
}

/// <summary>
/// Where the configuration files live.
/// </summary>
/// <remarks>
/// Another root can be given, which is why the paths are a type rather
/// than constants spread through the program.
/// </remarks>
public sealed class ConfigurationPaths(string? rootDirectory = null)
{
    public const string ApplicationFolderName = "VirtualDeskManager";

    /// <summary>
    /// Without a given root the files live under the user's local application data, in a folder of
    /// the application's name.
    /// </summary>
    public string Root { get; } = rootDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationFolderName);

    public string Settings => Path.Combine(Root, "settings.json");

    public string Hotkeys => Path.Combine(Root, "hotkeys.json");

    public string Rules => Path.Combine(Root, "rules.json");

    public string Layouts => Path.Combine(Root, "layouts.json");

    public string Logs => Path.Combine(Root, "logs");

    public string Languages => Path.Combine(Root, "lang");

    /// <summary>The local history of configuration copies.</summary>
    public string Backups => Path.Combine(Root, "backups");

    /// <summary>
    /// CreateDirectory succeeds when the folder is already there, so this can be called at every
    /// start.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        // Creating the logs folder also creates the root, but the root is created on its own line
        // too for clarity of order.
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Backups);
    }
}
