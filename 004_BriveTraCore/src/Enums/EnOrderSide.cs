using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Order side enumeration
/// </summary>
public enum EnOrderSide
{
    /// <summary>
    /// Buy/Long position
    /// </summary>
    [EnumMember(Value = "1")]
    Buy = 1,

    /// <summary>
    /// Sell/Short position
    /// </summary>
    [EnumMember(Value = "-1")]
    Sell = -1,
}
