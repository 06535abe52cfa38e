using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// Represents detailed information about a specific connection
/// </summary>
public class ConnectionInfo
{
    /// <summary>
    /// Gets or sets the connection identifier
    /// </summary>
    public string ConnectionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the connection name
    /// </summary>
    public string ConnectionName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the current connection state
    /// </summary>
    public EnConnectionState State { get; set; }

    /// <summary>
    /// Gets or sets the connection priority
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Gets or sets whether this is an essential connection
    /// </summary>
    public bool IsEssential { get; set; }

    /// <summary>
    /// Gets or sets the number of reconnection attempts
    /// </summary>
    public int ReconnectAttempts { get; set; }

    /// <summary>
    /// Gets or sets the maximum reconnection attempts allowed
    /// </summary>
    public int MaxReconnectAttempts { get; set; }

    /// <summary>
    /// Gets or sets the last connected timestamp
    /// </summary>
    public DateTime? LastConnectedAt { get; set; }

    /// <summary>
    /// Gets or sets the last disconnected timestamp
    /// </summary>
    public DateTime? LastDisconnectedAt { get; set; }

    /// <summary>
    /// Gets or sets the duration of the last disconnection
    /// </summary>
    public TimeSpan? DisconnectedDuration { get; set; }

    /// <summary>
    /// Gets or sets the last error message (if any)
    /// </summary>
    public string? LastError { get; set; }
}
