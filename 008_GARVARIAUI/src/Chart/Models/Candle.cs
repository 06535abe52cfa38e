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

    /// <summary>Maps the library's candle (open time as DateTime, optional volume) onto the chart's bar.</summary>
    public static Candle FromLibrary(BriveTra.Core.Models.Market.Candles.Candle candle) => new()
    {
        Time = new DateTimeOffset(DateTime.SpecifyKind(candle.OpenTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
        Open = candle.Open,
        High = candle.High,
        Low = candle.Low,
        Close = candle.Close,
        Volume = candle.Volume ?? 0
    };
}
