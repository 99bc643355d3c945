namespace VirtualDeskManager.Core.Backup;

/// <summary>How a backup operation went.</summary>
/// <param name="Ok">Whether it succeeded.</param>
/// <param name="Message">What to tell the user.</param>
/// <param name="Path">The file written, when there is one.</param>
public sealed record BackupOutcome(bool Ok, string Message, string? Path);
