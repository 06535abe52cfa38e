using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.Tests.Charts;

/// <summary>The chart jobs from Market Watch's double-click, against the stand-in.</summary>
[Collection("Singletons")]
public sealed class ChartJobTests(StandInServerFixture server) : UiTestBase(server)
{
    private async Task<MdiHost> MainWindowAsync()
    {
        await new LoginViewModel { Server = Company, Login = "demo", Password = "demo123" }.LoginCommand.ExecuteAsync(null);
        var main = App.ShowMainWindow();
        MdiHost? host = null;
        await Until(() => (host = main.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault()) is { Children.Count: > 0 }, "the MDI host");
        foreach (var window in MdiChartService.Instance.GetMdiWindows().ToList()) window.RequestClose();
        return host!;
    }

    private static async Task<StockChartViewModel> DoubleClickAsync(string symbol)
    {
        var symbols = App.Services!.GetRequiredService<SymbolsViewModel>();
        var id = BriveTraClientServiceSymbol(symbol);
        symbols.RaiseSymbolDoubleClicked(new MarketSymbol { Symbol = symbol, SymbolId = id });
        StockChartViewModel? vm = null;
        await Until(() => (vm = (MdiChartService.Instance.GetActiveWindow()?.Content as StockChartView)?.ViewModel) is { Candles.Count: > 0 } && vm.Symbol == symbol, $"{symbol}'s candles");
        return vm!;
    }

    private static BriveTra.Core.Models.ValueObject.SymbolId BriveTraClientServiceSymbol(string name)
        => GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbolByName(name)!.Id;

    [AvaloniaFact]
    public async Task Chart_opened_from_market_watch_loads_candles_and_follows_ticks()
    {
        await MainWindowAsync();
        var vm = await DoubleClickAsync("EURUSD");
        var chart = ((StockChartView)MdiChartService.Instance.GetActiveWindow()!.Content!).Chart;
        Assert.True(chart.Candles.Count > 100);

        Server.Market.SetQuote(StandInServerFixture.EurUsd, 1.23456, 1.23466);
        await Until(() => chart.Candles[^1].Close == 1.23456, "the last candle to move");
        Assert.Equal(1.23456, vm.Candles[^1].Close);
    }
}
