/*
 * JSON shape of one quote, mapped by explicit property names, that folds two alternative time keys
 * into Timestamp.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Ticks;

public class MarketTickQuote
{
    [JsonPropertyName("symbolID")]
    public SymbolId SymbolId { get; set; }

    [JsonPropertyName("symbolName")]
    public string SymbolName { get; set; } = string.Empty;

    [JsonPropertyName("bid")]
    public double Bid { get; set; }

    [JsonPropertyName("ask")]
    public double Ask { get; set; }

    [JsonPropertyName("high")]
    public double? High { get; set; }

    [JsonPropertyName("low")]
    public double? Low { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Reading this always returns null. A value fills Timestamp only while Timestamp is still
    /// default, so if time and serverTime are both present the first one read wins, and a timestamp
    /// key read later overwrites either.
    /// </summary>
    [JsonPropertyName("time")]
    public DateTime? Time
    {
        get => null;
        set
        {
            if (value.HasValue)
            {
                if (Timestamp == default)
                    Timestamp = value.Value;
            }
        }
    }

    /// <summary>
    /// Follows the same rule as Time.
    /// </summary>
    [JsonPropertyName("serverTime")]
    public DateTime? ServerTime
    {
        get => null;
        set
        {
            if (value.HasValue)
            {
                if (Timestamp == default)
                    Timestamp = value.Value;
            }
        }
    }
}
