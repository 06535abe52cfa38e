using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Side of an order or position
/// </summary>
public enum EnSideType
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
