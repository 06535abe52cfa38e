using System.Collections.Concurrent;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Singleton service managing JWT tokens in memory
/// Tokens are stored in memory only and cleared on session end
/// </summary>
public sealed class TokenManager
{
    private static readonly Lazy<TokenManager> _instance = new(() => new TokenManager());

    /// <summary>
    /// Holds at most one entry, under "current"; replaced on save and emptied on clear.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenInfo> _tokens;
    private readonly FileLogger _logger;
    private readonly Lock _lockObject = new();
    
    public static TokenManager Instance => _instance.Value;

    private string? _currentAccessToken;
    private string? _currentRefreshToken;
    private DateTime _tokenExpiryTime;

    private TokenManager()
    {
        _tokens = new ConcurrentDictionary<string, TokenInfo>();
        _logger = LogManager.Instance.GetLogger("TokenManager");
    }

    /// <summary>
    /// Save tokens from login response
    /// </summary>
    /// <param name="accessToken">JWT access token</param>
    /// <param name="refreshToken">JWT refresh token</param>
    /// <param name="tokenExpiryMinutes">Token validity duration in minutes from server response.</param>
    public void SaveTokens(string accessToken, string refreshToken, int? tokenExpiryMinutes = null)
    {
        lock (_lockObject)
        {
            _currentAccessToken = accessToken;
            _currentRefreshToken = refreshToken;

            // Keep UTC internally; fall back to 120 minutes without a valid server value.
            int effectiveExpiryMinutes = tokenExpiryMinutes is > 0 ? tokenExpiryMinutes.Value : 120;
            // Expiry is measured from when the tokens are saved here, not from when the server
            // issued them.
            _tokenExpiryTime = DateTime.UtcNow.AddMinutes(effectiveExpiryMinutes);

            var tokenInfo = new TokenInfo
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = _tokenExpiryTime,
                CreatedAt = DateTime.UtcNow
            };

            // Overwrites rather than adds, so only the latest token info is kept.
            _tokens["current"] = tokenInfo;

            _logger.Info($"Tokens saved. Expires at: {_tokenExpiryTime:yyyy-MM-dd HH:mm:ss} UTC",string.Empty);
        }
    }

    /// <summary>
    /// Get current access token
    /// </summary>
    /// <returns>Access token or null if not available</returns>
    public string? GetAccessToken()
    {
        lock (_lockObject)
            return _currentAccessToken;
    }

    /// <summary>
    /// Get current refresh token
    /// </summary>
    /// <returns>Refresh token or null if not available</returns>
    public string? GetRefreshToken()
    {
        lock (_lockObject)
            return _currentRefreshToken;
    }

    /// <summary>
    /// Check if access token is expired
    /// </summary>
    /// <returns>True if token is expired, false otherwise</returns>
    public bool IsTokenExpired()
    {
        lock (_lockObject)
        {
            if (string.IsNullOrEmpty(_currentAccessToken))
                return true;

            // Counts as expired one minute early: expiry 12:00 reports expired from 11:59.
            return DateTime.UtcNow >= _tokenExpiryTime.AddMinutes(-1);
        }
    }

    /// <summary>
    /// Check if access token is near expiry and should be refreshed.
    /// </summary>
    public bool IsTokenNearExpiry(TimeSpan buffer)
    {
        if (buffer < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(buffer), "Buffer must be non-negative.");

        lock (_lockObject)
        {
            // With no token there is nothing to refresh, so this returns false, unlike
            // IsTokenExpired, which returns true.
            if (string.IsNullOrEmpty(_currentAccessToken))
                return false;

            return DateTime.UtcNow >= _tokenExpiryTime.Subtract(buffer);
        }
    }

    /// <summary>
    /// Check if token exists and is valid
    /// </summary>
    /// <returns>True if valid token exists, false otherwise</returns>
    public bool HasValidToken()
    {
        lock (_lockObject)
            return !string.IsNullOrEmpty(_currentAccessToken) && !IsTokenExpired();
    }

    /// <summary>
    /// Return the current access-token expiry in UTC.
    /// </summary>
    public DateTime? GetTokenExpiryTime()
    {
        lock (_lockObject)
            return _currentAccessToken == null ? null : _tokenExpiryTime;
    }

    /// <summary>
    /// Clear all tokens from memory
    /// Called on logout or session end
    /// </summary>
    public void ClearTokens()
    {
        lock (_lockObject)
        {
            _currentAccessToken = null;
            _currentRefreshToken = null;
            // MinValue makes any expiry comparison read as already past.
            _tokenExpiryTime = DateTime.MinValue;
            _tokens.Clear();

            _logger.Info("All tokens cleared",string.Empty);
        }
    }

    /// <summary>
    /// Get current token info
    /// </summary>
    public TokenInfo? GetCurrentTokenInfo()
    {
        // Reads the dictionary without the lock; a concurrent save or clear may or may not be
        // seen.
        _tokens.TryGetValue("current", out var tokenInfo);
        return tokenInfo;
    }
}

/// <summary>
/// Token information container
/// </summary>
public sealed class TokenInfo
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = null!;
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Check if token is expired
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;

    /// <summary>
    /// Check if token is near expiry (within 1 minute before expiration)
    /// </summary>
    public bool IsNearExpiry => DateTime.UtcNow >= ExpiresAt.AddMinutes(-1);

    /// <summary>
    /// Time remaining until expiry
    /// </summary>
    public TimeSpan TimeUntilExpiry => ExpiresAt - DateTime.UtcNow;
}
