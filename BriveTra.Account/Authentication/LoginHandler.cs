/*
 * Signs a user in and out through the REST client, keeping the shared TokenManager singleton and
 * the client's auth header in step with the result. LoginAsync validates its arguments and posts
 * the credentials. It then saves the returned tokens before installing the access token on the
 * client. LogoutAsync posts to the logout endpoint and clears both places, and RefreshTokenHandler
 * later reads and replaces the tokens saved here.
 */
using BriveTra.Core.Exceptions;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Handles user login and authentication operations
/// </summary>
public sealed class LoginHandler
{
    private readonly IRestApiClient _apiClient;
    private readonly TokenManager _tokenManager;
    private readonly FileLogger _logger;

    public LoginHandler(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _tokenManager = TokenManager.Instance;
        _logger = LogManager.Instance.GetLogger("LoginHandler");
    }

    /// <summary>
    /// Authenticate user with username and password
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="password">Password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Login response with tokens and account info</returns>
    public async Task<LoginResponse?> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Blank input throws here, before the try block, so the exception reaches the caller
        // instead of becoming a null result.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username cannot be empty", nameof(username));
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password cannot be empty", nameof(password));


        _logger.Info($"Attempting login for user: {username}",string.Empty);

        // RememberMe is always sent as true; callers cannot change it.
        var loginRequest = new LoginRequest
        {
            Username = username,
            Password = password,
            RememberMe = true
        };

        try
        {
            var response = await _apiClient.PostAsync<LoginRequest, LoginResponse>(
                "/api/Login/Login",
                loginRequest,
                cancellationToken);

            // Both throws below are caught by this method's own catch block, so they end in the
            // cleanup path and a null return rather than reaching the caller.
            if (response == null)
            {
                throw new AuthenticationException("Login failed: No response from server");
            }

            if (string.IsNullOrWhiteSpace(response.Token))
            {
                throw new AuthenticationException("Login failed: No authentication token received");
            }

            // Only Token is checked before saving; RefreshToken and TokenExpiry are stored as
            // received, and TokenManager uses 120 minutes when the expiry is missing or not
            // positive.
            _tokenManager.SaveTokens(response.Token, response.RefreshToken, response.TokenExpiry);
            _apiClient.SetAuthToken(response.Token);

            _logger.Info(
                $"Login successful for user: {username}, AccountId: {response.Client?.Id}",string.Empty);

            return response;
        }
        catch (Exception ex)
        {
            _logger.Error($"Login failed for user: {username}", ex);
            // Any failure inside the try, including cancellation, wipes tokens from an earlier
            // session, so a failed login leaves no usable credentials.
            _tokenManager.ClearTokens();

            // Guarded so an error while clearing the header cannot replace the null result with an
            // exception.
            try
            {
                _apiClient.ClearAuthToken();
            }
            catch (Exception clearEx)
            {
                _logger.Warning("Failed to clear auth token after login failure", clearEx);
            }

            return null;
        }
    }

    /// <summary>
    /// Logout current user
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("Attempting logout",string.Empty);

        try
        {
            // The response body is ignored; only whether the call completes matters.
            await _apiClient.PostAsync<object, object>(
                "/api/Logout/Logout",
                new { },
                cancellationToken);

            _tokenManager.ClearTokens();
            _apiClient.ClearAuthToken();

            _logger.Info("Logout successful",string.Empty);
        }
        catch (ObjectDisposedException ex)
        {
            // A disposed client still ends the local session: tokens are cleared and the exception
            // is swallowed, so logout completes normally.
            _logger.Warning("RestApiClient was already disposed during logout; clearing tokens and continuing", ex);
            _tokenManager.ClearTokens();

            try
            {
                _apiClient.ClearAuthToken();
            }
            catch (Exception clearEx)
            {
                _logger.Warning("Failed to clear auth token after logout on disposed client", clearEx);
            }
        }
        catch (Exception ex)
        {
            // Other failures also clear local state before rethrowing, so the caller sees the
            // error but is logged out locally.
            _logger.Error("Logout failed", ex);
            _tokenManager.ClearTokens();
            _apiClient.ClearAuthToken();
            throw;
        }
    }
}
