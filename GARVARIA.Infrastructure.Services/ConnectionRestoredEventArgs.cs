/*
 * Carries the data for a restored connection: its id, its name and how many reconnection attempts
 * it needed. All values are fixed by the constructor and are read-only afterwards.
 */
namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Event data when connection is restored
/// </summary>
public class ConnectionRestoredEventArgs : EventArgs
{
    public ConnectionRestoredEventArgs(string connectionId, string connectionName, int reconnectAttemptsNeeded)
    {
        ConnectionId = connectionId;
        ConnectionName = connectionName;
        ReconnectAttemptsNeeded = reconnectAttemptsNeeded;
    }

    public string ConnectionId { get; }
    public string ConnectionName { get; }
    public int ReconnectAttemptsNeeded { get; }
}
