namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// Event arguments for connection failure notifications
/// </summary>
public class ConnectionFailedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the connection identifier
    /// </summary>
    public string ConnectionId { get; }

    /// <summary>
    /// Gets the connection name
    /// </summary>
    public string ConnectionName { get; }

    /// <summary>
    /// Gets the number of failed attempts
    /// </summary>
    public int AttemptsMade { get; }

    /// <summary>
    /// Gets the last exception that occurred (if any)
    /// </summary>
    public Exception? LastException { get; }

    /// <summary>
    /// Gets the timestamp of the failure
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Initializes a new instance of the ConnectionFailedEventArgs class
    /// </summary>
    public ConnectionFailedEventArgs(
        string connectionId,
        string connectionName,
        int attemptsMade,
        Exception? lastException = null)
    {
        // Attempts count is stored unchecked; zero or negative values pass through.
        ConnectionId = connectionId;
        ConnectionName = connectionName;
        AttemptsMade = attemptsMade;
        LastException = lastException;
        // UTC time of construction, matching ConnectionStateChangedEventArgs so both events can be
        // ordered together.
        Timestamp = DateTime.UtcNow;
    }
}
