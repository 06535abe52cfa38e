namespace BriveTra.Core.Exceptions;

/// <summary>
/// Base exception class for BriveTra library
/// </summary>
public class BriveTraException : Exception
{
    /// <summary>
    /// Gets or sets the error code associated with this exception
    /// </summary>
    public string ErrorCode { get; set; }

    /// <summary>
    /// Gets or sets additional context information
    /// </summary>
    public Dictionary<string, object>? AdditionalData { get; set; }

    /// <summary>
    /// Initializes a new instance of the BriveTraException class
    /// </summary>
    public BriveTraException(string message, string errorCode = "BRIVETRA_ERROR") : base(message)
    {
        // Error code defaults to BRIVETRA_ERROR; derived exceptions pass their own fixed code,
        // which callers can match on instead of the message.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Initializes a new instance of the BriveTraException class
    /// </summary>
    public BriveTraException(string message, Exception innerException, string errorCode = "BRIVETRA_ERROR")
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Initializes a new instance of the BriveTraException class
    /// </summary>
    public BriveTraException(string message, string errorCode, Dictionary<string, object> additionalData)
        : base(message)
    {
        ErrorCode = errorCode;
        // Only this overload sets AdditionalData; the others leave it null, and it has no
        // inner-exception variant.
        AdditionalData = additionalData;
    }
}
