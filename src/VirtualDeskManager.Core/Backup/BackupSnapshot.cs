namespace VirtualDeskManager.Core.Backup;

/// <summary>One .vdesk copy of the configuration, as its file describes itself.</summary>
/// <param name="Path">The copy's file, which also identifies it.</param>
/// <param name="Taken">When the copy was made.</param>
/// <param name="Origin">Why it was made: "automatic", "manual", "before-restore" or "export".</param>
/// <param name="Machine">The name of the machine it was made on.</param>
/// <param name="IsCloud">Whether it is the shared copy in the cloud folder.</param>
/// <param name="Bytes">The size of the file.</param>
public sealed record BackupSnapshot(string Path, DateTimeOffset Taken, string Origin, string Machine, bool IsCloud, long Bytes);
