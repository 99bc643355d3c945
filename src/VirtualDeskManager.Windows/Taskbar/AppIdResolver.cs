using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Taskbar;

/// <summary>Works out the AppUserModelID a window is grouped under on the taskbar.</summary>
/// <remarks>
/// <para>
/// <b>Where the identity comes from.</b> A window's AUMID property is read with one
/// <c>IPropertyStore.GetValue</c>. Windows that declare none fall back to the package identity of
/// their process, and then to the Start-menu shortcut whose target is the process's executable
/// (<see cref="ShellLinks"/>).
/// </para>
/// <para>
/// <b>Why the fallback matters at all.</b> Classic Win32 programs often declare no AUMID. For those
/// the <c>.lnk</c> that points at them is the only record of which identity belongs where.
/// </para>
/// <para>
/// Fallback answers are cached per process id; <see cref="Forget"/> drops those of exited processes.
/// </para>
/// </remarks>
public sealed class AppIdResolver
{
    /// <summary>Win32 error: the process is packaged but has no application identity.</summary>
    private const int NoApplication = 15703;

    /// <summary>Win32 error: the process has no package identity.</summary>
    private const int NoPackage = 15700;

    /// <summary>
    /// Defaults to NullAppLogger, so callers never need a null check before logging.
    /// </summary>
    private readonly IAppLogger _logger;

    /// <summary>How long the Start-menu reading is trusted before it is redone.</summary>
    /// <remarks>
    /// The reading happens once per this window instead of once per call. Compared against
    /// <see cref="DateTime.UtcNow"/>.
    /// </remarks>
    public static readonly TimeSpan StartMenuLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Keyed by executable path, ignoring case, because Windows paths compare without case.
    /// Replaced wholesale on each Start-menu reading, never edited in place.
    /// </summary>
    private Dictionary<string, string> _porRuta = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds null results too, so a process with no identity is not probed again until Forget drops
    /// its id.
    /// </summary>
    private readonly Dictionary<uint, string> _cache = new();
    /// <summary>When <see cref="_porRuta"/> was last read; <see cref="DateTime.MinValue"/> = never.</summary>
    private DateTime _leidoElMenu = DateTime.MinValue;

    public AppIdResolver(IAppLogger? logger = null) => _logger = logger ?? NullAppLogger.Instance;

    /// <summary>The AppUserModelID of the element behind <paramref name="hwnd"/>, or <see langword="null"/>.</summary>
    /// <remarks>
    /// The three inputs are tried in order of authority: the window's own declaration, then the
    /// package identity of its process, then the Start-menu shortcut for its executable path.
    /// </remarks>
    public string? Resolve(IntPtr hwnd, uint processId, string? processPath)
    {
        // The window owns its own identity, and a declared AUMID overrides both records: the
        // fallbacks exist only for windows that declare nothing.

        var own = FromWindow(hwnd);
        // An empty declared id counts as no declaration and falls through to the process-based
        // lookups.
        if (!string.IsNullOrEmpty(own)) return own;

        // For windows that declare nothing the answer depends only on the process, so it is cached
        // per process id.
        if (_cache.TryGetValue(processId, out var cached)) return cached;
        // Package identity is tried before the shortcut because it is read from the process itself
        // rather than matched by path.
        var aum = FromPackagedProcess(processId)
                  ?? FromStartMenu(processPath);
        // Stored even when null; otherwise every call for an unidentified process would reopen it
        // and rescan.
        _cache[processId] = aum;
        return aum;
    }

    /// <summary>Drops cached identities for processes that have exited, so a reused pid is re-probed.</summary>
    public void Forget(IReadOnlyCollection<uint> alive)
    {
        ArgumentNullException.ThrowIfNull(alive);
        // ToList snapshots the keys first; removing entries while enumerating the live key
        // collection would throw.
        foreach (var id in _cache.Keys.Where(id => !alive.Contains(id)).ToList())
            _cache.Remove(id);
    }

    /// <summary>Asks a window for its AppUserModelID, the identity Explorer groups its taskbar button on.</summary>
    private string? FromWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;

