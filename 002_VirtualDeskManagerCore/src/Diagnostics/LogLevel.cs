namespace VirtualDeskManager.Core.Diagnostics;

/// <summary>
/// Order matters: levels rise from Trace to Error, and None sits last so it can turn all logging
/// off.
/// </summary>
public enum LogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    None
}
