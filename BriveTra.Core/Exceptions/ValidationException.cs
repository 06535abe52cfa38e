namespace BriveTra.Core.Exceptions;

/// <summary>
/// Represents errors that occur when validation of an order fails prior to execution
/// </summary>
public sealed class ValidationException : BriveTraException
{

    /// <summary>
    /// Gets or sets the field name that failed validation
    /// </summary>
    public string FieldName { get; set; }

    /// <summary>
    /// Gets or sets the invalid value that caused the validation error
    /// </summary>
    public object? InvalidValue { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="ValidationException"/>
    /// </summary>
    public ValidationException(string message) : base(message, "VALIDATION_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ValidationException"/>
    /// </summary>
    public ValidationException(string message, string fieldName) : base(message, "VALIDATION_ERROR")
    {
        // FieldName stays null when the single-argument overload is used.
        FieldName = fieldName;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="ValidationException"/>
    /// </summary>
    public ValidationException(string message, string fieldName, object invalidValue) : base(message, "VALIDATION_ERROR")
    {
        FieldName = fieldName;
        // InvalidValue is stored as given, and only this overload sets it.
        InvalidValue = invalidValue;
    }
}
