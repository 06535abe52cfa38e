using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Infrastructure.Session;

/// <summary>
/// The client and account the services act for; set at login and on account switch, cleared at logout.
/// Unset ids are 0 (IsValid false).
/// </summary>
public sealed class SessionContextManager
{
    private static readonly Lazy<SessionContextManager> _instance = new(() => new SessionContextManager());
    private readonly Lock _lock = new();
    private ClientId _clientId;
    private AccountId _accountId;

    public static SessionContextManager Instance => _instance.Value;

    private SessionContextManager()
    {
    }

    public ClientId ClientId
    {
        get { lock (_lock) { return _clientId; } }
    }

    public AccountId AccountId
    {
        get { lock (_lock) { return _accountId; } }
    }

    public void SetContext(ClientId clientId, AccountId accountId)
    {
        lock (_lock)
        {
            _clientId = clientId;
            _accountId = accountId;
        }
    }

    public void ClearContext()
    {
        lock (_lock)
        {
            _clientId = default;
            _accountId = default;
        }
    }
}
