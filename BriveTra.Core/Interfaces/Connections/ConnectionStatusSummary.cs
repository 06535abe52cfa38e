namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// Represents a summary of all connection statuses
/// </summary>
public class ConnectionStatusSummary
{
    /// <summary>
    /// Gets or sets the overall health status
    /// </summary>
    public ConnectionHealthStatus OverallHealth { get; set; }

    /// <summary>
    /// Gets or sets the total number of connections
    /// </summary>
    public int TotalConnections { get; set; }

    /// <summary>
    /// Gets or sets the number of connected connections
    /// </summary>
    public int ConnectedCount { get; set; }

    /// <summary>
    /// Gets or sets the number of disconnected connections
    /// </summary>
    public int DisconnectedCount { get; set; }

    /// <summary>
    /// Gets or sets the number of connecting connections
    /// </summary>
    public int ConnectingCount { get; set; }

    /// <summary>
    /// Gets or sets the number of essential connections that are connected
    /// </summary>
    public int EssentialConnectedCount { get; set; }

    /// <summary>
    /// Gets or sets the number of essential connections total
    /// </summary>
    public int EssentialTotalCount { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of the last status update
    /// </summary>
    public DateTime LastUpdate { get; set; }

    /// <summary>
    /// Gets or sets the uptime duration
    /// </summary>
    public TimeSpan Uptime { get; set; }

    /// <summary>
    /// Gets or sets detailed status for each connection
    /// </summary>
    public IReadOnlyDictionary<string, ConnectionInfo> Connections { get; set; } = new Dictionary<string, ConnectionInfo>();
}
