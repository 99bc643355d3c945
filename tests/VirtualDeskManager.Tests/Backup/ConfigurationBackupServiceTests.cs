/*
 * Wires a JSON configuration service and a backup service over a per-test temporary folder,
 * setting the backup service as the configuration's History so each save passes through it. Tests
 * change settings with SaveOffset, which writes one numbered marker, and read snapshots filtered
 * by their origin: "manual", "automatic", "before-restore", or cloud copies flagged IsCloud. To
 * check a restore, a test calls RestoreFrom, then Reload, then reads the values back. A second
 * configuration built by Join in a sibling folder stands in for another machine.
 */
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using Xunit;

namespace VirtualDeskManager.Tests.Backup;

/// <summary>Backups through the configuration service, joined as AppHost joins them.</summary>
public sealed class ConfigurationBackupServiceTests : IDisposable
{
    /// <summary>
    /// The "N" format gives a GUID with no hyphens, so each test instance gets its own root and no
    /// files are shared between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vdm-backup-" + Guid.NewGuid().ToString("N"));
    private readonly JsonConfigurationService _configuration;
    private readonly ConfigurationBackupService _backup;

    public ConfigurationBackupServiceTests()
    {
        (_configuration, _backup) = Join(Path.Combine(_root, "config"));
    }

    /// <summary>
    /// Deletes the whole root recursively, which also removes the "other", "cloud" and exported
    /// files that tests create under it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds one configuration and backup pair on a folder; tests call it again to make an
    /// independent second installation.
    /// </summary>
    private static (JsonConfigurationService, ConfigurationBackupService) Join(string folder)
    {
        var paths = new ConfigurationPaths(folder);
        var configuration = new JsonConfigurationService(paths);
        // The backup reads its settings through a delegate, so changes a test makes to
        // Settings.Backup after Join, such as HistoryLimit, AutomaticHistory or CopyToCloud, apply
        // to the next save.
        var backup = new ConfigurationBackupService(paths, () => configuration.Settings.Backup, "1.2.3", NullAppLogger.Instance);
        configuration.History = backup;
        configuration.Load();
        return (configuration, backup);
    }

    /// <summary>
    /// Each call is one settings change, and TitleBarButtonOffset serves as the marker that tells
    /// restored files apart.
    /// </summary>
    private void SaveOffset(int offset)
    {
        _configuration.Settings.TitleBarButtonOffset = offset;
        _configuration.SaveSettings();
    }

    private List<BackupSnapshot> Snapshots(string origin) => _backup.Snapshots().Where(s => s.Origin == origin).ToList();

    [Fact]
    public void A_copy_made_now_restores_settings_and_hotkeys_after_a_snapshot_of_the_current_files()
    {
        Assert.Empty(_backup.Snapshots());   // a fresh installation's first writes keep nothing
        SaveOffset(7);
        var hotkeys = _configuration.Hotkeys.Count;

        var saved = _backup.BackupNow();
        Assert.True(saved.Ok, saved.Message);
        var copy = Assert.Single(Snapshots("manual"));
        Assert.Equal(saved.Path, copy.Path);
        Assert.Equal(Environment.MachineName, copy.Machine);
        Assert.False(copy.IsCloud);
        Assert.True(copy.Bytes > 0);

        // Changing both files after the copy gives the restore something to undo in settings and
        // in hotkeys.
        SaveOffset(9);
        _configuration.SaveHotkeys([]);
        var restored = _backup.RestoreFrom(copy.Path);
        Assert.True(restored.Ok, restored.Message);
        // RestoreFrom writes files, and the in-memory settings show them only after Reload.
        _configuration.Reload();

        Assert.Equal(7, _configuration.Settings.TitleBarButtonOffset);
        Assert.Equal(hotkeys, _configuration.Hotkeys.Count);
        // The files it replaced are kept too, so the restore itself can be undone.
        var before = Assert.Single(Snapshots("before-restore"));
        // Restoring the before-restore snapshot brings back offset 9 and the empty hotkey list
        // written just before the first restore.
        Assert.True(_backup.RestoreFrom(before.Path).Ok);
        _configuration.Reload();
        Assert.Equal(9, _configuration.Settings.TitleBarButtonOffset);
        Assert.Empty(_configuration.Hotkeys);
    }

    [Fact]
    public void An_exported_file_imports_on_another_configuration()
    {
        SaveOffset(42);
        _configuration.Settings.Language = "fr";
        _configuration.SaveSettings();
        var file = Path.Combine(_root, "exported.vdesk");

        var exported = _backup.ExportTo(file);
        Assert.True(exported.Ok, exported.Message);

        // A separate folder under the same root, so the import starts from a configuration that
        // has none of these changes.
        var (other, otherBackup) = Join(Path.Combine(_root, "other"));
        Assert.True(otherBackup.RestoreFrom(file).Ok);
        other.Reload();

        Assert.Equal(42, other.Settings.TitleBarButtonOffset);
        Assert.Equal("fr", other.Settings.Language);
        Assert.Equal(_configuration.Hotkeys.Select(h => h.Id), other.Hotkeys.Select(h => h.Id));
    }

