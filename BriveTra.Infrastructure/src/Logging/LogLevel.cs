namespace BriveTra.Infrastructure.Logging;

/// <summary>
/// Log severity levels for structured application logging.
/// </summary>
public enum LogLevel
{
    /// <summary>Detailed diagnostic information, typically for development use.</summary>
    Debug,

    /// <summary>General informational messages.</summary>
    Info,

    /// <summary>Potentially harmful situations.</summary>
    Warning,

    /// <summary>Error events that might still allow the application to continue.</summary>
    Error,

    /// <summary>Very severe error events indicating a critical failure.</summary>
    Critical
}
