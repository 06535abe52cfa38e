/*
 * Batch of tick quotes under one event type; the list starts empty.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Market.Ticks;

public class MarketDataEvent
{
    public EnEventType EventType { get; set; }
    public List<MarketTickQuote> Value { get; set; } = [];
}
