/*
 * Holds a pending order as received, with its symbol name kept beside the SymbolId.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders;

/// <summary>
/// A pending (limit/stop) order waiting for its price.
/// </summary>
public sealed class PendingOrder
{
    public TicketId Id { get; set; }
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public EnSideType Side { get; set; }
    /// <summary>
    /// The sign of Type (positive for buy, negative for sell) also gives the direction that Side
    /// holds.
    /// </summary>
    public EnPendingType Type { get; set; }
    public double Amount { get; set; }
    public SymbolId SymbolId { get; set; }
    public string? SymbolName { get; set; }
    public double Price { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public DateTime DateTime { get; set; }
    public string? Comment { get; set; }
}
