using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Initial margin type enumeration
/// </summary>
public enum EnInitialMarginType
{
    /// <summary>
    /// Monetary value (e1.50, $2,000, $/1000)
    /// Required for non-forex symbols (AAPL, TSLA, FB, etc.)
    /// </summary>
    [EnumMember(Value = "0")]
    Value = 0,

    /// <summary>
    /// Percentage calculation (e1/400, 1.25%)
    /// For non-leverage symbols (EURUSD, GBPJPY, etc.)
    /// </summary>
    [EnumMember(Value = "1")]
    Percentage = 1
}
