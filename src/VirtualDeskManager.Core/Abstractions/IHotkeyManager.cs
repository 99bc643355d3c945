/*
 * Contract for registering hotkey definitions and unregistering them by id, listing each
 * registration's outcome, and raising HotkeyTriggered.
 */
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

/// <summary>
/// Records the outcome for one definition and cannot change after construction, since every
/// property is init-only.
/// </summary>
public sealed class HotkeyRegistration
{
    public required HotkeyDefinition Definition { get; init; }

    public bool IsRegistered { get; init; }

    public string? Error { get; init; }

    public bool ViaHook { get; init; }
}

public interface IHotkeyManager
{
    bool Register(HotkeyDefinition hotkey);

    void Unregister(string id);

    void UnregisterAll();

    IReadOnlyList<HotkeyRegistration> Registrations { get; }

    event EventHandler<HotkeyTriggeredEventArgs> HotkeyTriggered;
}
