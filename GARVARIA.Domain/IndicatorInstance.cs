/*
 * Defines the option sets used to configure indicators (input kinds, moving-average methods, price
 * sources and line styles) and the settings for a single horizontal level line.
 */
using System;
using System.Text.Json;

namespace GARVARIA.Domain.Models.Indicators;

public enum IndicatorInputType
{
    Integer,
    Decimal,
    Boolean,
    Enum,
    PriceSource,
    LevelsList  // ✅ For horizontal level indicators
}

public enum MAMethod
{
    SMA, EMA, SMMA, LWMA
}

public enum PriceSource
{
    Open, High, Low, Close, Typical, Weighted, Median
}

public enum LineStyle
{
    Solid, Dotted, Dashed, DashDot
}

public class IndicatorLevel
{
    /// <summary>
    /// The level's position is an int, so a fractional level cannot be stored.
    /// </summary>
    public int Value { get; set; }
    public string LineColor { get; set; } = "Blue";
    /// <summary>
    /// Stored as a string rather than the LineStyle enum; its default matches that enum's Solid
    /// member name.
    /// </summary>
    public string LineStyle { get; set; } = "Solid"; // Solid, Dashed, Dotted
    public int LineWidth { get; set; } = 1;
    public string Description { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
}
