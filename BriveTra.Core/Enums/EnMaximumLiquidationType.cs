using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Margin call execution setting
/// </summary>
public enum EnMaximumLiquidationType
{
    /// <summary>
    /// No margin call is executed
    /// Trading continues regardless of margin level
    /// </summary>
    [EnumMember(Value = "0")]
    None = 0,

    /// <summary>
    /// Margin call is executed when equity falls below maximum liquidation level
    /// All open positions are closed automatically
    /// </summary>
    [EnumMember(Value = "1")]
    LiquidateAndStopTrade = 1,
    /// <summary>
    /// Margin call is executed and trading is stopped until machine restart
    /// No new positions can be opened after margin call
    /// </summary>
    [EnumMember(Value = "2")]
    StopTrade = 2
}
