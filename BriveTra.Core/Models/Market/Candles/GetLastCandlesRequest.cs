/*
 * Request for the latest bars of one symbol and period, with the count given by NumbersOfCandles.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Candles;

public class GetLastCandlesRequest
{
    public ClientId ClientId { get; set; }
    public SymbolId SymbolId { get; set; }
    public int Period { get; set; }
    public int NumbersOfCandles { get; set; }
}
