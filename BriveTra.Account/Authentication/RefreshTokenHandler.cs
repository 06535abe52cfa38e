/*
 * Renews the access token with the stored refresh token, lets only one refresh run at a time, and
 * can poll in a background loop. RefreshTokenAsync first decides whether a refresh is due. It then
 * either joins the running refresh task or starts PerformRefreshAsync, which posts the refresh
 * token and saves the new pair into the shared TokenManager and the API client.
 * StartAutoRefreshAsync repeats the due check on a fixed interval until its token is cancelled. A
 * failed refresh is reported as false rather than thrown.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Handles token refresh operations
/// </summary>
public sealed class RefreshTokenHandler
{
    /// <summary>
    /// How close to expiry a token must be before a non-forced refresh runs: with an expiry of
    /// 10:00 UTC, refreshes are allowed from 09:58.
    /// </summary>
    private static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(2);
    private readonly IRestApiClient _apiClient;
    private readonly TokenManager _tokenManager;
    private readonly FileLogger _logger;
    private readonly Lock _lockObject;
    /// <summary>
    /// The refresh in flight, or the last one started; read and replaced only under _lockObject,
    /// and replaced once it has completed.
    /// </summary>
    private Task<bool>? _refreshTask;

    public RefreshTokenHandler(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _tokenManager = TokenManager.Instance;
        _logger = LogManager.Instance.GetLogger("RefreshTokenHandler");
        _lockObject = new Lock();
    }

    /// <summary>
    /// Refresh access token using refresh token
    /// Prevents multiple simultaneous refresh attempts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if refresh successful, false otherwise</returns>
    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default) =>
        RefreshTokenAsync(cancellationToken, forceRefresh: false);

    /// <summary>
    /// Returns false without calling the server when the token is not within RefreshBuffer of
    /// expiry, and also when no access token is stored, since IsTokenNearExpiry reports false in
    /// that case.
    /// </summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        // Only silent-refresh when token is close to expiry, unless explicitly forced.
        if (!forceRefresh && !_tokenManager.IsTokenNearExpiry(RefreshBuffer))
        {
            _logger.Info("Skipping token refresh: token is not near expiry",string.Empty);
            return false;
        }

        Task<bool> refreshTask;

        using (_lockObject.EnterScope())
        {
            // Callers arriving while a refresh runs await the same task, even with forceRefresh
            // set; that task keeps the cancellation token of the caller that started it.
            if (_refreshTask != null && !_refreshTask.IsCompleted)
            {
                _logger.Info("Token refresh already in progress, waiting for completion",string.Empty);
                refreshTask = _refreshTask;
            }
            else
            {
                // Started inside the lock so two callers cannot both see no running task and post
                // twice.
                _refreshTask = PerformRefreshAsync(cancellationToken);
                refreshTask = _refreshTask;
            }
        }

        return await refreshTask;
    }

    /// <summary>
    /// Perform the actual token refresh operation
    /// </summary>
    private async Task<bool> PerformRefreshAsync(CancellationToken cancellationToken)
    {
        // Without a refresh token nothing is sent; after ClearTokens this path returns false.
        var refreshToken = _tokenManager.GetRefreshToken();
        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.Warning("No refresh token available",null!);
            return false;
        }

        _logger.Info("Attempting to refresh access token",string.Empty);

        var refreshRequest = new RefreshTokenRequest
        {
            RefreshToken = refreshToken
        };

        try
        {
            var response = await _apiClient.PostAsync<RefreshTokenRequest, LoginResponse>(
                "/api/Login/RefreshToken",
                refreshRequest,
                cancellationToken);

            if (response == null)
            {
                _logger.Error("Token refresh failed: No response from server",null!);
                return false;
            }

            // Both tokens must be present, a stricter check than login applies; otherwise the
            // stored tokens stay unchanged.
            if (string.IsNullOrEmpty(response.Token) || string.IsNullOrEmpty(response.RefreshToken))
            {
                _logger.Error("Token refresh failed: Invalid tokens received",null!);
                return false;
            }

            _tokenManager.SaveTokens(response.Token, response.RefreshToken, response.TokenExpiry);
            _apiClient.SetAuthToken(response.Token);

            _logger.Info("Token refresh successful",string.Empty);

            return true;
        }
        catch (Exception ex)
        {
            // Network errors and cancellation both end here, so a failed request reaches callers
            // as false, not as an exception.
            _logger.Error("Token refresh failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Start automatic token refresh in background
    /// Refreshes token before expiry
    /// </summary>
    /// <param name="checkInterval">How often to check for expiry</param>
    /// <param name="cancellationToken">Cancellation token to stop auto-refresh</param>
    public async Task StartAutoRefreshAsync(
        TimeSpan checkInterval,
        CancellationToken cancellationToken = default)
    {
        _logger.Info($"Starting auto-refresh with interval: {checkInterval.TotalMinutes} minutes",string.Empty);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check happens one interval after start;
                // cancellation during the wait throws OperationCanceledException and ends the
                // loop.
                await Task.Delay(checkInterval, cancellationToken);

                // Same two-minute window as RefreshBuffer; RefreshTokenAsync checks it again
                // before acting.
                if (_tokenManager.IsTokenNearExpiry(TimeSpan.FromMinutes(2)))
                {
                    _logger.Info("Token near expiry, attempting auto-refresh",string.Empty);
                    await RefreshTokenAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Auto-refresh cancelled",string.Empty);
                break;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop waits for the next interval.
                _logger.Error("Error in auto-refresh loop", ex);
            }
        }
    }
}
