using System.IO;
using VirtualDeskManager.Core.Diagnostics;

namespace VirtualDeskManager.Windows.Shell;

/// <summary>
/// The Send To shortcuts VDesk writes.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="RemoveAll"/> finds every file carrying the <see cref="Suffix"/>, so VDesk's shortcuts
/// can be told from the user's own files.
/// </para>
/// </remarks>
public static class SendToShortcuts
{
    /// <summary>The distinguishing tail of every Send To shortcut VDesk writes: <c>&lt;program&gt; (Vdesk).lnk</c>.</summary>
    public const string Suffix = " (Vdesk).lnk";

    /// <summary>
    /// Deletes every VDesk Send To shortcut. A missing folder means there is nothing to do; a file
    /// that cannot be deleted is logged and skipped.
    /// </summary>
    public static void RemoveAll(IAppLogger logger)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
        // An empty path from GetFolderPath means the folder is not defined for this user.
        if (folder.Length == 0 || !Directory.Exists(folder)) return;

        // The pattern matches only names ending in the suffix, so user files in Send To are left
        // alone.
        foreach (var path in Directory.EnumerateFiles(folder, "*" + Suffix))
        {
            // Only IO and access errors are caught; anything else propagates to the caller.
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.Warn("SendToShortcutFailed", e.Message, ("File", Path.GetFileName(path)));
            }
        }
    }
}
