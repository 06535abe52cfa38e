using System.Runtime.Serialization;


namespace BriveTra.Core.Enums;

/// <summary>
/// Transaction history types
/// </summary>
public enum EnHistoryType
{
    /// <summary>
    /// New account history event
    /// </summary>
    [EnumMember(Value = "0")]
    New = 0,

    /// <summary>
    /// Deposit credit adjustment
    /// </summary>
    [EnumMember(Value = "1")]
    Deposit = 1,

    /// <summary>
    /// General balance/credit adjustment
    /// </summary>
    [EnumMember(Value = "2")]
    Adjustment = 2,

    /// <summary>
    /// Increase in credit event
    /// </summary>
    [EnumMember(Value = "3")]
    CreditIn = 3,

    /// <summary>
    /// Withdrawal debit adjustment
    /// </summary>
    [EnumMember(Value = "4")]
    Withdrawal = 4,

    /// <summary>
    /// Decrease in credit event
    /// </summary>
    [EnumMember(Value = "5")]
    CreditOut = 5,

    /// <summary>
    /// Sell limit order event
    /// </summary>
    [EnumMember(Value = "6")]
    SellLimit = 6,

    /// <summary>
    /// Buy limit order event
    /// </summary>
    [EnumMember(Value = "7")]
    BuyLimit = 7,

    /// <summary>
    /// Buy stop order event
    /// </summary>
    [EnumMember(Value = "8")]
    BuyStop = 8,

    /// <summary>
    /// Sell stop order event
    /// </summary>
    [EnumMember(Value = "9")]
    SellStop = 9,

    /// <summary>
    /// Position closed event
    /// </summary>
    [EnumMember(Value = "10")]
    Close = 10,

    /// <summary>
    /// Client SL/TP order event
    /// </summary>
    [EnumMember(Value = "11")]
    SLTP = 11,
    /// <summary>
    /// Delivery event
    /// </summary>
    [EnumMember(Value = "12")]
    Delivery = 12,
}
