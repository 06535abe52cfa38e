using System;

namespace GARVARIA.UI.Services;

/// <summary>
/// Event args for candle hover events
/// Contains OHLC data and timing information when mouse hovers over a chart candle
/// </summary>
public class CandleHoverEventArgs : EventArgs
{
    /// <summary>
    /// Chart period
    /// </summary>
    public int Period { get; set; }

    /// <summary>
    /// The DateTime timestamp of the candle
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>
    /// Open price of the candle
    /// </summary>
    public double Open { get; set; }

    /// <summary>
    /// High price of the candle
    /// </summary>
    public double High { get; set; }

    /// <summary>
    /// Low price of the candle
    /// </summary>
    public double Low { get; set; }

    /// <summary>
    /// Close price of the candle
    /// </summary>
    public double Close { get; set; }

    /// <summary>
    /// Volume at this candle
    /// </summary>
    public long Volume { get; set; }

    /// <summary>
    /// Tick volume at this candle
    /// </summary>
    public long TickVolume { get; set; }

    /// <summary>
    /// Symbol/Instrument name
    /// </summary>
    public string Symbol { get; set; } = string.Empty;
}
