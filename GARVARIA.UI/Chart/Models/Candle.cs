namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// One bar of the chart. Time is the bar's open time in Unix milliseconds (UTC).
/// </summary>
public class Candle
{
    public long Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}
