/*
 * Request for one symbol's bars of a given period between From and To, made for a client.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Candles;

public class GetChartHistoryRequest
{
    public ClientId ClientId { get; set; }
    public SymbolId SymbolId { get; set; }
    public int Period { get; set; }

    public DateTime From { get; set; }
    public DateTime To { get; set; }
}
