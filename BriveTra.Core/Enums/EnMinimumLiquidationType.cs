using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Minimum liquidation type
/// </summary>
public enum EnMinimumLiquidationType
{
    /// <summary>
    /// Equity based liquidation
    /// </summary>
    [EnumMember(Value = "0")]
    Equity = 0,

    /// <summary>
    /// Margin level based liquidation
    /// </summary>
    [EnumMember(Value = "1")]
    MarginLevel = 1
}
