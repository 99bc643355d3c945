namespace VirtualDeskManager.Core.Diagnostics;

using System.Text;

/// <summary>
/// El logger de la aplicación: un fichero de texto por día en la carpeta indicada, con rotación
/// por borrado (se conservan los últimos <see cref="DefaultRetainedFiles" /> días, sin tope de
/// tamaño) y un anillo en memoria con las líneas recientes.
/// </summary>
/// <remarks>
/// Es sincrónico y secuencial: cada línea se vuelca al fichero desde el hilo que la escribe, con
/// un cerrojo breve. Lo que no supera el nivel mínimo se rechaza sin tocar disco ni cerrojo. Si
/// el fichero no se puede escribir (disco lleno, sin permisos), el logger lo abandona en
/// silencio: un logger que pudiera tumbar la aplicación por la ausencia de un log sería peor que
/// el propio silencio que intenta resolver.
/// </remarks>
public sealed class FileAppLogger : IAppLogger, IDisposable {
    /// <summary>Días de log que se conservan; el resto se borra en el arranque y en cada día nuevo.</summary>
    private const int DefaultRetainedFiles = 7;

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly int _retainedFiles;
    private readonly Queue<string> _recent = new();
    /// <summary>
    /// MinValue never equals today, so the first write always opens a file.
    /// </summary>
    private DateTime _currentDay = DateTime.MinValue;
    private StreamWriter? _writer;
    private bool _disposed;

    public const int RecentCapacity = 3000;

    public FileAppLogger(string directory, LogLevel minimumLevel = LogLevel.Information, int retainedFiles = DefaultRetainedFiles) {
        _directory = directory;
        // Clamped to at least one day, so zero or negative still keeps today's file.
        _retainedFiles = Math.Max(1, retainedFiles);
        MinimumLevel = minimumLevel;
    }

    public LogLevel MinimumLevel { get; set; }

    /// <summary>Cada línea registrada que supera el nivel mínimo, una vez guardada.</summary>
    public event Action<string>? LineWritten;

    /// <summary>Lo registrado desde el arranque, hasta <see cref="RecentCapacity" /> líneas, en orden cronológico.</summary>
    public IReadOnlyList<string> Recent() {
        lock (_gate) {
            return _recent.ToArray();
        }
    }

    public bool IsEnabled(LogLevel level) {
        // None disables everything even though it sorts above Error.
        return level >= MinimumLevel && MinimumLevel != LogLevel.None;
    }

    public void Log(
        LogLevel level,
        string eventName,
        string? message,
        Exception? exception,
        params (string Key, object? Value)[] properties) {
        if (!IsEnabled(level)) {
            return;
        }

        // Formatting happens outside the lock to keep the critical section short.
        var line = Format(level, eventName, message, exception, properties);

        lock (_gate) {
            // Writes after Dispose are silently dropped rather than reopening the file.
            if (_disposed) {
                return;
            }

            // The ring keeps the line even when the disk write below fails.
            _recent.Enqueue(line);
            while (_recent.Count > RecentCapacity) {
                _recent.Dequeue();
            }

            try {
                GetWriter().WriteLine(line);
            } catch {
                // Disco lleno o sin permisos: el fichero se abandona, la línea ya queda en memoria.
            }
        }

        // Fuera del cerrojo; un manejador que falle no tumba al que registra.
        try {
            // Raised even if the file write failed; the line is in the ring by then.
            LineWritten?.Invoke(line);
        } catch { }
    }

    /// <summary>Carpeta del log.</summary>
    public string LogDirectory => _directory;

    private static string Format(
        LogLevel level,
        string eventName,
        string? message,
        Exception? exception,
        (string Key, object? Value)[] properties) {
        var builder = new StringBuilder();
        builder
            .Append('[')
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
            .Append(' ')
            .Append(Abbreviate(level))
            .Append("] ")
            .Append(eventName);

        if (!string.IsNullOrWhiteSpace(message)) {
            builder.Append(" | ").Append(message);
        }

        foreach ((var key, var value) in properties) {
            builder.Append(' ').Append(key).Append('=').Append(FormatValue(value));
        }

        if (exception is not null) {
            // The exception text goes on following lines, so one entry can span several lines in
            // the file.
            builder.AppendLine();
            builder.Append(exception);
        }

        return builder.ToString();
    }

    private static string FormatValue(object? value) {
        return value switch {
            null => "null",
            "" => "\"\"",
            string text => text,
            // Manejos y direcciones en hex.
            nint handle => "0x" + handle.ToString("X"),
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "null",
        };
    }

    private static string Abbreviate(LogLevel level) {
        return level switch {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            _ => "___",
        };
    }

    /// <summary>Llamar con el cerrojo tomado: abre (o rota al cambiar el día) el fichero del día en curso.</summary>
    private StreamWriter GetWriter() {
        // Comparing the day on each write rotates to a new file at the first line after midnight.
        var today = DateTime.Today;
        if (_writer is not null && _currentDay == today) {
            return _writer;
        }

        _writer?.Dispose();
        _writer = null;

        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"vdm-{today:yyyyMMdd}.log");

        // Append keeps earlier lines from the same day across restarts; ReadWrite share lets the
        // file be opened for reading while it is written.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        // AutoFlush puts each line on disk at once, so a crash loses nothing already logged.
        _writer = new StreamWriter(stream, System.Text.Encoding.UTF8) { AutoFlush = true };
        _currentDay = today;

        // Purging runs only when a file is opened: at startup and on each new day.
        PurgeOldFiles();
        return _writer;
    }

    /// <summary>Borra los ficheros más antiguos que los <see cref="_retainedFiles" /> días conservados. Solo con el cerrojo tomado; un fichero bloqueado por otro no cuenta y se reintenta en la próxima purga.</summary>
    private void PurgeOldFiles() {
        try {
            var files = Directory.GetFiles(_directory, "vdm-*.log");
            // With retainedFiles = 7 and nine files, the two oldest dates are deleted.
            if (files.Length <= _retainedFiles) {
                return;
            }

            // El nombre lleva la fecha (vdm-yyyyMMdd.log), así que orden alfabético = cronológico.
            foreach (var stale in files.OrderByDescending(f => f).Skip(_retainedFiles)) {
                try {
                    File.Delete(stale);
                } catch {
                    // En uso o bloqueado: lo recoge la próxima purga.
                }
            }
        } catch {
            // El log no debe poder tumbar nada ni por un recuento de directorio fallido.
        }
    }

    public void Dispose() {
        lock (_gate) {
            if (_disposed) {
                return;
            }

            // Set before disposing the writer so no later Log reaches it.
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
