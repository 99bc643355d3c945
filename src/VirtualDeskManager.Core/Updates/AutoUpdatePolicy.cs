namespace VirtualDeskManager.Core.Updates;

/// <summary>When updates that install themselves are looked for and applied.</summary>
public static class AutoUpdatePolicy
{
    private static readonly TimeSpan IdleBeforeRestart = TimeSpan.FromMinutes(10);

    /// <summary>How often to check while updates install themselves; more often than the daily check.</summary>
    public static TimeSpan CheckEvery { get; } = TimeSpan.FromHours(4);

    /// <summary>Whether the user has been away long enough that a restart interrupts nothing.</summary>
    public static bool CanRestartNow(TimeSpan idle) => idle >= IdleBeforeRestart;
}
