namespace VirtualDeskManager.Core.Configuration;

using System.Globalization;
using VirtualDeskManager.Core.Models;

/// <summary>
/// The shipped hotkeys, added once to installations that predate them, and corrections to shipped
/// hotkeys that went out on the wrong keys. Each method edits the list it is given and returns what
/// it changed or added; a fresh installation gets the same definitions from
/// <see cref="DefaultConfiguration"/>.
/// </summary>
public static class HotkeyMigrations
{
    private const HotkeyModifiers WinCtrl = HotkeyModifiers.Windows | HotkeyModifiers.Control;

    /// <summary>Win+Ctrl+1..9 switch to desktop 1..9.</summary>
    public static IEnumerable<HotkeyDefinition> AddNumberedDesktopHotkeys(List<HotkeyDefinition> hotkeys) =>
        AddMissing(hotkeys, Enumerable.Range(1, 9).Select(NumberedDesktop));

    /// <summary>Win+Ctrl+Up shows every desktop, Win+Ctrl+Down dismisses them.</summary>
    public static IEnumerable<HotkeyDefinition> AddTaskViewHotkeys(List<HotkeyDefinition> hotkeys) => AddMissing(hotkeys,
    [
        Define("show-all-desktops", WinCtrl, HotkeyKey.Up, CommandType.ShowAllDesktops),
        Define("hide-all-desktops", WinCtrl, HotkeyKey.Down, CommandType.HideAllDesktops),
    ]);

    /// <summary>Win+Ctrl+Space toggles the desktop grid.</summary>
    public static IEnumerable<HotkeyDefinition> AddDesktopGridHotkeys(List<HotkeyDefinition> hotkeys) =>
        AddMissing(hotkeys, [Define("desktop-grid", WinCtrl, HotkeyKey.Space, CommandType.ToggleDesktopGrid)]);

    /// <summary>Win+Space toggles the drop-down console.</summary>
    public static IEnumerable<HotkeyDefinition> AddDropDownConsoleHotkeys(List<HotkeyDefinition> hotkeys) =>
        AddMissing(hotkeys, [DropDownConsole()]);

    /// <summary>Win+` pins and unpins the drop-down console.</summary>
    public static IEnumerable<HotkeyDefinition> AddDropDownConsolePinHotkeys(List<HotkeyDefinition> hotkeys) =>
        AddMissing(hotkeys, [Define("drop-down-console-pin", HotkeyModifiers.Windows, HotkeyKey.Oem3, CommandType.ToggleDropDownConsolePin)]);

    /// <summary>
    /// The shipped numbered hotkeys that still sit on their digit with other modifiers move to
    /// Win+Ctrl.
    /// </summary>
    public static IEnumerable<HotkeyDefinition> RepairNumberedDesktopHotkeys(List<HotkeyDefinition> hotkeys)
    {
        var repaired = new List<HotkeyDefinition>();
        foreach (var shipped in Enumerable.Range(1, 9).Select(NumberedDesktop))
        {
            var hotkey = Find(hotkeys, shipped.Id);
            if (hotkey is null || hotkey.Command.Type != shipped.Command.Type || hotkey.Key != shipped.Key || hotkey.Modifiers == shipped.Modifiers)
                continue;

            hotkey.Modifiers = shipped.Modifiers;
            repaired.Add(hotkey);
        }

        return repaired;
    }

    /// <summary>
    /// The shipped console hotkey that still sits on the pin's key (Win+`) moves to Win+Space, so
    /// the two no longer collide.
    /// </summary>
    public static IEnumerable<HotkeyDefinition> RepairDropDownConsoleHotkey(List<HotkeyDefinition> hotkeys)
    {
        var shipped = DropDownConsole();
        var hotkey = Find(hotkeys, shipped.Id);
        if (hotkey is null || hotkey.Command.Type != shipped.Command.Type ||
            !hotkey.Primary.SameAs(new HotkeyCombination(HotkeyModifiers.Windows, HotkeyKey.Oem3)))
            return [];

        hotkey.Modifiers = shipped.Modifiers;
        hotkey.Key = shipped.Key;
        return [hotkey];
    }

    private static HotkeyDefinition NumberedDesktop(int number)
    {
        var hotkey = Define("switch-desktop-" + number, WinCtrl, HotkeyKey.D1 + (number - 1), CommandType.SwitchToDesktop);
        hotkey.Command.Parameters["number"] = number.ToString(CultureInfo.InvariantCulture);
        return hotkey;
    }

    private static HotkeyDefinition DropDownConsole() =>
        Define("drop-down-console", HotkeyModifiers.Windows, HotkeyKey.Space, CommandType.ToggleDropDownConsole);

    private static HotkeyDefinition Define(string id, HotkeyModifiers modifiers, HotkeyKey key, CommandType command) =>
        new() { Id = id, Modifiers = modifiers, Key = key, Command = new CommandDefinition(command) };

    private static HotkeyDefinition? Find(List<HotkeyDefinition> hotkeys, string id) =>
        hotkeys.FirstOrDefault(hotkey => string.Equals(hotkey.Id, id, StringComparison.OrdinalIgnoreCase));

    // Only ids nothing uses yet are added, so a shortcut the user removed or rebound stays as it is.
    private static IEnumerable<HotkeyDefinition> AddMissing(List<HotkeyDefinition> hotkeys, IEnumerable<HotkeyDefinition> shipped)
    {
        var added = shipped.Where(hotkey => Find(hotkeys, hotkey.Id) is null).ToList();
        hotkeys.AddRange(added);
        return added;
    }
}