        // Any COM or interop failure is logged and read as "declares nothing", so the fallbacks
        // still run.
        try
        {
            var iid = Shell32.IID_IPropertyStore;
            if (Shell32.SHGetPropertyStoreForWindow(hwnd, ref iid, out var store) != 0 || store is null)
                return null;

            try
            {
                var key = Shell32.PKEY_AppUserModel_ID;
                using var value = new Shell32.PropVariant();
                // A non-zero HRESULT from GetValue means the property could not be read, reported
                // as null.
                return store.GetValue(ref key, value) == 0 ? value.AsString() : null;
            }
            finally { Marshal.ReleaseComObject(store); }
        }
        catch (Exception e)
        {
            _logger.Warn("TaskbarAppIdFailed", e.Message);
            return null;
        }
    }

    /// <summary>
    /// The AppUserModelID of the process's package identity, or <see langword="null"/> for a process
    /// that has none.
    /// </summary>
    private string? FromPackagedProcess(uint processId)
    {
        // Limited-information access is enough for GetApplicationUserModelId. A process that is
        // gone or denied yields a zero handle and no identity.
        var handle = Kernel32.OpenProcess(NativeConstants.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (handle == IntPtr.Zero) return null;
        try
        {
            // Buffer capacity in characters; the call also takes it by reference as the length.
            uint length = 512;
            var id = new StringBuilder((int)length);
            var error = Kernel32.GetApplicationUserModelId(handle, ref length, id);
            // The two "no package" errors and any other failure all map to null, so the Start-menu
            // fallback decides.
            return error is NoPackage or NoApplication ? null
                : error == 0 ? id.ToString()
                : null;
        }
        finally { Kernel32.CloseHandle(handle); }
    }

    /// <summary>
    /// The identity of the process's executable, read from the Start-menu shortcut that targets it.
    /// The shortcut reading is reused for <see cref="StartMenuLifetime"/>.
    /// </summary>
    private string? FromStartMenu(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath)) return null;

        EnsureStartMenu();
        return _porRuta.TryGetValue(processPath, out var aum) ? aum : null;
    }

    /// <summary>Reads the Start menu once per <see cref="StartMenuLifetime"/> — not once per process.</summary>
    private void EnsureStartMenu()
    {
        // The count check forces a reread while the map is empty, so an empty or failed reading
        // does not hold for the full ten minutes.
        if (DateTime.UtcNow - _leidoElMenu < StartMenuLifetime && _porRuta.Count > 0) return;

        // The timestamp is set before reading, so a reading that throws still counts as an
        // attempt. The old map stays in place in that case.
        _leidoElMenu = DateTime.UtcNow;
        try
        {
            _porRuta = ShellLinks.ReadStartMenu(_logger);
            _logger.Info("TaskbarStartMenuRead", ("Shortcuts", _porRuta.Count));
        }
        catch (Exception e)
        {
            _logger.Warn("TaskbarStartMenuFailed", e.Message);
        }
    }
}

/// <summary>
/// Reads taskbar identities from Start-menu shortcuts: the fallback for windows that declare no
/// AppUserModelID of their own.
/// </summary>
internal static class ShellLinks
{
    private const uint DefaultFlags = 0u;

    /// <summary>Reads every shortcut under the user's and the machine's Start menu: target path → AppUserModelID.</summary>
    /// <remarks>
    /// Runs on an STA thread of its own and waits for it to finish.
    /// </remarks>
    public static Dictionary<string, string> ReadStartMenu(IAppLogger logger)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The lambda's assignment replaces the outer dictionary; it is safe to return once Join
        // has waited for the thread.
        var worker = new Thread(() => resultado = ReadHere(logger))
        {
            IsBackground = true,
            Name         = "Vdesk menu Inicio",
        };
        // The shell property-store calls are COM calls made from an STA thread.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        worker.Join();
        return resultado;
    }

    private static Dictionary<string, string> ReadHere(IAppLogger logger)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs"),
        };

        // The per-user root comes first; Read's TryAdd relies on this order to give user shortcuts
        // precedence.
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var path in Enumerate(root, logger))
                Read(path, resultado);

        return resultado;
    }

    private static IEnumerable<string> Enumerate(string root, IAppLogger logger)
    {
        // ToList forces enumeration inside the try, so access errors deep in the tree surface here
        // and the whole root is skipped.
        try { return Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories).ToList(); }
        catch (Exception e) { logger.Warn("TaskbarStartMenuFailed", e.Message); return []; }
    }

    /// <summary>
    /// Adds one shortcut's <c>TargetParsingPath → AppUserModelID</c> pairing to <paramref name="into"/>.
    /// </summary>
    private static void Read(string path, Dictionary<string, string> into)
    {
        Shell32.IPropertyStore? store = null;
        try
        {
            var iid = Shell32.IID_IPropertyStore;
            if (Shell32.SHGetPropertyStoreFromParsingName(path, IntPtr.Zero, DefaultFlags, ref iid, out store) != 0 || store is null)
                return;

            var aum = Text(store, Shell32.PKEY_AppUserModel_ID);
            var target = Text(store, Shell32.PKEY_Link_TargetParsingPath);
            // A shortcut lacking either property gives no usable pairing.
            if (string.IsNullOrWhiteSpace(aum) || string.IsNullOrWhiteSpace(target)) return;

            // First writer wins. The per-user Start menu is enumerated before the machine one, so the
            // user's own shortcut for a target takes precedence.
            into.TryAdd(target, aum);
        }
        catch (COMException)
        {
        }
        finally
        {
            if (store is not null) Marshal.ReleaseComObject(store);
        }
    }

    private static string? Text(Shell32.IPropertyStore store, Shell32.PropertyKey key)
    {
        using var value = new Shell32.PropVariant();
        return store.GetValue(ref key, value) == 0 ? value.AsString() : null;
    }
}
