/*
 * Holds the session's connection state and the signed-in user's details. Authentication is a
 * separate flag, set by SetAuthenticatedInfo and cleared only by Disconnected or Clear. Connection
 * state changes such as Connecting, Connected, Reconnecting or Error leave it untouched. Only
 * writes to State take the lock; the other properties are plain assignments. EventHandler is one
 * instance that lives as long as the session and is never replaced, so subscriptions survive
 * Clear.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Client.Session
{
    /// <summary>
    /// State and facts of the signed-in session. Authentication lasts from SetAuthenticatedInfo to
    /// Disconnected or Clear, whatever the socket does in between.
    /// </summary>
    public class ClientSession
    {
        /// <summary>
        /// Guards only State assignments made through SetState. Reads of State and all other fields
        /// take no lock.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Kept apart from State. For example, after SetAuthenticatedInfo and then Connected, State
        /// is Connected while IsAuthenticated stays true.
        /// </summary>
        private bool _authenticated;

        public ClientSessionEventHandler EventHandler { get; } = new();

        public SessionState State { get; private set; } = SessionState.Disconnected;
        public bool IsConnected => State == SessionState.Connected;
        public bool IsAuthenticated => _authenticated;

        public string? UserName { get; private set; }
        public AccountId? AccountId { get; private set; }
        public ClientId? ClientId { get; private set; }
        public string? Holder { get; private set; }
        public string? ServerName { get; private set; }
        public string? Address { get; private set; }
        public DateTime LoginTime { get; private set; }
        public DateTime LastActivity { get; private set; }
        public string? LastError { get; private set; }

        public void SetState(SessionState state)
        {
            lock (_lock)
                State = state;
        }

        public void StartAuthenticating()
        {
            // A new attempt drops the message left by HandleError.
            LastError = null;
            SetState(SessionState.Authenticating);
        }

        public void SetAuthenticatedInfo(string userName, AccountId accountId, ClientId clientId)
        {
            UserName = userName;
            AccountId = accountId;
            ClientId = clientId;
            // LoginTime is local time while LastActivity is UTC, so do not compare the two
            // directly.
            LoginTime = DateTime.Now;
            LastActivity = DateTime.UtcNow;
            _authenticated = true;
            SetState(SessionState.Authenticated);
        }

        public void SetServerInfo(string? serverName, string? address, string? holder)
        {
            ServerName = serverName;
            Address = address;
            Holder = holder;
        }

        public void StartConnecting() => SetState(SessionState.Connecting);
        public void Connected() => SetState(SessionState.Connected);
        public void StartDisconnecting() => SetState(SessionState.Disconnecting);
        public void StartReconnecting() => SetState(SessionState.Reconnecting);

        public void Disconnected()
        {
            // Clears only the flag; the user, account and server details stay until Clear.
            _authenticated = false;
            SetState(SessionState.Disconnected);
        }

        public void HandleError(Exception exception, string message)
        {
            // The caller's message and the exception message are joined, for example "Login
            // failed: timeout". An error does not clear authentication.
            LastError = $"{message}: {exception.Message}";
            SetState(SessionState.Error);
        }

        public void SwitchAccount(AccountId accountId)
        {
            // Changes only the account id. Authentication, user and state are untouched.
            AccountId = accountId;
        }

        public void UpdateActivity()
        {
            LastActivity = DateTime.UtcNow;
        }

        public void Clear()
        {
            // LoginTime, LastActivity and LastError keep their values after Clear.
            _authenticated = false;
            UserName = null;
            AccountId = null;
            ClientId = null;
            Holder = null;
            ServerName = null;
            Address = null;
            SetState(SessionState.Disconnected);
        }
    }
}
