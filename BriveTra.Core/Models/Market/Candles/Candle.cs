/*
 * One price bar for a symbol between an open time and a close time. It holds the four prices, an
 * optional volume and tick count, an int time frame and a completion flag.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Candles;

public sealed class Candle
{
    public SymbolId SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;

    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }

    public int TimeFrame { get; set; }

    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }

    public double? Volume { get; set; }
    public long? TickCount { get; set; }

    public bool IsComplete { get; set; }
}
