using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Type of alert condition
/// </summary>
public enum EnAlertConditions
{
    /// <summary>
    /// Bid price is greater than target value
    /// </summary>
    [EnumMember(Value = "1")]
    BidGreater = 1,

    /// <summary>
    /// Bid price is less than target value
    /// </summary>
    [EnumMember(Value = "2")]
    BidLess = 2,

    /// <summary>
    /// Ask price is greater than target value
    /// </summary>
    [EnumMember(Value = "3")]
    AskGreater = 3,

    /// <summary>
    /// Ask price is less than target value
    /// </summary>
    [EnumMember(Value = "4")]
    AskLess = 4,

    /// <summary>
    /// Account balance is greater than target value
    /// </summary>
    [EnumMember(Value = "5")]
    BalanceGreater = 5,

    /// <summary>
    /// Account balance is less than target value
    /// </summary>
    [EnumMember(Value = "6")]
    BalanceLess = 6,

    /// <summary>
    /// Account equity is greater than target value
    /// </summary>
    [EnumMember(Value = "7")]
    EquityGreater = 7,

    /// <summary>
    /// Account equity is less than target value
    /// </summary>
    [EnumMember(Value = "8")]
    EquityLess = 8,

    /// <summary>
    /// Margin level is greater than target value
    /// </summary>
    [EnumMember(Value = "9")]
    MarginLevelGreater = 9,

    /// <summary>
    /// Margin level is less than target value
    /// </summary>
    [EnumMember(Value = "10")]
    MarginLevelLess = 10,

    /// <summary>
    /// Profit/Loss is greater than target value
    /// </summary>
    [EnumMember(Value = "11")]
    ProfitLossGreater = 11,

    /// <summary>
    /// Profit/Loss is less than target value
    /// </summary>
    [EnumMember(Value = "12")]
    ProfitLossLess = 12
}

/// <summary>
/// Type of alert notification
/// </summary>
public enum EnAlertType
{
    /// <summary>
    /// Play a sound alert
    /// </summary>
    [EnumMember(Value = "1")]
    SoundAlertType = 1,

    /// <summary>
    /// Send an SMS notification
    /// </summary>
    [EnumMember(Value = "2")]
    SMSAlertType = 2
}
