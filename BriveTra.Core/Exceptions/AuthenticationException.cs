namespace BriveTra.Core.Exceptions;

/// <summary>
/// Exception thrown when authentication fails
/// </summary>
public sealed class AuthenticationException : BriveTraException
{

    /// <summary>
    /// Initializes a new instance of <see cref="AuthenticationException"/>
    /// </summary>
    public AuthenticationException(string message) : base(message, "AUTH_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="AuthenticationException"/>
    /// </summary>
    public AuthenticationException(string message, Exception innerException) : base(message, innerException, "AUTH_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="AuthenticationException"/>
    /// </summary>
    public AuthenticationException(string message, string errorCode) : base(message, errorCode)
    {
    }
}
