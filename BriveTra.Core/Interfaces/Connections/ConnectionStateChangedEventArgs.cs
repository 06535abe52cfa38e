using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// Event arguments for connection state changes
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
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
    /// Gets the previous connection state
    /// </summary>
    public EnConnectionState PreviousState { get; }

    /// <summary>
    /// Gets the new connection state
    /// </summary>
    public EnConnectionState NewState { get; }

    /// <summary>
    /// Gets the timestamp of the state change
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Gets the reason for the state change (if available)
    /// </summary>
    public string? Reason { get; }

    /// <summary>
    /// Initializes a new instance of the ConnectionStateChangedEventArgs class
    /// </summary>
    public ConnectionStateChangedEventArgs(
        string connectionId,
        string connectionName,
        EnConnectionState previousState,
        EnConnectionState newState,
        string? reason = null)
    {
        // Identifier and name are stored as given with no null check.
        ConnectionId = connectionId;
        ConnectionName = connectionName;
        PreviousState = previousState;
        NewState = newState;
        // Stamped at construction in UTC, so it records when the event object was built, not when
        // the transport noticed the change.
        Timestamp = DateTime.UtcNow;
        Reason = reason;
    }
}
