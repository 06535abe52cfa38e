namespace BriveTra.Infrastructure.Logging;

// Log levels enum
public enum LogLevel
{
    /// <summary>
    /// Severity rises in declaration order, from Debug as the lowest to Critical as the highest.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
