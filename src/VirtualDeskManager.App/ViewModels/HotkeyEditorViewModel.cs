/*
 * Backs a form that creates or edits one hotkey definition, plus a language picker entry. The
 * constructor seeds the fields from an existing definition, or from a default with Control and
 * Windows modifiers that switches one desktop right. Capture and ClearAlternate change the two
 * shortcuts, and each change runs Refresh, which looks for conflicts with the other definitions,
 * recomputes warnings and raises notifications. A conflict blocks CanSave until ConfirmOverwrite
 * is called, and any later shortcut change cancels that confirmation. TryBuild validates the
 * assembled definition and records which definitions a confirmed overwrite displaces.
 */
using System.Collections.ObjectModel;
using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.ViewModels;

public sealed class HotkeyEditorViewModel : ObservableObject
{
    /// <summary>
    /// Every definition except the one being edited, matched by reference, so an edited hotkey
    /// never conflicts with itself; for a new one nothing is excluded.
    /// </summary>
    private readonly IReadOnlyList<HotkeyDefinition> _others;
    private string _id;
    private HotkeyCombination _primary;
    private HotkeyCombination _alternate;
    private bool _enabled;
    private CommandChoice _command;
    private int _desktopNumber = 1;
    /// <summary>What the edited definition carries that the form does not show.</summary>
    private readonly HotkeyDefinition _source;
    private string _error = "";

    public ObservableCollection<CommandChoice> Commands { get; } = new();
    /// <summary>
    /// Filled only by a successful TryBuild after a confirmed overwrite; Capture and ClearAlternate
    /// empty it again.
    /// </summary>
    public IReadOnlyList<HotkeyDefinition> Displaced { get; private set; } = [];
    public string Warning { get; private set; } = "";

    public HotkeyEditorViewModel(HotkeyDefinition? existing, IReadOnlyList<HotkeyDefinition> all)
    {
        IsNew = existing is null;
        _others = all.Where(h => !ReferenceEquals(h, existing)).ToList();

        foreach (var type in Enum.GetValues<CommandType>())
        {
            // None is never offered as a choice.
            if (type == CommandType.None)
            {
                continue;
            }

            Commands.Add(new CommandChoice(type));
        }

        var source = existing ?? new HotkeyDefinition
        {
            Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Windows,
            Command = new CommandDefinition(CommandType.SwitchDesktopRight),
        };

        _source = source;
        _id = source.Id;
        _primary = source.Primary;
        _alternate = source.Alternate;
        _enabled = source.Enabled;
        // The source's command type must be one of the listed choices, or First throws; a source
        // whose command is None has no match.
        _command = Commands.First(c => c.Type == source.Command.Type);

        if (source.Command.TryGetInt("number", out var number))
        {
            _desktopNumber = number;
        }

        // Only new definitions get a suggested id; edits keep their stored id.
        if (IsNew)
        {
            _id = ConfigurationValidator.SuggestHotkeyId(_command.Type, _others);
        }

        Refresh();
    }

    public bool IsNew { get; }
    public string Title => Loc.Get(IsNew ? "HotkeyEditor.TitleNew" : "HotkeyEditor.TitleEdit");

