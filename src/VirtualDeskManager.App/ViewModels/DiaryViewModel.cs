using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;

using Clipboard = System.Windows.Clipboard;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>
///     La pestaña "Diario" de los Ajustes: el registro de la aplicación en vivo. Aquí no se interviene el trabajo:
///     se mira, se filtra, se copia o se abre su carpeta.
/// </summary>
public sealed class DiaryViewModel : ObservableObject
{
    /// <summary>Las líneas que se muestran como mucho.</summary>
    private const int Shown = 2_000;

    private readonly FileAppLogger _logger;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _flush;
    private readonly List<string> _incoming = new();
    private string _filter = "";
    private bool _paused;
    private string _feedback = "";

    public DiaryViewModel(FileAppLogger logger, Dispatcher dispatcher)
    {
        _logger = logger;
        _dispatcher = dispatcher;

        CopyCommand = new(Copy);
        OpenFolderCommand = new(OpenFolder);
        ClearCommand = new(() => Lines.Clear());

        // Lo nuevo entra en bloque, no línea a línea: un solo repintado de la lista por cada pasada.
        _flush = new(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) => Flush(), dispatcher);

        // The logger may write from any thread; this only queues under the lock, and the list is
        // updated in Flush.
        logger.LineWritten += line =>
        {
            lock (_incoming)
            {
                _incoming.Add(line);
            }
        };

        Reload();
        _flush.Start();
    }

    public ObservableCollection<string> Lines { get; } = new();

    public RelayCommand CopyCommand { get; }

    public RelayCommand OpenFolderCommand { get; }

    public RelayCommand ClearCommand { get; }

    /// <summary>
    ///     Se dispara cuando entra algo nuevo: para que la pestaña autodesplace.
    /// </summary>
    public event EventHandler? Appended;

    /// <summary>El filtro sobre el texto de la línea (contiene, sin distinguir mayúsculas).</summary>
    public string Filter
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value ?? ""))
            {
                Reload();
            }
        }
    }

    /// <summary>Pausa: no entra nada nuevo en la lista; al reanudar se recarga todo lo reciente.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            if (Set(ref _paused, value) && !value)
            {
                Reload();
            }
        }
    }

    /// <summary>Lo que ha hecho el último "Copiar" o "Abrir carpeta".</summary>
    public string Feedback
    {
        get => _feedback;
        private set => Set(ref _feedback, value);
    }

    private bool Passes(string line) => _filter.Trim().Length == 0 || line.Contains(_filter.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Vuelve a llenar la lista con lo reciente que pasa el filtro y descarta lo que esperaba en la cola.</summary>
    private void Reload()
    {
        // The queue is cleared before reading Recent(); queued lines are assumed to be in Recent()
        // already, so they would otherwise show twice.
        lock (_incoming)
        {
            _incoming.Clear();
        }

        Lines.Clear();
        // The filter runs before the cap: up to 2,000 matching lines, not the matches among the
        // last 2,000.
        foreach (string line in _logger.Recent().Where(Passes).TakeLast(Shown))
        {
            Lines.Add(line);
        }

        Appended?.Invoke(this, EventArgs.Empty);
    }

    private void Flush()
    {
        List<string> batch;
        lock (_incoming)
        {
            // The batch is copied and the queue emptied under the lock, so the UI work happens
            // outside it.
            if (_incoming.Count == 0)
            {
                return;
            }

            batch = new(_incoming);
            _incoming.Clear();
        }

        // While paused, the batch is dropped, not kept; resuming reloads from the logger instead.
        if (_paused)
        {
            return;
        }

        bool added = false;
        foreach (string line in batch.Where(Passes))
        {
            Lines.Add(line);
            added = true;
        }

        // Como mucho, las últimas líneas que caben.
        while (Lines.Count > Shown)
        {
            Lines.RemoveAt(0);
        }

        if (added)
        {
            Appended?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Copy()
    {
        try
        {
            // Copies only the visible lines, which are already filtered and capped.
            Clipboard.SetText(string.Join(Environment.NewLine, Lines));
            Feedback = Loc.Format("Diary.Copied", Lines.Count);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            Feedback = Loc.Get("Diary.ClipboardBusy");
        }
    }

    private void OpenFolder()
    {
        try
        {
            // The path is quoted so a folder with spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_logger.LogDirectory}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Feedback = e.Message;
        }
    }
}
