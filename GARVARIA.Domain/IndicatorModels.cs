using System;
using System.Collections.Generic;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>One bar as the indicator calculators read it.</summary>
public class OHLCData
{
    public DateTime Timestamp { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}

/// <summary>An indicator placed on a chart: its type and the values of its inputs.</summary>
public class IndicatorInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string IndicatorType { get; set; } = string.Empty;
    public Dictionary<string, object> Parameters { get; set; } = new();
    public List<IndicatorLevel> Levels { get; set; } = new();
    public bool IsVisible { get; set; } = true;
}

/// <summary>What an indicator type is: its name and the inputs it takes.</summary>
public class IndicatorDefinition
{
    public string IndicatorType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Dictionary<string, IndicatorInputType> Inputs { get; set; } = new();
}
