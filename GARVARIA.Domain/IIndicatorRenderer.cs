using System;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Interface for indicator renderers that draw indicators on charts
/// Separates calculation logic from rendering logic
/// </summary>
public interface IIndicatorRenderer
{
    /// <summary>
    /// Renders an indicator instance on the chart
    /// </summary>
    /// <param name="instance">Indicator instance with calculated values</param>
    /// <param name="definition">Indicator definition (for styling)</param>
    /// <param name="chartContext">Chart control/context to draw on</param>
    void Render(IndicatorInstance instance, IndicatorDefinition definition, object chartContext);
    
    /// <summary>
    /// Clears rendering for a specific indicator instance
    /// </summary>
    void Clear(Guid instanceId);
    
    /// <summary>
    /// Clears all indicator renderings from the chart
    /// </summary>
    void ClearAll(object chartContext);
    
    /// <summary>
    /// Updates indicator visibility
    /// </summary>
    void UpdateVisibility(Guid instanceId, bool isVisible);
}
