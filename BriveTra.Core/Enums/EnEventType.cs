using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Event types for real-time data streaming
/// </summary>
public enum EnEventType
{
    /// <summary>
    /// Market data update event
    /// </summary>
    [EnumMember(Value = "0")]
    MarketData = 0,

    /// <summary>
    /// New position opened event
    /// </summary>
    [EnumMember(Value = "1")]
    NewPosition = 1,

    /// <summary>
    /// Position closed event
    /// </summary>
    [EnumMember(Value = "2")]
    ClosePosition = 2,

    /// <summary>
    /// Position updated event
    /// </summary>
    [EnumMember(Value = "3")]
    UpdatePosition = 3,

    /// <summary>
    /// New SLTP order created event
    /// </summary>
    [EnumMember(Value = "4")]
    NewSLTPOrder = 4,

    /// <summary>
    /// SLTP order updated event
    /// </summary>
    [EnumMember(Value = "5")]
    UpdateSLTPOrder = 5,

    /// <summary>
    /// SLTP order deleted event
    /// </summary>
    [EnumMember(Value = "6")]
    DeleteSLTPOrder = 6,

    /// <summary>
    /// New market order created event
    /// </summary>
    [EnumMember(Value = "7")]
    NewMarketOrder = 7,

    /// <summary>
    /// Market order updated event
    /// </summary>
    [EnumMember(Value = "8")]
    UpdateMarketOrder = 8,

    /// <summary>
    /// Rejected market order deleted event
    /// </summary>
    [EnumMember(Value = "9")]
    DeleteRejectedMarketOrder = 9,

    /// <summary>
    /// Accepted market order deleted event
    /// </summary>
    [EnumMember(Value = "10")]
    DeleteAcceptedMarketOrder = 10,

    /// <summary>
    /// New pending order created event
    /// </summary>
    [EnumMember(Value = "11")]
    NewPendingOrder = 11,

    /// <summary>
    /// Pending order updated event
    /// </summary>
    [EnumMember(Value = "12")]
    UpdatePendingOrder = 12,

    /// <summary>
    /// Pending order deleted event
    /// </summary>
    [EnumMember(Value = "13")]
    DeletePendingOrder = 13,

    /// <summary>
    /// Account summaries update event
    /// </summary>
    [EnumMember(Value = "14")]
    AccountSummaries = 14,

    /// <summary>
    /// New mail received event
    /// </summary>
    [EnumMember(Value = "15")]
    NewMail = 15,

    /// <summary>
    /// Mail deleted event
    /// </summary>
    [EnumMember(Value = "16")]
    DeleteMail = 16,

    /// <summary>
    /// New alert created event
    /// </summary>
    [EnumMember(Value = "17")]
    NewAlert = 17,

    /// <summary>
    /// Alert updated event
    /// </summary>
    [EnumMember(Value = "18")]
    UpdateAlert = 18,

    /// <summary>
    /// Alert deleted event
    /// </summary>
    [EnumMember(Value = "19")]
    DeleteAlert = 19,

    /// <summary>
    /// New delivery item created event
    /// </summary>
    [EnumMember(Value = "20")]
    NewDeliveryItem = 20,

    /// <summary>
    /// Delivery item updated event
    /// </summary>
    [EnumMember(Value = "21")]
    UpdateDeliveryItem = 21,

    /// <summary>
    /// Delivery item deleted event
    /// </summary>
    [EnumMember(Value = "22")]
    DeleteDeliveryItem = 22,

    /// <summary>
    /// New delivery items provider created event
    /// </summary>
    [EnumMember(Value = "23")]
    NewDeliveryItemsProvider = 23,

    /// <summary>
    /// Delivery items provider updated event
    /// </summary>
    [EnumMember(Value = "24")]
    UpdateDeliveryItemsProvider = 24,

    /// <summary>
    /// Delivery items provider deleted event
    /// </summary>
    [EnumMember(Value = "25")]
    DeleteDeliveryItemsProvider = 25,

    /// <summary>
    /// New account created event
    /// </summary>
    [EnumMember(Value = "26")]
    NewAccount = 26,

    /// <summary>
    /// Account updated event
    /// </summary>
    [EnumMember(Value = "27")]
    UpdateAccount = 27,

    /// <summary>
    /// Account deleted event
    /// </summary>
    [EnumMember(Value = "28")]
    DeleteAccount = 28,

    /// <summary>
    /// New symbol created event
    /// </summary>
    [EnumMember(Value = "29")]
    NewSymbol = 29,

    /// <summary>
    /// Symbol updated event
    /// </summary>
    [EnumMember(Value = "30")]
    UpdateSymbol = 30,

    /// <summary>
    /// Symbol deleted event
    /// </summary>
    [EnumMember(Value = "31")]
    DeleteSymbol = 31,

    /// <summary>
    /// New client created event
    /// </summary>
    [EnumMember(Value = "32")]
    NewClient = 32,

    /// <summary>
    /// Client updated event
    /// </summary>
    [EnumMember(Value = "33")]
    UpdateClient = 33,

    /// <summary>
    /// Client deleted event
    /// </summary>
    [EnumMember(Value = "34")]
    DeleteClient = 34,

    /// <summary>
    /// Account liquidation event
    /// </summary>
    [EnumMember(Value = "35")]
    LiquidateAccount = 35,

    /// <summary>
    /// Client general parameters updated event
    /// </summary>
    [EnumMember(Value = "36")]
    UpdateClientGeneralParameters = 36,

    /// <summary>
    /// Client symbol parameters updated event
    /// </summary>
    [EnumMember(Value = "37")]
    UpdateClientSymbolParameters = 37,

    /// <summary>
    /// All client general parameters changed event
    /// </summary>
    [EnumMember(Value = "38")]
    AllClientGeneralParametersChanged = 38,

    /// <summary>
    /// All client symbol parameters changed event
    /// </summary>
    [EnumMember(Value = "39")]
    AllClientSymbolsParametersChanged = 39,

    /// <summary>
    /// Account history event
    /// </summary>
    [EnumMember(Value = "40")]
    AccountHistory = 40,

    /// <summary>
    /// Re-quotable order event
    /// </summary>
    [EnumMember(Value = "41")]
    ReQuotableOrder = 41,

    /// <summary>
    /// Position deleted event
    /// </summary>
    [EnumMember(Value = "42")]
    DeletePosition = 42,
    /// <summary>
    /// Account history updated event
    /// </summary>
    [EnumMember(Value = "43")]
    UpdateAccountHistory = 43,
    /// <summary>
    /// Account history deleted event
    /// </summary>
    [EnumMember(Value = "44")]
    DeleteAccountHistory = 44,
    /// <summary>
    /// Transfer symbol event
    /// </summary>
    [EnumMember(Value = "45")]
    TransferSymbol = 45,
}
