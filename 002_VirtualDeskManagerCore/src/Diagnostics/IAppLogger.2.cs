using VirtualDeskManager.Core.Backup;

namespace VirtualDeskManager.Core.Diagnostics;

/// <summary>
/// Check IsEnabled before building costly properties; properties are key and value pairs added to
/// the entry.
/// </summary>
public interface IAppLogger
{
    LogLevel MinimumLevel { get; set; }

    bool IsEnabled(LogLevel level);

    void Log(
        LogLevel level,
        string eventName,
        string message,
        Exception? exception = null,
        params (string Key, object? Value)[] properties);
}
