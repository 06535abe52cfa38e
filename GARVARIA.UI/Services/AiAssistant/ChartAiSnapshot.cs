using System;
using System.Collections.Generic;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>What the assistant is told about the active chart (AiSystemPrompt writes it as the CHART CONTEXT block).</summary>
public sealed class ChartAiSnapshot
{
    public string SymbolName { get; init; } = string.Empty;
    public int TimeframeMinutes { get; init; }
    public string TimeframeLabel { get; init; } = string.Empty;
    public int Digits { get; init; }
    public IReadOnlyList<ChartAiCandle> Candles { get; init; } = Array.Empty<ChartAiCandle>();
    public IReadOnlyList<ChartAiIndicator> Indicators { get; init; } = Array.Empty<ChartAiIndicator>();
    public string? FundamentalContext { get; init; }
}

/// <summary>One bar of the snapshot, its time in UTC.</summary>
public sealed record ChartAiCandle(DateTime TimeUtc, double Open, double High, double Low, double Close, double Volume);

/// <summary>An indicator shown on the chart: its short name, parameters and latest values.</summary>
public sealed class ChartAiIndicator
{
    public string ShortName { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<double> RecentValues { get; init; } = Array.Empty<double>();
}
