using GARVARIA.UI.StockModels;

namespace GARVARIA.Infrastructure.Services;

/// <summary>Candle history per symbol and timeframe, loaded from the trading client and kept current by live ticks.</summary>
public sealed class ChartDataService
{
    private readonly Dictionary<(string, int), List<ChartDataPoint>> _data = new();

    public List<ChartDataPoint> GetChartData(string symbolName, int timeframe)
    {
        lock (_data) return _data.TryGetValue((symbolName, timeframe), out var list) ? list.ToList() : new List<ChartDataPoint>();
    }

    public void ClearAll()
    {
        lock (_data) _data.Clear();
    }
}
