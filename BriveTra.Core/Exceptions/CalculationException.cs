namespace BriveTra.Core.Exceptions;

/// <summary>
/// Exception thrown when profit calculation fails
/// </summary>
public sealed class CalculationException : BriveTraException
{
    /// <summary>
    /// Gets or sets the calculation type that failed
    /// </summary>
    public string CalculationType { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="CalculationException"/>
    /// </summary>
    /// <param name="message"></param>
    public CalculationException(string message) : base(message, "CALCULATION_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="CalculationException"/>
    /// </summary>
    /// <param name="message"></param>
    /// <param name="innerException"></param>
    public CalculationException(string message, Exception innerException) : base(message, innerException, "CALCULATION_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="CalculationException"/>
    /// </summary>
    /// <param name="message"></param>
    /// <param name="errorCode"></param>
    public CalculationException(string message, string errorCode) : base(message, errorCode)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="CalculationException"/>
    /// </summary>
    /// <param name="message"></param>
    /// <param name="calculationType"></param>
    /// <param name="innerException"></param>
    public CalculationException(string message, string calculationType, Exception innerException) : base(message, innerException, "CALCULATION_ERROR")
    {
        // Only this overload sets CalculationType; all others leave it null despite the
        // non-nullable type. The error code is always CALCULATION_ERROR here, so the calculation
        // kind is told apart through this property, not the code.
        CalculationType = calculationType;
    }
}
