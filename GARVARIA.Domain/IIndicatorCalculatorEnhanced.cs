using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// ✅ PERFORMANCE: Enhanced interface supporting incremental calculations
/// Indicators can reuse previous calculations and only process new candles
/// </summary>
public interface IIndicatorCalculatorEnhanced : IIndicatorCalculator
{
    /// <summary>
    /// Calculates only for new candles (incremental)
    /// If this returns null, indicator requires full recalculation (no TTL cache hit)
    /// </summary>
    /// <param name="ohlcData">Complete historical data</param>
    /// <param name="instance">Indicator settings</param>
    /// <param name="previousState">Previous calculation state (cached results)</param>
    /// <returns>New and updated indicator values</returns>
    List<(DateTime timestamp, double? value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState previousState,
        out IndicatorCalculationState newState
    );
    
    /// <summary>
    /// Determines if incremental calculation is possible for this indicator
    /// (e.g., some indicators require full recalc like Linear Regression)
    /// </summary>
    bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState);
}
