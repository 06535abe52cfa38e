using BriveTra.Client;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Account.Authentication;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Holds the program's one trading client, built for the server the user logs in to.
/// </summary>
public sealed class BriveTraClientService : IDisposable
{
    public static BriveTraClientService Instance { get; } = new();

    public BriveTraClient? Client { get; private set; }
    public string? BaseUrl { get; private set; }

    private BriveTraClientService() { }

    public void Initialize(string baseUrl)
    {
        Client?.Dispose();
        Client = ClientBuilder.Create(baseUrl, apiKey: string.Empty).Build();
        BaseUrl = baseUrl;
    }

    /// <summary>Logs in on the server at serverUrl; throws when the server refuses the login.</summary>
    public async Task<LoginResponse> LoginAsync(string login, string password, string serverUrl, CancellationToken cancellationToken = default)
    {
        if (Client == null || !string.Equals(BaseUrl, serverUrl, StringComparison.OrdinalIgnoreCase))
            Initialize(serverUrl);
        return await Client!.LoginAsync(login, password, cancellationToken)
               ?? throw new InvalidOperationException("Login refused: wrong login or password, or the server could not be reached.");
    }

    public async Task LogoutAsync()
    {
        if (Client is { IsAuthenticated: true }) await Client.LogoutAsync();
        AuthenticationService.Instance.Logout();
    }

    public void Dispose()
    {
        Client?.Dispose();
        Client = null;
    }
}
