using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Market order execution types
/// Orders executed immediately at current market price
/// </summary>
public enum EnMarketOrderType
{
    /// <summary>
    /// At Price market order
    /// Deal is issued only at the specified price
    /// </summary>
    [EnumMember(Value = "1")]
    AtPrice = 1,

    /// <summary>
    /// At Market order
    /// Deal is issued at best available market price within offset points
    /// </summary>
    [EnumMember(Value = "2")]
    AtMarket = 2
}
