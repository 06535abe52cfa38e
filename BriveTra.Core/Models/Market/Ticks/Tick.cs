/*
 * Bid and ask snapshot for a symbol, with derived spread and midpoint; Create stamps the current
 * UTC time.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Ticks;

public sealed class Tick
{
    public SymbolId SymbolId { get; set; }
    public string SymbolName { get; set; } = string.Empty;

    public double Bid { get; set; }
    public double Ask { get; set; }

    /// <summary>
    /// Both are computed on each read: bid 1.1000 and ask 1.1004 give a spread of 0.0004 and a mid
    /// of 1.1002, and the spread turns negative if the ask is below the bid.
    /// </summary>
    public double Spread => Ask - Bid;
    public double Mid => (Ask + Bid) / 2;

    public double High { get; set; }
    public double Low { get; set; }

    public DateTime Timestamp { get; set; }

    public static Tick Create(
        SymbolId symbolId,
        string symbolName,
        double bid,
        double ask,
        double high,
        double low)
    {
        return new Tick
        {
            SymbolId = symbolId,
            SymbolName = symbolName,
            Bid = bid,
            Ask = ask,
            High = high,
            Low = low,
            Timestamp = DateTime.UtcNow
        };
    }
}
