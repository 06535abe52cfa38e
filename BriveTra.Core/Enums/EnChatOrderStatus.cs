using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Status of a chat-based order negotiation
/// </summary>
public enum EnChatOrderStatus
{
    /// <summary>
    /// New order request submitted
    /// </summary>
    [EnumMember(Value = "1")]
    NewOrder_Request = 1,

    /// <summary>
    /// Request rejected by provider
    /// </summary>
    [EnumMember(Value = "2")]
    Rejected_Request = 2,

    /// <summary>
    /// Price sent to client for acceptance
    /// </summary>
    [EnumMember(Value = "3")]
    PriceSent_Request = 3,

    /// <summary>
    /// Time expired waiting for acceptance
    /// </summary>
    [EnumMember(Value = "4")]
    TimerExpired_Request = 4,

    /// <summary>
    /// Buy order request initiated
    /// </summary>
    [EnumMember(Value = "10")]
    RequestNewBuy = 10,

    /// <summary>
    /// Sell order request initiated
    /// </summary>
    [EnumMember(Value = "11")]
    RequestNewSell = 11,

    /// <summary>
    /// Buy liquidation request initiated
    /// </summary>
    [EnumMember(Value = "12")]
    RequestLiqBuy = 12,

    /// <summary>
    /// Sell liquidation request initiated
    /// </summary>
    [EnumMember(Value = "13")]
    RequestLiqSell = 13,

    /// <summary>
    /// Liquidation request accepted
    /// </summary>
    [EnumMember(Value = "19")]
    LiqAccepted = 19,

    /// <summary>
    /// New request accepted
    /// </summary>
    [EnumMember(Value = "20")]
    NewAccepted = 20,

    /// <summary>
    /// Invalid price offered
    /// </summary>
    [EnumMember(Value = "21")]
    InvalidPrice = 21,

    /// <summary>
    /// Delivery request accepted
    /// </summary>
    [EnumMember(Value = "22")]
    DeliveryAccepted = 22,

    /// <summary>
    /// Buy price changed for new order
    /// </summary>
    [EnumMember(Value = "30")]
    NewBuyPriceChanged = 30,

    /// <summary>
    /// Sell price changed for new order
    /// </summary>
    [EnumMember(Value = "31")]
    NewSellPriceChanged = 31,

    /// <summary>
    /// Buy price changed for liquidation
    /// </summary>
    [EnumMember(Value = "32")]
    LiqBuyPriceChanged = 32,

    /// <summary>
    /// Sell price changed for liquidation
    /// </summary>
    [EnumMember(Value = "33")]
    LiqSellPriceChanged = 33,

    /// <summary>
    /// Pending price change awaiting client confirmation
    /// </summary>
    [EnumMember(Value = "40")]
    PriceChangedClientAccept_Pending = 40,

    /// <summary>
    /// Price change timer expired
    /// </summary>
    [EnumMember(Value = "44")]
    PriceChangedTimerExpired_Pending = 44,

    /// <summary>
    /// Client rejected price change
    /// </summary>
    [EnumMember(Value = "45")]
    PriceChangedClientReject_Pending = 45,

    /// <summary>
    /// Client canceled when new request
    /// </summary>
    [EnumMember(Value = "101")]
    ClientCancelWhenNew_Request = 101,

    /// <summary>
    /// Client canceled when price sent
    /// </summary>
    [EnumMember(Value = "103")]
    ClientCancelWhenPriceSent_Request = 103,

    /// <summary>
    /// Future contract liquidation accepted
    /// </summary>
    [EnumMember(Value = "119")]
    FutureLiqAccepted = 119,

    /// <summary>
    /// Future contract new order accepted
    /// </summary>
    [EnumMember(Value = "120")]
    FutureNewAccepted = 120,

    /// <summary>
    /// Future contract buy price changed
    /// </summary>
    [EnumMember(Value = "130")]
    FutureBuyPriceChanged = 130,

    /// <summary>
    /// Future contract sell price changed
    /// </summary>
    [EnumMember(Value = "131")]
    FutureSellPriceChanged = 131,

    /// <summary>
    /// Hedging is not allowed
    /// </summary>
    [EnumMember(Value = "-4")]
    HedgingIsNotAllowed = -4
}
