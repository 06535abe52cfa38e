using BriveTra.Core.Models.Account.Profile;

namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// Response payload containing authentication result and client information
/// </summary>
public sealed class LoginResponse
{
    /// <summary>
    /// Gets or sets the authenticated client information
    /// </summary>
    public Client Client { get; set; }

    /// <summary>
    /// Gets or sets the client timezone offset from GMT
    /// </summary>
    public TimeSpan GmtOffset { get; set; }

    /// <summary>
    /// Gets or sets the server timezone offset from GMT
    /// </summary>
    public TimeSpan ServerGmtOffset { get; set; }

    /// <summary>
    /// Gets or sets whether the client has any unread news or not
    /// </summary>
    public bool EnableNews { get; set; }

    /// <summary>
    /// Gets or sets the public sliding news content visible to all users
    /// </summary>
    public string? SliderNewsContent { get; set; }

    /// <summary>
    /// Gets or sets the private sliding news content visible only to service-providing clients
    /// </summary>
    public string? PrivateSliderNewsContent { get; set; }

    /// <summary>
    /// Gets or sets is terms accepted or not
    /// </summary>
    public bool IsTermsAccepted { get; set; }


    /// <summary>
    /// Gets or sets whether the client is required to change their password
    /// </summary>
    public bool RequireChangePassword { get; set; }

    /// <summary>
    /// Gets or sets the last login time
    /// </summary>
    public DateTime? LastLoginTime { get; set; }

    /// <summary>
    /// Gets or sets the JWT authentication token
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Gets or sets the token expiration time in minutes
    /// </summary>
    public int TokenExpiry { get; set; }

    /// <summary>
    /// Gets or sets the refresh token for obtaining new access tokens
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Gets or sets the company name
    /// </summary>
    public string? CompanyName { get; set; }

    /// <summary>
    /// Gets or sets the number of decimal places for amount formatting
    /// </summary>
    public int DecimalPlacesForAmountFormatting { get; set; }

    /// <summary>
    /// Gets or sets the duration after which a requote timeout expires
    /// </summary>
    public TimeSpan ReQuoteTimeoutDuration { get; set; }

    /// <summary>
    /// Gets or sets the time of the last market tick received
    /// </summary>
    public DateTime LastTickTime { get; set; }
}
