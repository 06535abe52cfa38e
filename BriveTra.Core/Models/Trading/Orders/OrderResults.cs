using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders;

/// <summary>
/// Server's answer to a new market order: the ticket of the opened position.
/// </summary>
public sealed class NewMarketOrder
{
    public TicketId Id { get; set; }
    public SymbolId SymbolId { get; set; }
    public EnSideType Side { get; set; }
    public double Amount { get; set; }
    public double Price { get; set; }
}

/// <summary>
/// Server's answer to a close: the closed ticket and what is left open of it.
/// </summary>
public sealed class CloseMarketOrder
{
    public TicketId Id { get; set; }
    public double Amount { get; set; }
    public double RemainingAmount { get; set; }
    public double Price { get; set; }
    public double ProfitLoss { get; set; }
}
