using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.ViewModels;

/// <summary>A server-side SL/TP order: OrderId is the order's own id, Ticket the position it protects.</summary>
public sealed class SLTPOrderViewModel(SLTPOrder order)
{
    public TicketId OrderId { get; } = order.Id;
    public TicketId Ticket { get; } = order.PositionId;
    public double Volume { get; } = order.Amount;
    public double? StopLoss { get; } = order.StopLoss;
    public double? TakeProfit { get; } = order.TakeProfit;
}