    [Theory]
    [InlineData("not json at all")]
    [InlineData("{ \"machine\": \"elsewhere\" }")]
    public void A_file_that_is_no_backup_is_refused_and_changes_nothing(string text)
    {
        SaveOffset(5);
        // The settings file text is captured so the check below can compare it character for
        // character after both refused restores.
        var settings = File.ReadAllText(_configuration.Paths.Settings);
        var file = Path.Combine(_root, "bad.vdesk");
        File.WriteAllText(file, text);

        Assert.False(_backup.RestoreFrom(file).Ok);
        // A path with no file must fail too, not only unreadable content.
        Assert.False(_backup.RestoreFrom(Path.Combine(_root, "missing.vdesk")).Ok);

        Assert.Equal(settings, File.ReadAllText(_configuration.Paths.Settings));
        // No before-restore snapshot is expected, so a refused file leaves no trace in the history
        // either.
        Assert.Empty(Snapshots("before-restore"));
    }

    [Fact]
    public void Each_change_keeps_the_previous_files_up_to_the_history_limit()
    {
        // Five saves against a limit of three: the automatic list is cut to three, and the newest
        // of them holds offset 4, the state before the fifth save.
        _configuration.Settings.Backup.HistoryLimit = 3;
        for (var offset = 1; offset <= 5; offset++)
        {
            SaveOffset(offset);
        }
        _backup.BackupNow();

        var automatic = Snapshots("automatic");
        Assert.Equal(3, automatic.Count);
        // Only automatic copies count against the limit.
        Assert.Single(Snapshots("manual"));

        // The newest holds the files as they were before the last change.
        Assert.True(_backup.RestoreFrom(automatic[0].Path).Ok);
        _configuration.Reload();
        Assert.Equal(4, _configuration.Settings.TitleBarButtonOffset);
    }

    [Fact]
    public void Without_history_a_change_keeps_no_copy()
    {
        // With AutomaticHistory off, ordinary saves make no snapshot of any kind.
        _configuration.Settings.Backup.AutomaticHistory = false;
        SaveOffset(1);
        SaveOffset(2);

        Assert.Empty(_backup.Snapshots());
    }

    [Fact]
    public void A_change_is_copied_to_the_chosen_cloud_folder_only_when_cloud_copies_are_on()
    {
        var cloud = Path.Combine(_root, "cloud");
        // The shared file's location comes from CloudFolder for the chosen folder, so the test
        // knows where the copy should appear.
        var shared = new CloudFolder(CloudProvider.OneDrive, cloud).File;
        _configuration.Settings.Backup.CloudFolder = cloud;
        // CopyToCloud is still off here, so setting a folder alone must not create the shared
        // file.
        SaveOffset(1);
        Assert.False(File.Exists(shared));

        _configuration.Settings.Backup.CopyToCloud = true;
        SaveOffset(2);

        Assert.True(File.Exists(shared));
        var copy = Assert.Single(_backup.Snapshots(), s => s.IsCloud);
        Assert.Equal(shared, copy.Path);

        // The shared copy restores like any other, e.g. on a second machine.
        var (other, otherBackup) = Join(Path.Combine(_root, "other"));
        Assert.True(otherBackup.RestoreFrom(shared).Ok);
        other.Reload();
        Assert.Equal(2, other.Settings.TitleBarButtonOffset);
        // The cloud folder setting is part of the restored settings, so it travels to the second
        // configuration as well.
        Assert.Equal(cloud, other.Settings.Backup.CloudFolder);

        // A change whose write fails still ends what its copy began: the files as they stand reach the cloud.
        File.Delete(shared);
        // A directory named like settings.json plus ".tmp" makes the next save fail; the test
        // expects one issue naming settings.json and still expects the deleted shared file to
        // reappear.
        Directory.CreateDirectory(_configuration.Paths.Settings + ".tmp");
        SaveOffset(3);
        Assert.Equal("settings.json", Assert.Single(_configuration.Issues).File);
        Assert.True(File.Exists(shared));
    }

    [Fact]
    public void A_deleted_copy_leaves_the_list()
    {
        // A manual copy is the only snapshot here, since this test makes no other change.
        _backup.BackupNow();
        var copy = Assert.Single(_backup.Snapshots());

        Assert.True(_backup.Delete(copy).Ok);

        Assert.Empty(_backup.Snapshots());
    }
}
