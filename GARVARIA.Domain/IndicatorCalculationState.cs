using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// ✅ PERFORMANCE: State for incremental calculations
/// Caches intermediate results so indicators don't need full recalculation
/// </summary>
public class IndicatorCalculationState
{
    /// <summary>
    /// Number of candles processed so far
    /// </summary>
    public int CandleCount { get; set; }
    
    /// <summary>
    /// Timestamp of last processed candle
    /// </summary>
    public DateTime LastCandleTime { get; set; }
    
    /// <summary>
    /// Cached intermediate results (e.g., partial sums for MA)
    /// </summary>
    public Dictionary<string, List<(DateTime timestamp, double? value)>> CachedResults { get; set; } = new();
    
    /// <summary>
    /// State data specific to indicator (e.g., for MACD: EMA12, EMA26, signal state)
    /// </summary>
    public Dictionary<string, object> StateData { get; set; } = new();
    
    /// <summary>
    /// Last calculation timestamp (for TTL tracking)
    /// </summary>
    public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
}
