namespace GARVARIA.UI.StockModels;

/// <summary>One bar of a symbol's history as the chart data service keeps it (Time in local clock time).</summary>
public sealed record ChartDataPoint(DateTime Time, double Open, double High, double Low, double Close);
