using System.Text.Json;
using System.Text.Json.Serialization;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Layout;

/// <summary>
/// The on-disk wire format for window layouts - a small versioned envelope around the snapshots.
/// </summary>
/// <remarks>
/// <para>
/// Versioned from the first write, because this file is compared against
/// monitor geometry and a future change to how the geometry is captured must
/// be able to tell old content from new rather than silently mis-restoring.
/// </para>
/// </remarks>
public sealed class WindowLayoutFile
{
    /// <summary>Schema version. Bumped when the shape of the document changes.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Every snapshot held.</summary>
    public List<SnapshotFile> Layouts { get; set; } = [];
}

/// <summary>
/// One captured arrangement: which monitors were attached, and every window's placement.
/// </summary>
public sealed class SnapshotFile
{
    /// <summary>When the snapshot was taken.</summary>
    public DateTimeOffset Taken { get; set; }

    /// <summary>The monitor-arrangement fingerprint - the key that decides whether restoring this onto the current monitors makes sense.</summary>
    public string Displays { get; set; } = "";

    /// <summary>Every saved window placement in the snapshot.</summary>
    public List<PlacementFile> Windows { get; set; } = [];
}

/// <summary>
/// One window's saved placement - where it was and how it was shown.
/// </summary>
public sealed class PlacementFile
{
    /// <summary>The executable name - the primary identity for a window across restarts.</summary>
    public string Process { get; set; } = "";

    /// <summary>The window class - narrows process-shared windows (Explorer hosts many).</summary>
    public string Class { get; set; } = "";

    /// <summary>The window title - the last-resort tiebreaker within a process.</summary>
    public string Title { get; set; } = "";

    /// <summary>Saved bounds, left edge.</summary>
    public int X { get; set; }

    /// <summary>Saved bounds, top edge.</summary>
    public int Y { get; set; }

    /// <summary>Saved bounds, width.</summary>
    public int Width { get; set; }

    /// <summary>Saved bounds, height.</summary>
    public int Height { get; set; }

    /// <summary>The visual state (normal / minimized / maximized) the window had when the snapshot was taken.</summary>
    public WindowVisualState State { get; set; }
}

/// <summary>
/// Persists window layouts to <c>layouts.json</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Loading never throws</b>: a missing or corrupt file surfaces as an
/// empty history rather than crashing the restore.
/// </para>
/// </remarks>
public sealed class WindowLayoutRepository
{
    /// <summary>
    /// Names are written camelCase but read case-insensitively; enums are stored as their names, so
    /// renaming a WindowVisualState member stops old files loading that value.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly VirtualDeskManager.Core.Configuration.ConfigurationPaths _paths;
    private readonly IAppLogger _logger;

    /// <param name="paths">Where <c>layouts.json</c> lives; the directory is created through <c>ConfigurationPaths.EnsureCreated</c> on save.</param>
    /// <param name="logger">Receives the warning when the file cannot be read or written.</param>
    public WindowLayoutRepository(VirtualDeskManager.Core.Configuration.ConfigurationPaths paths, IAppLogger? logger = null)
    {
        _paths = paths;
        _logger = logger ?? NullAppLogger.Instance;
    }

    /// <summary>Read every stored snapshot - an empty list (never throws) on a missing or unreadable file, which the caller treats as "nothing recorded".</summary>
    public IReadOnlyList<WindowLayoutSnapshot> Load()
    {
        try
        {
            if (!File.Exists(_paths.Layouts))
            {
                return [];
            }

            // A file containing only "null" deserializes to null and is read as no snapshots.
            var file = JsonSerializer.Deserialize<WindowLayoutFile>(File.ReadAllText(_paths.Layouts), Options);
            return file is null ? [] : file.Layouts.Select(ToSnapshot).ToList();
        }
        catch (Exception error)
        {
            // A corrupt file loads as empty; a Save after that overwrites it, so earlier snapshots
            // are lost.
            _logger.Warn("ConfigurationInvalid", error.Message, ("File", "layouts.json"));
            return [];
        }
    }

    /// <summary>
    /// Persist the given snapshots - logs on failure rather than throwing.
    /// </summary>
    public void Save(IEnumerable<WindowLayoutSnapshot> snapshots)
    {
        try
        {
            _paths.EnsureCreated();
            var file = new WindowLayoutFile { Layouts = snapshots.Select(ToFile).ToList() };
            // Written to a temporary file first and moved into place, so a failure part-way
            // through writing leaves the previous layouts.json unchanged.
            var temp = _paths.Layouts + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, Options));
            // overwrite is required because the target usually exists; without it every save after
            // the first would fail.
            File.Move(temp, _paths.Layouts, overwrite: true);
        }
        catch (Exception error)
        {
            _logger.Warn("ConfigurationInvalid", error.Message, ("File", "layouts.json"));
        }
    }

    /// <summary>
    /// SchemaVersion is not checked when loading, so a file of any version is mapped with the
    /// current shape.
    /// </summary>
    private static WindowLayoutSnapshot ToSnapshot(SnapshotFile file) => new(
        new(file.Displays),
        file.Taken,
        file.Windows.Select(window => new WindowPlacement(
            window.Process,
            window.Class,
            window.Title,
            new WindowBounds(window.X, window.Y, window.Width, window.Height),
            window.State)).ToList());

    private static SnapshotFile ToFile(WindowLayoutSnapshot snapshot) => new()
    {
        Displays = snapshot.Fingerprint.Value,
        Taken = snapshot.Taken,
        Windows = snapshot.Placements.Select(placement => new PlacementFile
        {
            Process = placement.Process,
            Class = placement.ClassName,
            Title = placement.Title,
            X = placement.Bounds.X,
            Y = placement.Bounds.Y,
            Width = placement.Bounds.Width,
            Height = placement.Bounds.Height,
            State = placement.State,
        }).ToList(),
    };
}
