/*
 * Carries the data for one pending reconnection attempt: the connection's id and name, the current
 * attempt number, the attempt limit and the delay before the attempt. All values are set once in
 * the constructor and exposed as get-only properties.
 */
namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Event data when reconnecting
/// </summary>
public class ConnectionReconnectingEventArgs : EventArgs
{
    public ConnectionReconnectingEventArgs(string connectionId, string connectionName, int currentAttempt, int maxAttempts, TimeSpan delayBeforeAttempt)
    {
        ConnectionId = connectionId;
        ConnectionName = connectionName;
        CurrentAttempt = currentAttempt;
        MaxAttempts = maxAttempts;
        DelayBeforeAttempt = delayBeforeAttempt;
    }

    public string ConnectionId { get; }
    public string ConnectionName { get; }
    public int CurrentAttempt { get; }
    public int MaxAttempts { get; }
    public TimeSpan DelayBeforeAttempt { get; }
}
