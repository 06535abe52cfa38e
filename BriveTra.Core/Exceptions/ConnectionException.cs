namespace BriveTra.Core.Exceptions;

/// <summary>
/// Exception thrown when connection-related operations fail
/// </summary>
public sealed class ConnectionException : BriveTraException
{

    /// <summary>
    /// Initializes a new instance of <see cref="ConnectionException"/>
    /// </summary>
    public ConnectionException(string message) : base(message, "CONNECTION_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ConnectionException"/>
    /// </summary>
    public ConnectionException(string message, Exception innerException) : base(message, innerException, "CONNECTION_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ConnectionException"/>
    /// </summary>
    public ConnectionException(string message, string errorCode) : base(message, errorCode)
    {
    }
}
