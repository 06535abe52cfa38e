namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// A trade drawn as markers on the chart: entry (and exit for a closed trade). A non-default time
/// places the marker on its candle; otherwise the candle index is used.
/// </summary>
public class TradeHistoryItem
{
    public DateTime OpenTime { get; set; }
    public int OpenCandleIndex { get; set; } = -1;
    public DateTime? CloseTime { get; set; }
    public int CloseCandleIndex { get; set; } = -1;
    public bool IsOpenPosition { get; set; }
    public bool IsBuy { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
}
