/*
 * One user's market data connection: an optional connection id, whether it is up, and its
 * subscribed symbols, which start as an empty list.
 */
namespace BriveTra.Core.Models.Market.MarketData;
        
using BriveTra.Core.Models.ValueObject;

public sealed class MarketDataConnectionInfo
{
    public string UserId { get; set; }

    public List<SymbolId> Subscriptions { get; set; } = [];

    public string? ConnectionId { get; set; }

    public bool IsConnected { get; set; }
}
