/*
 * Holds string constants used as log event names, grouped by area: application lifetime,
 * configuration, backup, hotkeys, commands, window events, rules, desktop backends and native API
 * errors. Each value equals its own constant name, so a name reads the same in code and in log
 * output.
 */
namespace VirtualDeskManager.Core.Diagnostics;

public static class LogEvents
{
    /// <summary>
    /// These are compile-time constants, so an assembly that references one must be rebuilt before
    /// a changed value takes effect there.
    /// </summary>
    public const string ApplicationStarted = "ApplicationStarted";
    public const string ApplicationStopped = "ApplicationStopped";
    public const string ConfigurationLoaded = "ConfigurationLoaded";
    public const string ConfigurationInvalid = "ConfigurationInvalid";
    public const string ConfigurationSaved = "ConfigurationSaved";
    public const string BackupSaved = "BackupSaved";
    public const string BackupRestored = "BackupRestored";
    public const string BackupFailed = "BackupFailed";
    public const string HotkeyRegistered = "HotkeyRegistered";
    public const string HotkeyRegistrationFailed = "HotkeyRegistrationFailed";
    public const string HotkeyTriggered = "HotkeyTriggered";
    public const string HotkeyUnregistered = "HotkeyUnregistered";
    public const string CommandDispatched = "CommandDispatched";
    public const string CommandFailed = "CommandFailed";
    public const string WindowDetected = "WindowDetected";
    public const string WindowEventServiceStarted = "WindowEventServiceStarted";
    public const string WindowEventServiceStopped = "WindowEventServiceStopped";
    /// <summary>
    /// Rule events cover the matched, executed, failed, skipped and invalid outcomes.
    /// </summary>
    public const string RuleMatched = "RuleMatched";
    public const string RuleExecuted = "RuleExecuted";
    public const string RuleFailed = "RuleFailed";
    public const string RuleSkipped = "RuleSkipped";
    public const string RuleInvalid = "RuleInvalid";
    public const string DesktopOperation = "DesktopOperation";
    public const string DesktopOperationFailed = "DesktopOperationFailed";
    public const string DesktopBackendSelected = "DesktopBackendSelected";
    public const string DesktopBackendUnavailable = "DesktopBackendUnavailable";
    public const string NativeApiError = "NativeApiError";
}
