namespace BriveTra.Client.Session
{
    /// <summary>
    /// Life cycle of a client session.
    /// </summary>
    public enum SessionState
    {
        Disconnected,
        Authenticating,
        Authenticated,
        Connecting,
        Connected,
        Reconnecting,
        Disconnecting,
        Error
    }
}
