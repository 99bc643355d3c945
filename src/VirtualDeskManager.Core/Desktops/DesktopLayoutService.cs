using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Desktops;

/// <summary>
/// Remembers the desktops between sessions.
/// </summary>
/// <remarks>
/// <para>
/// Windows remembers apps, not desktops: when Virtual Desktop Manager
/// starts it finds whatever desktops the machine has, possibly just the
/// one. <c>win+ctrl+1</c> and <c>win+ctrl+2</c> then ask for a desktop
/// that does not exist and are ignored.
/// </para>
/// <para>
/// This service keeps their names and how many there were. On the next
/// start it asks Windows for what is missing and renames what is there.
/// </para>
/// <para>
/// A desktop already open before the restore keeps whatever position
/// it had, and therefore keeps its shortcut.
/// </para>
/// </remarks>
public sealed class DesktopLayoutService(
    IVirtualDesktopService desktops,
    IConfigurationService configuration,
    IAppLogger? logger = null)
{
    private readonly IVirtualDesktopService _desktops = desktops;
    private readonly IConfigurationService _configuration = configuration;
    private readonly IAppLogger _logger = logger ?? NullAppLogger.Instance;

    /// <summary>
    /// Saves the current layout.
    /// </summary>
    /// <returns>
    /// Whether anything changed. The file is rewritten only then.
    /// </returns>
    public bool Remember()
    {
        // Without enumeration there is nothing to compare against, so the saved layout is left as
        // it was rather than cleared.
        if (!_desktops.Capabilities.CanEnumerateDesktops)
        {
            return false;
        }

        var current = _desktops.GetDesktops();
        // An empty list means the desktops could not be read, not that there are none; saving it
        // would erase the layout the next start needs.
        if (current.Count == 0)
        {
            return false;
        }

        var layout = DesktopLayout.From(current);
        // Comparing first keeps the file untouched when nothing changed, so repeated calls cost no
        // write.
        if (layout.Matches(_configuration.Settings.Desktops))
        {
            return false;
        }

        _configuration.Settings.Desktops = layout;
        _configuration.SaveSettings();

        _logger.Debug("DesktopOperation", ("Operation", "RememberLayout"), ("Desktops", layout.Count));
        return true;
    }

    /// <summary>
    /// Brings the desktops back to what <see cref="Remember"/> saved.
    /// </summary>
    public RestoreOutcome Restore()
    {
        var settings = _configuration.Settings;
        if (!settings.RestoreDesktopLayout)
        {
            return new RestoreOutcome(0, 0, Skipped: true, Reason: "disabled in settings");
        }

        var saved = settings.Desktops;
        if (saved.IsEmpty)
        {
            return new RestoreOutcome(0, 0, Skipped: true, Reason: "nothing saved yet");
        }

        if (!_desktops.Capabilities.CanEnumerateDesktops)
        {
            return new RestoreOutcome(0, 0, Skipped: true, Reason: "the backend cannot enumerate desktops");
        }

        // Read again here rather than trusted from settings: the count to create is the difference
        // between what was saved and what exists now.
        var current = _desktops.GetDesktops();
        if (current.Count == 0)
        {
            return new RestoreOutcome(0, 0, Skipped: true, Reason: "the desktops could not be read");
        }

        // Zero or negative when there are already as many desktops as were saved, or more; the
        // loop below then creates nothing and extra desktops are never removed.
        var missing = saved.Count - current.Count;
        var created = 0;

        // Checked before anything is created, so a backend that cannot create leaves the desktops
        // exactly as they were instead of half restored.
        if (missing > 0 && !_desktops.Capabilities.CanCreateDesktop)
        {
            return new RestoreOutcome(0, 0, Skipped: true, Reason: "the backend cannot create desktops");
        }

        // Taken before creating, because creating a desktop may switch to it; Guid.Empty means the
        // current one was unknown and no switch back is tried.
        var startedOn = _desktops.GetCurrentDesktop()?.Id ?? Guid.Empty;

        for (var index = 0; index < missing; index++)
        {
            if (_desktops.CreateDesktop() is null)
            {
                // The rest is not retried.
                _logger.Warn(
                    "DesktopOperationFailed",
                    ("Operation", "RestoreLayout"),
                    ("Reason", "a desktop could not be created; the rest is skipped"));
                break;
            }

            created++;
        }

        // Runs after creation so the new desktops are renamed too; names are matched by position.
        var renamed = Rename(saved);

        // Put back the desktop that was open before the restore.
        if (startedOn != Guid.Empty && _desktops.GetCurrentDesktop()?.Id != startedOn)
        {
            _desktops.SwitchToDesktop(startedOn);
        }

        if (created > 0 || renamed > 0)
        {
            _logger.Info("DesktopOperation",
                ("Operation", "RestoreLayout"),
                ("Created", created),
                ("Renamed", renamed));
        }

        // Saves what actually exists now, so a partial restore is what the next start compares
        // against.
        Remember();
        return new RestoreOutcome(created, renamed, Skipped: false);
    }

    private int Rename(DesktopLayout saved)
    {
        if (!_desktops.Capabilities.CanRenameDesktop)
        {
            return 0;
        }

        // Read again because the list taken in Restore predates the created desktops.
        var current = _desktops.GetDesktops();
        var renamed = 0;
        for (var index = 0; index < current.Count && index < saved.Names.Count; index++)
        {
            var name = saved.Names[index];
            // An empty saved name leaves the desktop's own name alone, and an identical one is
            // skipped so it is not counted as renamed.
            if (string.IsNullOrEmpty(name) || string.Equals(current[index].Name, name, StringComparison.Ordinal))
            {
                continue;
            }

            if (_desktops.SetDesktopName(current[index].Id, name).IsSuccess)
            {
                renamed++;
            }
        }

        return renamed;
    }

    public sealed record RestoreOutcome(int Created, int Renamed, bool Skipped, string? Reason = null);
}
