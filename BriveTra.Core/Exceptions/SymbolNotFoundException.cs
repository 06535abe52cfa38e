using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Exceptions;

/// <summary>
/// Exception thrown when a symbol is not found
/// </summary>
public sealed class SymbolNotFoundException : BriveTraException
{
    /// <summary>
    /// Gets or sets the symbol identifier that was not found
    /// </summary>
    public string SymbolIdentifier { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="SymbolNotFoundException"/>
    /// </summary>
    public SymbolNotFoundException(string symbolIdentifier)
        : base($"Symbol '{symbolIdentifier}' was not found", "SYMBOL_NOT_FOUND")
    {
        // The raw identifier is kept so handlers need not parse it back out of the message.
        SymbolIdentifier = symbolIdentifier;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="SymbolNotFoundException"/>
    /// </summary>
    public SymbolNotFoundException(SymbolId symbolId)
        : base($"Symbol with id '{symbolId}' was not found", "SYMBOL_NOT_FOUND")
    {
        // Stored through SymbolId.ToString, so it matches the text shown in the message.
        SymbolIdentifier = symbolId.ToString();
    }
}
