using BriveTra.Core.Models.Account.Authentication;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// The program's view of the login: who is logged in, on which server, and whether trading is allowed.
/// </summary>
public sealed class AuthenticationService
{
    public static AuthenticationService Instance { get; } = new();

    public bool IsAuthenticated { get; private set; }

    /// <summary>True while an automated re-login runs; the workspace in memory is kept then.</summary>
    public bool IsReLogging { get; set; }

    /// <summary>New orders may be opened only while logged in and not re-logging.</summary>
    public bool IsTradingAllowed => IsAuthenticated && !IsReLogging;

    /// <summary>The logged-in client's id, as the per-user settings key.</summary>
    public string? UserId { get; private set; }
    public string? UserName { get; private set; }
    public string? Server { get; private set; }
    public LoginResponse? LoginResponse { get; private set; }
    private string? _login;
    private string? _password;

    public event Action<LoginResponse>? OnLoginSucceeded;

    /// <summary>Raised when the logged-in user logs out (also before another login replaces the session).</summary>
    public event Action? OnLoggedOut;

    private AuthenticationService() { }

    public void Login(LoginResponse loginResponse, string server)
    {
        ArgumentNullException.ThrowIfNull(loginResponse);
        LoginResponse = loginResponse;
        Server = server;
        UserId = loginResponse.Client?.Id.Value.ToString();
        UserName = loginResponse.Client?.UserName;
        IsAuthenticated = true;
        OnLoginSucceeded?.Invoke(loginResponse);
    }

    public void SetCredentials(string login, string password)
    {
        _login = login;
        _password = password;
    }

    public void Logout()
    {
        if (!IsAuthenticated) return;
        IsAuthenticated = false;
        LoginResponse = null;
        OnLoggedOut?.Invoke();
    }
}
