namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// Request payload for user authentication
/// </summary>
public sealed class LoginRequest
{
    /// <summary>
    /// Gets or sets the username for authentication
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the password for authentication
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether to remember the user's login credentials
    /// When true, extends token expiration to reduce login frequency
    /// </summary>
    public bool RememberMe { get; set; } = true;
}
