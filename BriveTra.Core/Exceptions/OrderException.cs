using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Exceptions;

/// <summary>
/// Exception thrown when order operations fail
/// </summary>
public sealed class OrderException : BriveTraException
{
    /// <summary>
    /// Gets or sets the order identifier related to the error
    /// </summary>
    public ulong? OrderId { get; set; }

    /// <summary>
    /// Gets or sets the symbol identifier related to the error
    /// </summary>
    public SymbolId? SymbolId { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="OrderException"/>
    /// </summary>
    public OrderException(string message) : base(message, "ORDER_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="OrderException"/>
    /// </summary>
    public OrderException(string message, Exception innerException) : base(message, innerException, "ORDER_ERROR")
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="OrderException"/>
    /// </summary>
    public OrderException(string message, string errorCode) : base(message, errorCode)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="OrderException"/>
    /// </summary>
    public OrderException(string message, ulong orderId, SymbolId symbolId) : base(message, "ORDER_ERROR")
    {
        // Only this overload fills OrderId and SymbolId; the others leave both null, so handlers
        // must check before use.
        OrderId = orderId;
        SymbolId = symbolId;
    }
}
