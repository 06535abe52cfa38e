using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Commission type enumeration
/// </summary>
public enum EnCommissionType
{
    /// <summary>
    /// No commission charged
    /// </summary>
    [EnumMember(Value = "0")]
    NoCommission = 0,

    /// <summary>
    /// Commission as percentage of turnover
    /// </summary>
    [EnumMember(Value = "1")]
    PercentOfTurnover = 1,

    /// <summary>
    /// Commission per lot traded
    /// </summary>
    [EnumMember(Value = "2")]
    PerLot = 2,

    /// <summary>
    /// Fixed commission per trade (deal)
    /// </summary>
    [EnumMember(Value = "3")]
    PerTrade = 3,
}