    public string Id
    {
        get => _id;
        set => Set(ref _id, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public CommandChoice Command
    {
        get => _command;
        set
        {
            // When Set returns false, neither the dependent notification nor the id suggestion
            // runs.
            if (!Set(ref _command, value))
            {
                return;
            }

            Raise(nameof(NeedsDesktopNumber));

            // For new definitions each command change replaces the id with a fresh suggestion,
            // discarding any typed id.
            if (IsNew)
            {
                Id = ConfigurationValidator.SuggestHotkeyId(value.Type, _others);
            }
        }
    }

    public bool NeedsDesktopNumber => _command.NeedsDesktopNumber;

    public int DesktopNumber
    {
        get => _desktopNumber;
        set => Set(ref _desktopNumber, value);
    }

    // The primary shortcut
    public string Combination => _primary.IsSet ? _primary.DisplayText : Loc.Get("HotkeyEditor.Press");

    // The optional second shortcut
    public string AlternateCombination => _alternate.IsSet ? _alternate.DisplayText : Loc.Get("HotkeyEditor.NoSecond");
    /// <summary>
    /// The alternate slot accepts a capture only after a primary exists.
    /// </summary>
    public bool CanSetAlternate => _primary.IsSet;
    public bool HasAlternate => _alternate.IsSet;

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public HotkeyDefinition? PrimaryConflict { get; private set; }
    public HotkeyDefinition? AlternateConflict { get; private set; }

    public bool HasConflict => PrimaryConflict is not null || AlternateConflict is not null;

    public string ConflictMessage
    {
        get
        {
            List<string> lines = new();

            if (PrimaryConflict is not null)
            {
                lines.Add(Describe(_primary, PrimaryConflict));
            }

            if (AlternateConflict is not null)
            {
                lines.Add(Describe(_alternate, AlternateConflict));
            }

            // One line per conflicting slot, primary first; gives an empty string when neither
            // slot conflicts.
            return string.Join("\n", lines);
        }
    }

    private static string Describe(HotkeyCombination combination, HotkeyDefinition owner) =>
        Loc.Format("HotkeyEditor.Conflict", combination.DisplayText, UiText.Command(owner.Command.Type), owner.Id);

    // True once the user has explicitly agreed, through the prompt, to overwrite an existing shortcut
    public bool OverwriteConfirmed { get; private set; }

    public bool HasWarning => Warning.Length > 0;

    /// <summary>
    /// A None key is ignored, and an alternate capture is dropped while no primary is set.
    /// </summary>
    public void Capture(HotkeyModifiers modifiers, HotkeyKey key, CaptureSlot slot = CaptureSlot.Primary)
    {
        if (key == HotkeyKey.None)
        {
            return;
        }

        if (slot == CaptureSlot.Alternate)
        {
            if (!CanSetAlternate)
            {
                return;
            }

            _alternate = new HotkeyCombination(modifiers, key);
        }
        else
        {
            _primary = new HotkeyCombination(modifiers, key);
        }

        // A new combination may conflict with something else, so any earlier confirmation and
        // displacement list is discarded.
        OverwriteConfirmed = false;
        Displaced = [];
        Refresh();
    }

    public void ClearAlternate()
    {
        _alternate = HotkeyCombination.None;
        OverwriteConfirmed = false;
        Displaced = [];
        Refresh();
    }

    /// <summary>
    /// A no-op without a conflict; it leaves the conflict properties as they are and only lifts the
    /// block on CanSave.
    /// </summary>
    public void ConfirmOverwrite()
    {
        if (!HasConflict)
        {
            return;
        }

        OverwriteConfirmed = true;
        Error = "";
        Raise(nameof(CanSave));
    }

    // A conflicting shortcut can only be saved once the user has confirmed the overwrite.
    public bool CanSave => !HasConflict || OverwriteConfirmed;

    /// <summary>
    /// Rebuilds the definition only for the warning check; each slot is searched for a conflict on
    /// its own. It also clears Error, so a validation message from TryBuild disappears after the
    /// next change.
    /// </summary>
    private void Refresh()
    {
        var definition = Build();

        PrimaryConflict = ConfigurationValidator.FindConflict(_primary, _others);
        AlternateConflict = ConfigurationValidator.FindConflict(_alternate, _others);

        var warnings = ConfigurationValidator.Warnings(definition);
        Warning = string.Join(" ", warnings.Select(w => Loc.Get($"Validation.{w}")));

        Error = "";
        Raise(nameof(Combination));
        Raise(nameof(AlternateCombination));
        Raise(nameof(CanSetAlternate));
        Raise(nameof(HasAlternate));
        Raise(nameof(PrimaryConflict));
        Raise(nameof(AlternateConflict));
        Raise(nameof(HasConflict));
        Raise(nameof(ConflictMessage));
        Raise(nameof(Warning));
        Raise(nameof(HasWarning));
        Raise(nameof(CanSave));
    }

    private HotkeyDefinition Build()
    {
        var definition = new HotkeyDefinition
        {
            Id = Id.Trim(),
            Modifiers = _primary.Modifiers,
            Key = _primary.Key,
            AlternateModifiers = _alternate.Modifiers,
            AlternateKey = _alternate.Key,
            Enabled = Enabled,
            AllowRepeat = _source.AllowRepeat,
            Command = new CommandDefinition(_command.Type),
        };

        // The command's other parameters (a zone hotkey's "zone") stay while the command does.
        if (_command.Type == _source.Command.Type)
        {
            // Extra parameters are carried over only while the command type matches the source's;
            // picking another command starts from an empty parameter set.
            definition.Command.Parameters = new(_source.Command.Parameters);
        }

        if (_command.NeedsDesktopNumber)
        {
            // Written with the invariant culture, so desktop 3 is stored as "3", replacing any
            // carried "number".
            definition.Command.Parameters["number"] = DesktopNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return definition;
    }

    public HotkeyDefinition? TryBuild()
    {
        var definition = Build();
        var issues = ConfigurationValidator.Validate(definition, _others);

        // A confirmed overwrite no longer counts as a conflict.
        if (HasConflict && OverwriteConfirmed)
        {
            // Only the duplicate-combination issue is waived; every other issue still blocks the
            // build.
            issues = issues.Where(i => i != ValidationIssue.HotkeyDuplicateCombination).ToList();
        }

        if (issues.Count > 0)
        {
            Error = string.Join(" ", issues.Select(i => Loc.Get($"Validation.{i}")));
            return null;
        }

        // OfType drops the slot that had no conflict, and Distinct keeps a single entry when one
        // definition clashes with both slots.
        Displaced = OverwriteConfirmed
            ? new[] { PrimaryConflict, AlternateConflict }.OfType<HotkeyDefinition>().Distinct().ToList()
            : [];

        Error = "";
        return definition;
    }
}

/// <summary>
/// One entry in a language list: either a concrete language or the automatic choice, which carries
/// no language.
/// </summary>
public sealed class LanguageOption : ObservableObject
{
    private readonly Core.Localization.LanguageInfo? _language;

    private LanguageOption(string code, Core.Localization.LanguageInfo? language)
    {
        Code = code;
        _language = language;
    }

    /// <summary>
    /// The automatic choice uses the code "auto" and no language info.
    /// </summary>
    public static LanguageOption Automatic() => new("auto", null);

    public static LanguageOption For(Core.Localization.LanguageInfo language) => new(language.Code, language);

    public string Code { get; }
    public bool IsAutomatic => _language is null;

    /// <summary>
    /// A concrete language shows its native name; only the automatic entry uses localized text.
    /// </summary>
    public string Display => _language?.NativeName ?? Loc.Get("Settings.LanguageAuto");

    /// <summary>
    /// Only the automatic entry's text comes from Loc, so it is the only one that raises a change.
    /// </summary>
    public void RefreshDisplay()
    {
        if (IsAutomatic)
        {
            Raise(nameof(Display));
        }
    }

    public override string ToString() => Display;
}
