/*
 * Record of one fill: its order and optional position, the account, symbol and side, and the
 * executed amount, price and time. It also holds the commission, an optional profit or loss, the
 * action kind and a comment.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Execution;

public sealed class TradeExecution
{
    public TicketId Id { get; set; }
    public TicketId OrderId { get; set; }
    public TicketId? PositionId { get; set; }

    public AccountId AccountId { get; set; }
    public SymbolId SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;

    public EnSideType Side { get; set; }

    public double ExecutedAmount { get; set; }
    public double ExecutionPrice { get; set; }
    public DateTime ExecutionTime { get; set; }

    public double Commission { get; set; }
    public double? ProfitLoss { get; set; }

    public EnOrderAction ExecutionType { get; set; }
    public string? Comment { get; set; }
}
