/*
 * Stands in for the virtual desktop backend in tests, keeping all desktop state in public
 * collections that a test can seed and inspect directly. Desktops are numbered by their position
 * in Desktops. Every change except CreateDesktop goes through Change. Change logs the call with
 * its arguments in Calls, then either returns a canned failure from Results and leaves the state
 * untouched, or applies the change and reports success. CreateDesktop logs only its name and is
 * steered by CreateFails and CreateSwitches instead of Results.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Tests.Fakes;

/// <summary>
/// In-memory IVirtualDesktopService: an ordered list of desktops, the current one, each window's
/// desktop and the pinned windows and applications (by handle). Changes are recorded in
/// <see cref="Calls"/>; <see cref="Results"/> makes a call fail, by method name.
/// </summary>
public sealed class FakeVirtualDesktopService : IVirtualDesktopService
{
    public FakeVirtualDesktopService(params string?[] names)
    {
        foreach (var name in names) AddDesktop(name);
        // The first name given becomes the current desktop. With no names, CurrentId stays
        // Guid.Empty, so GetCurrentDesktop finds nothing until a test sets it.
        CurrentId = Desktops.Count > 0 ? Desktops[0].Id : Guid.Empty;
    }

    public List<VirtualDesktopInfo> Desktops { get; } = new();

    public Guid CurrentId { get; set; }

    public Dictionary<nint, Guid> WindowDesktops { get; } = new();

    public HashSet<nint> PinnedWindows { get; } = new();

    public HashSet<nint> PinnedApplications { get; } = new();

    /// <summary>When true, IsWindowPinned and IsApplicationPinned answer null.</summary>
    public bool PinStateUnknown { get; set; }

    /// <summary>When true, CreateDesktop fails (returns null).</summary>
    public bool CreateFails { get; set; }

    /// <summary>When true, CreateDesktop also switches to the new desktop, as Windows may.</summary>
    public bool CreateSwitches { get; set; }

    public string BackendName { get; set; } = "Fake";

    public VirtualDesktopCapabilities Capabilities { get; set; } = new()
    {
        CanGetWindowDesktop = true, CanMoveWindow = true, CanEnumerateDesktops = true, CanSwitchDesktop = true,
        CanCreateDesktop = true, CanRemoveDesktop = true, CanRenameDesktop = true, CanPinWindow = true, CanPinApplication = true,
    };

    public List<string> Calls { get; } = new();

    public Dictionary<string, OperationResult> Results { get; } = new();

    public VirtualDesktopInfo this[int index] => Desktops[index];

    public VirtualDesktopInfo AddDesktop(string? name = null)
    {
        var desktop = new VirtualDesktopInfo(Guid.NewGuid(), Desktops.Count, name);
        Desktops.Add(desktop);
        return desktop;
    }

    /// <summary>
    /// A pinned window counts as being on every desktop. A window with no entry in WindowDesktops
    /// yields null, which never equals CurrentId, so it is reported as off the current desktop.
    /// </summary>
    public bool IsWindowOnCurrentDesktop(nint hwnd) => PinnedWindows.Contains(hwnd) || GetWindowDesktopId(hwnd) == CurrentId;

    public Guid? GetWindowDesktopId(nint hwnd) => WindowDesktops.TryGetValue(hwnd, out var id) ? id : null;

    /// <summary>
    /// Arguments are logged as the handle in decimal and the 1-based desktop number, so moving 0x10
    /// to the third desktop reads MoveWindowToDesktop(16,3).
    /// </summary>
    public OperationResult MoveWindowToDesktop(nint hwnd, Guid desktopId) =>
        Change(nameof(MoveWindowToDesktop), $"{hwnd},{Number(desktopId)}", () => WindowDesktops[hwnd] = desktopId);

    public IReadOnlyList<VirtualDesktopInfo> GetDesktops() => Desktops.ToList();

    public VirtualDesktopInfo GetCurrentDesktop() => Desktops.FirstOrDefault(d => d.Id == CurrentId)!;

    public OperationResult SwitchToDesktop(Guid desktopId) =>
        Change(nameof(SwitchToDesktop), $"{Number(desktopId)}", () => CurrentId = desktopId);

    public VirtualDesktopInfo CreateDesktop()
    {
        Calls.Add(nameof(CreateDesktop));
        if (CreateFails) return null!;
        var desktop = AddDesktop();
        if (CreateSwitches) CurrentId = desktop.Id;
        return desktop;
    }

    public OperationResult RemoveDesktop(Guid desktopId) => Change(nameof(RemoveDesktop), $"{Number(desktopId)}", () =>
    {
        // Rebuilds the list without the removed desktop and renumbers Index from 0. Removing the
        // first of three leaves the other two with Index 0 and 1, which matches their positions.
        var rest = Desktops.Where(d => d.Id != desktopId).Select((d, i) => d with { Index = i }).ToList();
        Desktops.Clear();
        Desktops.AddRange(rest);
    });

    public OperationResult SetDesktopName(Guid desktopId, string name) => Change(nameof(SetDesktopName), $"{Number(desktopId)},{name}", () =>
    {
        // The desktop must be in the list: for an unknown id FindIndex gives -1 and the indexer
        // throws.
        var index = Desktops.FindIndex(d => d.Id == desktopId);
        Desktops[index] = Desktops[index] with { Name = name };
    });

    public bool? IsWindowPinned(nint hwnd) => PinStateUnknown ? null : PinnedWindows.Contains(hwnd);

    public OperationResult SetWindowPinned(nint hwnd, bool pinned) =>
        Change(nameof(SetWindowPinned), $"{hwnd},{pinned}", () => { if (pinned) PinnedWindows.Add(hwnd); else PinnedWindows.Remove(hwnd); });

    public bool? IsApplicationPinned(nint hwnd) => PinStateUnknown ? null : PinnedApplications.Contains(hwnd);

    public OperationResult SetApplicationPinned(nint hwnd, bool pinned) =>
        Change(nameof(SetApplicationPinned), $"{hwnd},{pinned}", () => { if (pinned) PinnedApplications.Add(hwnd); else PinnedApplications.Remove(hwnd); });

    /// <summary>The 1-based number of a desktop, 0 when it is not in the list.</summary>
    public int Number(Guid id) => Desktops.FindIndex(d => d.Id == id) + 1;

    private OperationResult Change(string name, string args, Action apply)
    {
        Calls.Add($"{name}({args})");
        // The call is logged before the Results lookup, so failed calls still appear in Calls. An
        // entry applies to every later call of that method until a test removes it.
        if (Results.TryGetValue(name, out var result)) return result;
        apply();
        return OperationResult.Ok();
    }
}
