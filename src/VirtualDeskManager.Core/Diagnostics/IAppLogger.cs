namespace VirtualDeskManager.Core.Diagnostics;

/// <summary>
/// El registro estructurado de toda la aplicación: un nombre de evento estable ("kvm.hide.begin") y
/// propiedades clave=valor, no texto concatenado.
/// </summary>
/// <remarks>
/// Convención de eventos: "area.accion.parte", en inglés y en minúsculas. Las propiedades son la
/// verdad; el mensaje es azúcar para humanos.
/// </remarks>
public interface IAppLogger {
    /// <summary>
    /// Settable at runtime; implementations check it on every call.
    /// </summary>
    LogLevel MinimumLevel { get; set; }

    /// <summary>
    /// Lets callers skip building costly properties when the level would be dropped.
    /// </summary>
    bool IsEnabled(LogLevel level);

    void Log(
        LogLevel level,
        string eventName,
        string? message,
        Exception? exception = null,
        params (string Key, object? Value)[] properties);
}

/// <summary>
/// Order matters: enabling compares with &gt;=, so a higher value means more severe.
/// </summary>
public enum LogLevel {
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    /// <summary>
    /// Used only as a minimum level to turn logging off.
    /// </summary>
    None = 5,
}

/// <summary>Atajos para no escribir los null de las posiciones que casi nunca se usan.</summary>
public static class AppLoggerExtensions {
    public static void Trace(
        this IAppLogger logger, string eventName, params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Trace, eventName, null, null, properties);
    }

    public static void Debug(
        this IAppLogger logger, string eventName, params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Debug, eventName, null, null, properties);
    }

    public static void Info(
        this IAppLogger logger, string eventName, params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Information, eventName, null, null, properties);
    }

    public static void Warn(
        this IAppLogger logger, string eventName, params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Warning, eventName, null, null, properties);
    }

    public static void Warn(
        this IAppLogger logger, string eventName, string message,
        params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Warning, eventName, message, null, properties);
    }

    public static void Error(
        this IAppLogger logger, string eventName, Exception exception,
        params (string Key, object? Value)[] properties) {
        // The exception's message becomes the line's message, and the full exception follows it.
        logger.Log(LogLevel.Error, eventName, exception?.Message, exception, properties);
    }

    public static void Error(
        this IAppLogger logger, string eventName, string message,
        params (string Key, object? Value)[] properties) {
        logger.Log(LogLevel.Error, eventName, message, null, properties);
    }
}

/// <summary>Para los servicios que no reciben logger: no registra nunca nada.</summary>
public sealed class NullAppLogger : IAppLogger {
    public static NullAppLogger Instance { get; } = new();

    /// <summary>
    /// None keeps the reported level consistent with IsEnabled always returning false.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.None;

    public bool IsEnabled(LogLevel level) {
        return false;
    }

    public void Log(
        LogLevel level,
        string eventName,
        string? message,
        Exception? exception,
        params (string Key, object? Value)[] properties) { }
}
