using System.Globalization;
using System.Text.Json;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.Core.Backup;

/// <summary>
/// Copies of the settings, hotkeys and rules as one .vdesk file each: a history taken before every
/// change, copies made on request, exports, and the shared copy in a cloud folder after a change.
/// </summary>
/// <remarks>
/// A .vdesk file is a JSON object holding the three files' texts (null for a file that did not
/// exist) with the machine, origin, time and application version it was made with.
/// </remarks>
public sealed class ConfigurationBackupService : IConfigurationHistory
{
    private const string Extension = ".vdesk";
    private const string Automatic = "automatic";

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented               = true,
    };

    private readonly ConfigurationPaths _paths;
    private readonly Func<BackupSettings> _settings;
    private readonly string _appVersion;
    private readonly IAppLogger _logger;

    public ConfigurationBackupService(ConfigurationPaths paths, Func<BackupSettings> settings, string appVersion, IAppLogger logger)
    {
        _paths      = paths;
        _settings   = settings;
        _appVersion = appVersion;
        _logger     = logger;
    }

    /// <summary>The sync roots of the cloud providers found on this machine.</summary>
    public IEnumerable<CloudFolder> CloudFolders
    {
        get
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                var root = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root) && roots.Add(root))
                {
                    yield return new CloudFolder(CloudProvider.OneDrive, root);
                }
            }

            // Google Drive mounts a drive holding "My Drive"; its older client used a folder in the profile.
            var googleRoots = Environment.GetLogicalDrives()
                .Select(drive => Path.Combine(drive, "My Drive"))
                .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive"));
            foreach (var root in googleRoots)
            {
                if (Directory.Exists(root) && roots.Add(root))
                {
                    yield return new CloudFolder(CloudProvider.GoogleDrive, root);
                }
            }
        }
    }

    /// <summary>Takes an automatic copy of the files about to change, keeping at most the history limit of them.</summary>
    public void BeforeChange()
    {
        var settings = _settings();
        // Until the first load has written all three files there is nothing worth keeping.
        if (!settings.AutomaticHistory || !new[] { _paths.Settings, _paths.Hotkeys, _paths.Rules }.All(File.Exists))
        {
            return;
        }

        try
        {
            Write(NewSnapshotPath(Automatic), Automatic);
            // The names start with the time, so the newest sort first.
            var old = Directory.GetFiles(_paths.Backups, "*-" + Automatic + Extension)
                .OrderByDescending(file => file, StringComparer.Ordinal)
                .Skip(settings.HistoryLimit);
            foreach (var file in old)
            {
                File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // A failed copy must not stop the change itself.
            Failed(ex, _paths.Backups);
        }
    }

    /// <summary>Writes the changed files to the chosen cloud folder when cloud copies are on.</summary>
    public void AfterChange()
    {
        var settings = _settings();
        if (settings.CopyToCloud && settings.CloudFolder.Length > 0)
        {
            Save(CloudFile(settings.CloudFolder), Automatic);
        }
    }

    /// <summary>The local copies and the cloud copy, newest first.</summary>
    public IEnumerable<BackupSnapshot> Snapshots()
    {
        var local = Directory.Exists(_paths.Backups) ? Directory.GetFiles(_paths.Backups, "*" + Extension) : [];
        var root = _settings().CloudFolder;
        var cloud = root.Length > 0 && File.Exists(CloudFile(root)) ? [CloudFile(root)] : Array.Empty<string>();

        return local.Select(file => Describe(file, false))
            .Concat(cloud.Select(file => Describe(file, true)))
            .OfType<BackupSnapshot>()
            .OrderByDescending(snapshot => snapshot.Taken)
            .ToList();
    }

    public BackupOutcome BackupNow() => Save(NewSnapshotPath("manual"), "manual");

    public BackupOutcome ExportTo(string path) => Save(path, "export");

    /// <summary>Writes a copy's files back over the configuration, after a copy of the current files.</summary>
    /// <remarks>The caller reloads the configuration when this succeeds.</remarks>
    public BackupOutcome RestoreFrom(string path)
    {
        try
        {
            var document = Read(path);
            Write(NewSnapshotPath("before-restore"), "before-restore");
            foreach (var (target, text) in new[] { (_paths.Settings, document.Settings), (_paths.Hotkeys, document.Hotkeys), (_paths.Rules, document.Rules) })
            {
                if (text is not null)
                {
                    File.WriteAllText(target, text);
                }
            }
            _logger.Info(LogEvents.BackupRestored, ("File", path), ("Machine", document.Machine), ("Taken", document.Taken));
            return new BackupOutcome(true, Loc.Get("Backup.Restored"), null);
        }
        catch (Exception ex)
        {
            return Failed(ex, path);
        }
    }

    public BackupOutcome Delete(BackupSnapshot snapshot)
    {
        try
        {
            File.Delete(snapshot.Path);
            return new BackupOutcome(true, Loc.Get("Backup.Deleted"), null);
        }
        catch (Exception ex)
        {
            return Failed(ex, snapshot.Path);
        }
    }

    private BackupOutcome Save(string path, string origin)
    {
        try
        {
            Write(path, origin);
            return new BackupOutcome(true, Loc.Format("Backup.Saved", path), path);
        }
        catch (Exception ex)
        {
            return Failed(ex, path);
        }
    }

    private void Write(string path, string origin)
    {
        var document = new BackupDocument
        {
            Machine    = Environment.MachineName,
            Origin     = origin,
            Taken      = DateTimeOffset.Now,
            AppVersion = _appVersion,
            Settings   = File.Exists(_paths.Settings) ? File.ReadAllText(_paths.Settings) : null,
            Hotkeys    = File.Exists(_paths.Hotkeys) ? File.ReadAllText(_paths.Hotkeys) : null,
            Rules      = File.Exists(_paths.Rules) ? File.ReadAllText(_paths.Rules) : null,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(document, SerializerOptions));
        _logger.Info(LogEvents.BackupSaved, ("Origin", origin), ("File", path));
    }

    private static BackupDocument Read(string path)
    {
        var document = JsonSerializer.Deserialize<BackupDocument>(File.ReadAllText(path), SerializerOptions);
        // A copy holds at least one of the three files; anything else is some other JSON file.
        return document is { Settings: not null } or { Hotkeys: not null } or { Rules: not null }
            ? document
            : throw new InvalidDataException(Loc.Get("Backup.NotABackup"));
    }

    private static BackupSnapshot? Describe(string path, bool isCloud)
    {
        try
        {
            var document = Read(path);
            return new BackupSnapshot(path, document.Taken, document.Origin, document.Machine, isCloud, new FileInfo(path).Length);
        }
        catch (Exception)
        {
            // A file that cannot be read is not offered for restoring.
            return null;
        }
    }

    private string NewSnapshotPath(string origin) => Path.Combine(
        _paths.Backups,
        DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + "-" + origin + Extension);

    // The shared file's place depends on the root alone, whichever provider synchronises it.
    private static string CloudFile(string root) => new CloudFolder(CloudProvider.OneDrive, root).File;

    private BackupOutcome Failed(Exception ex, string path)
    {
        _logger.Error(LogEvents.BackupFailed, ex, ("File", path));
        return new BackupOutcome(false, Loc.Format("Backup.Failed", ex.Message), null);
    }

    /// <summary>The contents of a .vdesk file.</summary>
    private sealed class BackupDocument
    {
        public string Machine { get; set; } = "";

        public string Origin { get; set; } = "";

        public DateTimeOffset Taken { get; set; }

        public string AppVersion { get; set; } = "";

        public string? Settings { get; set; }

        public string? Hotkeys { get; set; }

        public string? Rules { get; set; }
    }
}
