using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>One shortcut as listed: its combination, its command and whether it could be taken.</summary>
public sealed class HotkeyRow
{
    public HotkeyRow(HotkeyDefinition definition, HotkeyRegistration? registration)
    {
        Definition = definition;
        // A disabled binding is recorded as not registered too, so only an enabled one that
        // failed counts as a conflict.
        IsConflict = definition.Enabled && registration is { IsRegistered: false };
    }

    public HotkeyDefinition Definition { get; }

    public string Shortcut => Definition.DisplayText;

    public string Action => UiText.Command(Definition.Command);

    public bool IsConflict { get; }

    /// <summary>The command's place in the enum, which keeps related commands together.</summary>
    public int GroupOrder => (int)Definition.Command.Type;
}
