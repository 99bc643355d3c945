/*
 * Periodically fetches signed update manifests, picks the newest version above the running one,
 * and either announces it or downloads only the changed files, by SHA-256, into a staging folder.
 * A PowerShell script then copies that folder over the install folder after the app exits. Two
 * dispatcher timers drive the work: one runs CheckAsync, and the other retries applying a staged
 * version every 30 seconds once the app can restart. CheckAsync and InstallAsync share the _busy
 * flag, so only one of them runs at a time. Available and _ready carry the result of a check and
 * of a finished download from one step to the next.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Threading;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Updates;

namespace VirtualDeskManager.App;

/// <summary>
/// Comprueba el manifiesto firmado del servidor y, si hay versión nueva, patcha la instalación por diffs.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// One shared client, so the five-minute timeout applies to each manifest, signature and blob
    /// request; a timeout surfaces as TaskCanceledException, which both CheckAsync and InstallAsync
    /// catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Every = TimeSpan.FromHours(24);

    private readonly Func<AppSettings> _settings;
    private readonly Action _save;
    private readonly Dispatcher _dispatcher;
    private readonly IAppLogger _logger;
    private readonly Action<string, string> _notify;
    private readonly Action _exit;
    private readonly Func<bool> _canRestartNow;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _applyTimer;
    /// <summary>
    /// 0 when idle, 1 while a check or install runs; Interlocked.Exchange returns the old value, so
    /// a caller that finds 1 returns at once and does nothing.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Version and staging folder of a download that finished but was not applied yet; it is reused
    /// only while the version still equals Available and the folder still exists.
    /// </summary>
    private (string Version, string Folder)? _ready;

    public UpdateService(
        Func<AppSettings> settings,
        Action save,
        Dispatcher dispatcher,
        Action<string, string> notify,
        Action exit,
        Func<bool> canRestartNow,
        IAppLogger logger)
    {
        _settings = settings;
        _save = save;
        _dispatcher = dispatcher;
        _notify = notify;
        _exit = exit;
        _canRestartNow = canRestartNow;
        _logger = logger;
        // Bound to the dispatcher, so ticks run on the UI thread; the first tick is always
        // FirstCheck after construction.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = FirstCheck };
        _timer.Tick += async (_, _) =>
        {
            var actual = _settings().Updates;
            // The interval is recomputed from current settings on every tick, so toggling
            // InstallAutomatically changes the period only from the next tick on.
            _timer.Interval = actual.InstallAutomatically ? AutoUpdatePolicy.CheckEvery : Every;

            // With both options off, the timer keeps ticking but does no network work.
            if (actual.CheckAutomatically || actual.InstallAutomatically)
                await CheckAsync(false);
        };
        _timer.Start();

        // Polls every 30 seconds for a moment when a staged update can be applied without
        // interrupting the user.
        _applyTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => ApplyIfIdle(), dispatcher);
        _applyTimer.Start();

        // Si la actualización se instaló ella sola, avisamos en la primera ejecución con la versión nueva.
        _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            var actual = _settings().Updates;
            // An empty marker means no automatic install happened before this start.
            if (actual.InstalledAutomatically.Length <= 0) return;

            // The notice appears only when the running version equals the marker; if the copy
            // failed and the old version started, the marker is still cleared, so it is not
            // checked again.
            if (actual.InstalledAutomatically == CurrentVersion)
                _notify(Loc.Format("Update.UpdatedTitle", CurrentVersion), Loc.Get("Update.UpdatedText"));

            actual.InstalledAutomatically = "";
            _save();
        }));
    }

    public string CurrentVersion => AppVersion.Display;

    public UpdateManifest? Available { get; private set; }

    /// <summary>Una versión ya descargada se aplica cuando la app puede reiniciarse sin cortar nada a mitad.</summary>
    private void ApplyIfIdle()
    {
        if (_ready is not { } lista || !_settings().Updates.InstallAutomatically || IsBusy || !_canRestartNow()) return;
        // A later check that found another version, or a removed staging folder, drops the staged
        // copy; the next install downloads again.
        if (Available?.Version != lista.Version || !Directory.Exists(lista.Folder)) { _ready = null; return; }
        // Not awaited; InstallAsync catches its expected errors and releases _busy itself.
        _ = InstallAsync(true);
    }
    public string Status { get; private set; } = "";
    /// <summary>
    /// Read with Volatile because the flag is written from thread-pool continuations.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _busy) == 1;
    public event EventHandler? Changed;

    /// <summary>
    /// El patcher de diffs sólo sabe actualizar una instalación portable (la del Programs, en la que vivimos).
    /// En cualquier otro sitio —una ejecución de desarrollo, por ejemplo— pasas a descargarte el instalador.
    /// </summary>
    public static bool CanPatchInPlace =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "hostfxr.dll")) &&
        AppContext.BaseDirectory.Contains(@"\Programs\", StringComparison.OrdinalIgnoreCase);

    private string Server
    {
        get
        {
            var s = _settings().Updates.Server;
            // Falls back to the built-in server when the setting is null or empty.
            return string.IsNullOrEmpty(s) ? "https://updates.example/updates" : s;
        }
    }

    /// <summary>Comprueba el manifiesto firmado (y el del canal beta si está activado).</summary>
    public async Task CheckAsync(bool manual)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;

        var instalarSola = false;
        try
        {
            SetStatus(Loc.Get("Update.Checking"));
            var ajustes = _settings().Updates;

            var encontrados = new List<UpdateManifest>();
            // Stable is always read; beta is added only when enabled. Any failing channel aborts
            // the whole check.
            foreach (var canal in ajustes.Beta ? new[] { "stable", "beta" } : new[] { "stable" })
            {
                var manifiesto = await ReadManifestAsync(canal);
                if (manifiesto is not null) encontrados.Add(manifiesto);
            }
            // Raised with status 404, so Explain reports it as a server error with that code.
            if (encontrados.Count == 0) throw new HttpRequestException("no manifest", null, HttpStatusCode.NotFound);

            // An unparseable running version counts as 0.0.0, so any parseable manifest version is
            // newer.
            var actual = UpdateVersion.Parse(CurrentVersion) ?? new UpdateVersion(new Version(0, 0, 0), null);
            // Manifests whose version does not parse are skipped; among the newer ones the highest
            // wins, e.g. running 1.3.0, stable 1.4.0, beta 1.5.0 gives the beta.
            var nueva = encontrados
                .Where(m => UpdateVersion.Parse(m.Version) is { } v && v.IsNewerThan(actual))
                .OrderByDescending(m => UpdateVersion.Parse(m.Version))
                .FirstOrDefault();

            // Set to null when nothing is newer, which makes a later InstallAsync return without
            // effect.
            Available = nueva;
            if (nueva is null)
            {
                SetStatus(Loc.Format("Update.UpToDate", CurrentVersion));
                _logger.Info("UpdateChecked", ("Current", CurrentVersion), ("Found", encontrados.Count));
                return;
            }

            SetStatus(Loc.Format("Update.Available", nueva.Version, CurrentVersion));
            _logger.Info("UpdateAvailable", ("Current", CurrentVersion), ("New", nueva.Version));

            // Silent install only where the patcher can work; otherwise the update is announced
            // instead.
            if (ajustes.InstallAutomatically && CanPatchInPlace)
            {
                instalarSola = true;
            }
            else if (manual || ajustes.LastAnnounced != nueva.Version)
            {
                // Automatic checks announce each version once; a manual check always notifies.
                ajustes.LastAnnounced = nueva.Version;
                _save();
                _notify(Loc.Format("Update.AvailableTitle", nueva.Version), Loc.Get("Update.AvailableHint"));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            _logger.Warn("UpdateCheckFailed", ex.Message);
            SetStatus(Loc.Format("Update.CheckFailed", Explain(ex)));
        }
        finally
        {
            // The flag is released here, before the chained install below, otherwise InstallAsync
            // would find 1 and return.
            Interlocked.Exchange(ref _busy, 0);
            RaiseChanged();
        }

        // Outside the try, so install errors are handled and reported by InstallAsync itself.
        if (instalarSola) await InstallAsync(true);
    }

    private async Task<UpdateManifest?> ReadManifestAsync(string canal)
    {
        // A 404 means the channel has no manifest and yields null; any other error status throws.
        using var respuesta = await Http.GetAsync(UpdateKeys.UrlFor(Server, UpdateManifest.FileName(canal))).ConfigureAwait(false);
        if (respuesta.StatusCode == HttpStatusCode.NotFound) return null;
        respuesta.EnsureSuccessStatusCode();

        var bytes = await respuesta.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var firma = await Http.GetStringAsync(UpdateKeys.UrlFor(Server, UpdateManifest.SignatureName(canal))).ConfigureAwait(false);
        // The signature is checked over the exact downloaded bytes, with the embedded public key,
        // before anything is parsed.
        if (!UpdateSignature.Verify(bytes, firma, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUZnktIaNjVuw8bxDLyC6Bmgg7x9lbL3Nv3qu/2v25OIQpZFMwtaOzpTCupiRWW6+Wdb7fX0QM73cRIG4j2b5rg=="))
        {
            _logger.Warn("UpdateSignatureInvalid", ("Channel", canal));
            throw new InvalidDataException(Loc.Get("Update.BadSignature"));
        }
        return UpdateManifest.Parse(bytes);
    }

    /// <summary>Descarga los ficheros que cambian —los que no tenemos ya, por su huella— y pide el reinicio.</summary>
    public async Task InstallAsync(bool automatic = false)
    {
        // Requires a prior CheckAsync that found a newer version.
        if (Available is not { } nueva) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;

        try
        {
            if (!CanPatchInPlace)
            {
                // Instalación hecha con el instalador: ahí no hay patcher, se baja el instalador y se abre
                // (que además gestiona los accesos directos y la desinstalación).
                if (!automatic)
                {
                    // Opens the installer URL through the shell; automatic runs do nothing on such
                    // installs.
                    Process.Start(new ProcessStartInfo(UpdateKeys.UrlFor(Server, nueva.Setup.Path).ToString()) { UseShellExecute = true })?.Dispose();
                    SetStatus(Loc.Get("Update.DownloadingInstaller"));
                }
                return;
            }

            var app = AppContext.BaseDirectory;

            // La actualización de fondo ya la tiene descargada: sólo falta reiniciar.
            if (_ready is { } lista && lista.Version == nueva.Version && Directory.Exists(lista.Folder))
            {
                await RestartIntoAsync(nueva.Version, lista.Folder, app, automatic).ConfigureAwait(false);
                return;
            }

            // UpdatePlan compares each manifest entry with LocalHash of the installed file to
            // choose what to fetch.
            var faltan = UpdatePlan.FilesToDownload(nueva, ruta => LocalHash(app, ruta, nueva));

            var nuevos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualDeskManager", "actualizacion", nueva.Version);
            // Leftovers from an earlier partial run of the same version are removed so they are
            // not copied over the install.
            if (Directory.Exists(nuevos)) Directory.Delete(nuevos, true);

            // Progress uses sizes: total 300 bytes, after files of 100 and 50 bytes the status
            // shows 150*100/300 = 50 percent.
            var total = faltan.Sum(f => f.Size);
            long bajado = 0;
            foreach (var fichero in faltan)
            {
                SetStatus(Loc.Format("Update.Downloading", nueva.Version, (bajado * 100) / Math.Max(1, total)));
                // Blobs are addressed by their hash, not by file path.
                var bytes = await Http.GetByteArrayAsync(UpdateKeys.UrlFor(Server, UpdateManifest.BlobPath(fichero.Sha256))).ConfigureAwait(false);
                // Compared ignoring case because ToHexString yields uppercase; a mismatch aborts
                // the whole install.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), fichero.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Loc.Format("Update.BadFile", fichero.Path));

                // Manifest paths use '/', turned into the local separator.
                var destino = Path.Combine(nuevos, fichero.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                await File.WriteAllBytesAsync(destino, bytes).ConfigureAwait(false);
                bajado += fichero.Size;
            }

            _logger.Info("UpdateDownloaded", ("Version", nueva.Version), ("Files", faltan.Count), ("Bytes", total));

            // Lo dejamos listo y, si es automática, va aplicándose sola cuando MDE pasa a estar en reposo.
            _ready = (nueva.Version, nuevos);

            // _ready is set first, so if the restart is deferred, ApplyIfIdle can retry without
            // downloading again.
            await RestartIntoAsync(nueva.Version, nuevos, app, automatic).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _logger.Warn("UpdateInstallFailed", ex.Message);
            SetStatus(Loc.Format("Update.InstallFailed", Explain(ex)));
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
            RaiseChanged();
        }
    }

    private async Task RestartIntoAsync(string version, string nuevos, string app, bool automatic)
    {
        if (automatic)
        {
            // Runs on a pool thread after ConfigureAwait(false), so the restart check and settings
            // are used through the dispatcher.
            var puedeReiniciar = await _dispatcher.InvokeAsync(_canRestartNow);
            if (!puedeReiniciar)
            {
                SetStatus(Loc.Format("Update.ReadyWhenIdle", version));
                await _dispatcher.InvokeAsync(() =>
                {
                    var ajustes = _settings().Updates;
                    // Notifies once per version, sharing LastAnnounced with CheckAsync.
                    if (ajustes.LastAnnounced == version) return;

                    ajustes.LastAnnounced = version;
                    _save();
                    _notify(Loc.Format("Update.ReadyTitle", version), Loc.Get("Update.ReadyText"));
                });
                return;
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // This marker is what the constructor's idle callback reads on the next start.
                _settings().Updates.InstalledAutomatically = version;
                _save();
            });
        }

        _logger.Info("UpdateRestarting", ("Version", version), ("Automatic", automatic));
        SetStatus(Loc.Format("Update.Restarting", version));
        // The script waits for this process, so exiting right after starting it is required for
        // the copy to proceed.
        Apply(nuevos, app);
        _ready = null;
        _dispatcher.Invoke(_exit);
    }

    /// <summary>Huella de lo que tenemos instalado en esa ruta, null si no existe o vacía si es de otro tamaño.</summary>
    private static string? LocalHash(string app, string ruta, UpdateManifest nueva)
    {
        var rutaLocal = Path.Combine(app, ruta.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(rutaLocal)) return null;

        // Sólo se calcula la huella si el tamaño casa: así el patcher no se lee todos los ficheros.
        var esperado = nueva.Files.First(f => f.Path == ruta).Size;
        // Empty string marks a size mismatch and null a missing file; neither equals a manifest
        // hash, so both files get downloaded, while matching sizes still need the hash.
        if (new FileInfo(rutaLocal).Length != esperado) return "";

        using var stream = File.OpenRead(rutaLocal);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// No se pueden sustituir los ficheros de la app mientras está abierta. Por eso la app delega:
    /// se cierra sola y un script de PowerShell espera a que termine, copia los ficheros nuevos y la vuelve a abrir.
    /// </summary>
    private void Apply(string nuevos, string app)
    {
        // The script and log go in the parent of the version folder, so they survive the script
        // deleting that folder.
        var exe = Path.Combine(app, "VirtualDeskManager.exe");
        var aplicador = Path.Combine(Path.GetDirectoryName(nuevos)!, "aplicar.ps1");
        var registro = Path.Combine(Path.GetDirectoryName(nuevos)!, "aplicar.log");

        // The script waits up to 120 seconds for this process, copies with robocopy, deletes the
        // staging folder only when the exit code is below 8 (no failed copies), and restarts the
        // exe in every case. The UTF-8 BOM makes Windows PowerShell read the non-ASCII text as
        // UTF-8.
        File.WriteAllText(aplicador,
            """
            param([int]$Proceso, [string]$Origen, [string]$Destino, [string]$Exe, [string]$Registro)
            "$(Get-Date -Format s) esperando a que se cierre Virtual Desk Manager ($Proceso)" | Out-File $Registro -Encoding utf8
            Wait-Process -Id $Proceso -Timeout 120 -ErrorAction SilentlyContinue
            Start-Sleep -Milliseconds 500
            robocopy $Origen $Destino /E /R:10 /W:1 /NP /NDL /NJH | Out-File $Registro -Append -Encoding utf8
            "$(Get-Date -Format s) robocopy: $LASTEXITCODE" | Out-File $Registro -Append -Encoding utf8
            if ($LASTEXITCODE -lt 8) { Remove-Item -LiteralPath $Origen -Recurse -Force -ErrorAction SilentlyContinue }
            Start-Process -FilePath $Exe
            """, new System.Text.UTF8Encoding(true));

        // ArgumentList passes each argument separately; the script runs hidden, without profile,
        // and with execution policy bypassed for this process.
        var info = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", aplicador, "-Proceso" },
        };
        info.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Trailing backslashes are trimmed so the paths reach robocopy without a final separator.
        info.ArgumentList.Add("-Origen"); info.ArgumentList.Add(nuevos.TrimEnd('\\'));
        info.ArgumentList.Add("-Destino"); info.ArgumentList.Add(app.TrimEnd('\\'));
        info.ArgumentList.Add("-Exe"); info.ArgumentList.Add(exe);
        info.ArgumentList.Add("-Registro"); info.ArgumentList.Add(registro);

        Process.Start(info)?.Dispose();
        _logger.Info("UpdateApplying", ("From", nuevos), ("To", app));
    }

    private void SetStatus(string text)
    {
        Status = text;
        RaiseChanged();
    }

    /// <summary>
    /// Specific connection errors are matched first, then any status code, then remaining network
    /// errors; other exceptions show their message.
    /// </summary>
    private static string Explain(Exception ex) => ex switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } => Loc.Get("Update.ErrorNoConnection"),
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => Loc.Get("Update.ErrorSecure"),
        HttpRequestException { StatusCode: { } code } => Loc.Format("Update.ErrorServer", (int)code),
        HttpRequestException or TaskCanceledException => Loc.Get("Update.ErrorNoConnection"),
        _ => ex.Message,
    };

    /// <summary>
    /// Changed is always raised on the dispatcher, so handlers can touch UI even when the caller
    /// runs on a pool thread.
    /// </summary>
    private void RaiseChanged() => _dispatcher.BeginInvoke(() => Changed?.Invoke(this, EventArgs.Empty));

    public void Dispose()
    {
        // Only stops the timers; a check or download already running continues.
        _timer.Stop();
        _applyTimer.Stop();
    }
}
