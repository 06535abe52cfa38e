/*
 * Holds an SL/TP order as received: its own ticket in Id, the protected position's ticket in
 * PositionId, and optional stop loss and take profit prices.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders;

/// <summary>
/// Stop loss / take profit order attached to a position.
/// </summary>
public sealed class SLTPOrder
{
    public TicketId Id { get; set; }
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    /// <summary>
    /// Matches Position.Id of the position this order belongs to.
    /// </summary>
    public TicketId PositionId { get; set; }
    public EnSideType Side { get; set; }
    public double Amount { get; set; }
    public SymbolId SymbolId { get; set; }
    public string? SymbolName { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public DateTime DateTime { get; set; }
}
