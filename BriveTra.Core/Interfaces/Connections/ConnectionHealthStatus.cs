namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// Overall health of the client's connections.
/// </summary>
public enum ConnectionHealthStatus
{
    Unknown = 0,
    Healthy = 1,
    Degraded = 2,
    Unhealthy = 3,
}
