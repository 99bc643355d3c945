using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>Una copia vista desde la página de Ajustes ⇢ Cuenta y copia.</summary>
public sealed class BackupSnapshotRow
{
    public BackupSnapshotRow(BackupSnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public BackupSnapshot Snapshot { get; }

    /// <summary>La fecha y hora, ya en la hora local.</summary>
    public string Taken
        => Snapshot.Taken.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>Por qué se hizo la copia, en palabras de la interfaz.</summary>
    public string Origin
        => Snapshot.Origin switch
        {
            "automatic" => Loc.Get("Backup.OriginAutomatic"),
            "manual" => Loc.Get("Backup.OriginManual"),
            "before-restore" => Loc.Get("Backup.OriginBeforeRestore"),
            "export" => Loc.Get("Backup.OriginExport"),
            _ => Snapshot.Origin,
        };

    /// <summary>El nombre del equipo, tal y como viaja dentro de la copia.</summary>
    public string Machine => Snapshot.Machine;

    /// <summary>Dónde está: en la nube o en esta máquina.</summary>
    public string Where
        => Snapshot.IsCloud ? Loc.Get("Backup.WhereCloud") : Loc.Get("Backup.WhereLocal");

    /// <summary>Su tamaño, en KB y nunca por debajo de uno.</summary>
    public string Size
        => Math.Max(1, (Snapshot.Bytes + 512) / 1024) + " KB";
}

/// <summary>
///     La página de Ajustes ⇢ Cuenta y copia: qué copias se guardan, para verlas, restaurarlas o borrarlas.
/// </summary>
public sealed class BackupViewModel : ObservableObject
{
    private readonly ConfigurationBackupService _backups;
    private BackupSnapshotRow? _selected;

    public BackupViewModel(ConfigurationBackupService backups)
    {
        _backups = backups;
        Refresh();
    }

    public ObservableCollection<BackupSnapshotRow> Snapshots { get; } = new();

    public BackupSnapshotRow? Selected
    {
        get => _selected;
        set
        {
            // The dependent flags are raised only when the selection actually changed.
            if (Set(ref _selected, value))
            {
                Raise(nameof(HasSelection));
                Raise(nameof(CanDelete));
            }
        }
    }

    public bool HasSnapshots => Snapshots.Count > 0;

    public bool HasSelection => _selected is not null;

    /// <summary>
    ///     Una copia en la nube no se borra desde aquí: se quita desde su carpeta.
    /// </summary>
    public bool CanDelete => _selected is { Snapshot.IsCloud: false };

    /// <summary>Las copias al día, conservando la selección si la copia sigue ahí.</summary>
    public void Refresh()
    {
        // The selection is kept by path, because every refresh builds new row objects.
        string? selectedPath = _selected?.Snapshot.Path;

        Snapshots.Clear();
        foreach (BackupSnapshot shot in _backups.Snapshots())
        {
            Snapshots.Add(new BackupSnapshotRow(shot));
        }

        // If the selected copy is gone, the selection becomes null.
        Selected = Snapshots.FirstOrDefault(s => s.Snapshot.Path == selectedPath);

        Raise(nameof(HasSnapshots));
    }

    /// <summary>Restaura la copia elegida.</summary>
    public BackupOutcome Restore()
        => _selected is null
            ? new BackupOutcome(false, "", null)
            : _backups.RestoreFrom(_selected.Snapshot.Path);

    /// <summary>Borra la copia elegida, si está en esta máquina.</summary>
    public BackupOutcome Delete()
    {
        if (_selected is null)
        {
            return new BackupOutcome(false, "", null);
        }

        var outcome = _backups.Delete(_selected.Snapshot);
        // The list is refreshed whatever the outcome, so it matches what is on disk.
        Refresh();
        return outcome;
    }
}
