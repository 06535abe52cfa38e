namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// Request payload for refreshing authentication token
/// </summary>
public sealed class RefreshTokenRequest
{
    /// <summary>
    /// Gets or sets the refresh token obtained during initial authentication
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;
}
