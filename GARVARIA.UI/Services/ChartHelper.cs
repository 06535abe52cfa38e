using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Services;

/// <summary>Opens a symbol's chart in the MDI host.</summary>
public static class ChartHelper
{
    /// <summary>The timeframe a new chart opens with (H1).</summary>
    public const int DefaultTimeframe = 5;

    public static void OpenChart(string symbolName, SymbolId symbolId)
    {
        var (view, _) = CreateChart(symbolName, symbolId, DefaultTimeframe);
        MdiChartService.Instance.AddChart(view, symbolName, DefaultTimeframe, NewChartId());
    }

    /// <summary>A chart view of the symbol and timeframe, with the load of its candles started.</summary>
    internal static (StockChartView View, Task Load) CreateChart(string symbolName, SymbolId symbolId, int timeframe)
    {
        var data = App.Services?.GetRequiredService<ChartDataService>() ?? throw new InvalidOperationException("Services are not available.");
        if (symbolId == default)
            symbolId = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbolByName(symbolName)?.Id ?? default;
        var vm = new StockChartViewModel(data, symbolName, symbolId, timeframe);
        return (new StockChartView { DataContext = vm }, vm.LoadAsync());
    }

    public static string NewChartId() => Guid.NewGuid().ToString("N");
}
