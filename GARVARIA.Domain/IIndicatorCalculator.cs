using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Interface for indicator calculators that can be implemented for various indicators
/// </summary>
public interface IIndicatorCalculator
{
    /// <summary>
    /// Gets the indicator type this calculator handles
    /// </summary>
    string IndicatorType { get; }

    /// <summary>
    /// Calculates the indicator values and plot data
    /// </summary>
    /// <param name="ohlcData">Historical OHLCData loaded</param>
    /// <param name="instance">Parameter configuration for the indicator</param>
    /// <returns>List of indicator values per timestamp</returns>
    List<(DateTime timestamp, double? value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance);
}
