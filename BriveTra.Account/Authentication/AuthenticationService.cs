using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Singleton service managing authentication lifecycle with auto-refresh
/// Coordinates login, logout, and automatic token refresh operations
/// </summary>
public sealed class AuthenticationService
{
    /// <summary>
    /// Accessing this Lazy always throws; the usable instance is the one stored by Initialize.
    /// </summary>
    private static readonly Lazy<AuthenticationService> _instance = 
        new(() => throw new InvalidOperationException("AuthenticationService must be initialized with Initialize() method"));
    private static AuthenticationService? _initializedInstance = null;
    private static readonly Lock _initLock = new();

    private readonly LoginHandler _loginHandler;
    private readonly RefreshTokenHandler _refreshTokenHandler;
    private readonly TokenManager _tokenManager;
    private readonly FileLogger _logger;

    private CancellationTokenSource? _autoRefreshCts;
    private Task? _autoRefreshTask;

    /// <summary>
    /// Event fired when auth token changes after a refresh
    /// </summary>
    public event Func<string, Task>? TokenRefreshed;

    /// <summary>
    /// Check if user is currently authenticated
    /// </summary>
    public bool IsAuthenticated => _tokenManager.HasValidToken();

    /// <summary>
    /// Get current token expiry time
    /// </summary>
    public DateTime? TokenExpiryTime => _tokenManager.GetTokenExpiryTime();

    private AuthenticationService(IRestApiClient apiClient)
    {
        _loginHandler = new LoginHandler(apiClient);
        _refreshTokenHandler = new RefreshTokenHandler(apiClient);
        _tokenManager = TokenManager.Instance;
        _logger = LogManager.Instance.GetLogger("AuthenticationService");

        _logger.Info("AuthenticationService initialized",string.Empty);
    }

    /// <summary>
    /// Initialize the singleton with API client
    /// </summary>
    public static AuthenticationService Initialize(IRestApiClient apiClient)
    {
        // Replacing an existing instance stops its refresh loop first, so two loops never run
        // against the shared TokenManager.
        lock (_initLock)
        {
            if (_initializedInstance != null)
            {
                // Only auto-refresh is stopped; tokens in TokenManager stay, since it is a
                // process-wide singleton.
                _initializedInstance.StopAutoRefresh();
            }

            _initializedInstance = new AuthenticationService(apiClient);
            return _initializedInstance;
        }
    }

    /// <summary>
    /// Authenticate with username/password
    /// Automatically starts token auto-refresh on success
    /// </summary>
    public async Task<LoginResponse?> LoginAsync(
        string username,
        string password,
        bool enableAutoRefresh = true,
        CancellationToken cancellationToken = default)
    {
        _logger.Info($"Login requested for user: {username}",string.Empty);

        var result = await _loginHandler.LoginAsync(username, password, cancellationToken);

        // A null result means login failed (LoginHandler returns null on any error), so no refresh
        // loop starts.
        if (result != null && enableAutoRefresh)
        {
            StartAutoRefresh();
        }

        return result;
    }

    /// <summary>
    /// Logout and clear authentication
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("Logout requested",string.Empty);

        // Stop the loop before logging out so it cannot refresh the token being discarded.
        StopAutoRefresh();
        await _loginHandler.LogoutAsync(cancellationToken);
    }

    /// <summary>
    /// Manually refresh the authentication token
    /// </summary>
    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default) =>
        RefreshTokenAsync(cancellationToken, forceRefresh: false);

    /// <summary>
    /// Refresh the authentication token.
    /// forceRefresh should be true for reconnect flows so token is refreshed immediately.
    /// </summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        var refreshed = await _refreshTokenHandler.RefreshTokenAsync(cancellationToken, forceRefresh);
        if (!refreshed)
            return false;

        var token = _tokenManager.GetAccessToken();
        // Subscribers are awaited in turn; an exception from a handler propagates to the caller
        // even though the refresh succeeded.
        if (!string.IsNullOrWhiteSpace(token) && TokenRefreshed != null)
        {
            await TokenRefreshed.Invoke(token);
        }

        return true;
    }

    /// <summary>
    /// Get current access token
    /// </summary>
    public string? GetCurrentAccessToken() => _tokenManager.GetAccessToken();

    /// <summary>
    /// Get current token info with expiry details
    /// </summary>
    public TokenInfo? GetTokenInfo() => _tokenManager.GetCurrentTokenInfo();

    /// <summary>
    /// Start automatic token refresh in background
    /// </summary>
    private void StartAutoRefresh()
    {
        // The check and start are not locked, so concurrent calls could both pass it.
        if (_autoRefreshTask != null && !_autoRefreshTask.IsCompleted)
        {
            _logger.Info("Auto-refresh already running",string.Empty);
            return;
        }

        _autoRefreshCts = new CancellationTokenSource();
        _autoRefreshTask = Task.Run(async () =>
        {
            // Checks once a minute; the handler itself refreshes only within two minutes of
            // expiry.
            await _refreshTokenHandler.StartAutoRefreshAsync(TimeSpan.FromMinutes(1), _autoRefreshCts.Token);
        }, _autoRefreshCts.Token);

        _logger.Info("Auto-refresh started",string.Empty);
    }

    /// <summary>
    /// Stop automatic token refresh
    /// </summary>
    private void StopAutoRefresh()
    {
        if (_autoRefreshCts != null)
        {
            // Cancelling ends the loop's Task.Delay; the Cts is disposed straight away without
            // waiting for the task.
            _autoRefreshCts.Cancel();
            _autoRefreshCts.Dispose();
            _autoRefreshCts = null;
        }

        if (_autoRefreshTask != null)
        {
            // Fire-and-forget continuation that only observes a fault so it gets logged.
            _ = _autoRefreshTask.ContinueWith(
                task =>
                {
                    if (task.Exception != null)
                    {
                        _logger.Warning( "Auto-refresh task failed during shutdown", task.Exception);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);

            _autoRefreshTask = null;
        }

        _logger.Info("Auto-refresh stopped",string.Empty);
    }
}
