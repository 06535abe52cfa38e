/*
 * Holds a market order's fields as received, referring to account, client, symbol and tickets by
 * typed ids.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders;

/// <summary>
/// A market order as the server reports it.
/// </summary>
public sealed class MarketOrder
{
    public TicketId Id { get; set; }
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public EnOrderAction OrderAction { get; set; }
    /// <summary>
    /// Raw numeric status; no enum maps it in this model.
    /// </summary>
    public int Status { get; set; }
    public EnSideType Side { get; set; }
    public double Amount { get; set; }
    public SymbolId SymbolId { get; set; }
    public double Price { get; set; }
    /// <summary>
    /// Nullable, unlike Price, so an order can have no open price.
    /// </summary>
    public double? OpenPrice { get; set; }
    /// <summary>
    /// A second ticket beside Id; it is nullable, so an order may carry none.
    /// </summary>
    public TicketId? TicketId { get; set; }
    public string? TransactionInitiatorIP { get; set; }
    public string? DeliveryItems { get; set; }
    public string? Comment { get; set; }
    public ulong? DepartmentId { get; set; }
    public EnDeliveryType DeliveryType { get; set; }
    /// <summary>
    /// Reference symbol quotes; they are nullable, so an order may lack them.
    /// </summary>
    public double? ReferenceSymbolBid { get; set; }
    public double? ReferenceSymbolAsk { get; set; }
    public ulong? TransactionInitiatorId { get; set; }
    public DateTime DateTime { get; set; }
    public TicketId? DeliveryOpenTicket { get; set; }
}
