/*
 * Declares the request bodies for placing, changing, closing and removing market, pending and
 * SL/TP orders; all but the hedge close carry an AccountId, and existing orders or positions are
 * named by TicketId.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders;

// Request bodies of the MarketOrders, PendingOrders and SLTPOrders endpoints.

public sealed class NewMarketOrderRequest
{
    public AccountId AccountId { get; set; }
    public SymbolId SymbolId { get; set; }
    public EnSideType Side { get; set; }
    public double Amount { get; set; }
    public string? Comment { get; set; }
}

public sealed class CloseMarketOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId PositionId { get; set; }
    /// <summary>
    /// Volume to take off the position; the matching CloseMarketOrder answer reports what is left
    /// open.
    /// </summary>
    public double Amount { get; set; }
    public string? Comment { get; set; }
}

/// <summary>
/// The only body here without an AccountId; the two position tickets alone identify what is closed.
/// </summary>
public sealed class CloseMarketOrdersByHedgeRequest
{
    public TicketId FirstPositionId { get; set; }
    public TicketId SecondPositionId { get; set; }
    public double Amount { get; set; }
}

public sealed class NewPendingOrderRequest
{
    public AccountId AccountId { get; set; }
    public SymbolId SymbolId { get; set; }
    /// <summary>
    /// Its sign carries the side: BuyLimit 1 and BuyStop 2 are positive, SellLimit -1 and SellStop
    /// -2 are negative, so no separate Side is sent.
    /// </summary>
    public EnPendingType Type { get; set; }
    public double Amount { get; set; }
    public double Price { get; set; }
    /// <summary>
    /// Nullable, so a pending order can be placed without a stop loss or take profit.
    /// </summary>
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public string? Comment { get; set; }
}

public sealed class UpdatePendingOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId Id { get; set; }
    public double Price { get; set; }
    public double Amount { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public string? Comment { get; set; }
}

public sealed class DeletePendingOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId Id { get; set; }
}

public sealed class GetSLTPOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId Id { get; set; }
}

public sealed class NewSLTPOrderRequest
{
    public AccountId AccountId { get; set; }
    /// <summary>
    /// Ties the new SL/TP order to an open position; later updates and deletes refer to the SL/TP
    /// order's own Id instead.
    /// </summary>
    public TicketId PositionId { get; set; }
    public double Amount { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
}

public sealed class UpdateSLTPOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId Id { get; set; }
    public double Amount { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
}

public sealed class DeleteSLTPOrderRequest
{
    public AccountId AccountId { get; set; }
    public TicketId Id { get; set; }
}
