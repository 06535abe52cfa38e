/*
 * Drives chart windows through the running UI in Avalonia's headless mode against the trading
 * server fixture. MainWindowAsync logs in, shows the main window and closes any chart windows
 * still open. DoubleClickAsync then opens a chart by raising Market Watch's double-click and waits
 * until the active MDI window shows a StockChartView whose view model and chart both hold candles
 * for that symbol. From there the tests move a quote on the server, press a toolbar timeframe,
 * switch and close tabs, or detach a chart and drag its take-profit line, polling with Until for
 * each result. The Singletons collection keeps these tests from running in parallel with others in
 * that collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.Tests.Charts;

/// <summary>The chart jobs, from Market Watch's double-click and the toolbar, against the stand-in.</summary>
[Collection("Singletons")]
public sealed class ChartJobTests(StandInServerFixture server) : UiTestBase(server)
{
    /// <summary>Logs in, shows the main window and waits for its MDI host; no chart is left open.</summary>
    private async Task<Window> MainWindowAsync()
    {
        // Awaited in full so the client and its session exist before the main window is built;
        // later steps read BriveTraClientService.Instance.Client.
        await new LoginViewModel { Server = Company, Login = "demo", Password = "demo123" }.LoginCommand.ExecuteAsync(null);
        var main = App.ShowMainWindow();
        // Polls until an MdiHost exists in the main window's visual tree and holds at least one
        // child.
        await Until(() => main.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault() is { Children.Count: > 0 }, "the MDI host");
        // ToList takes a snapshot first, because RequestClose can change the collection being
        // walked.
        foreach (var window in MdiChartService.Instance.GetMdiWindows().ToList()) window.RequestClose();
        return main;
    }

    /// <summary>
    /// Gets the symbol's id from the client's cached market data; both null-forgiving operators
    /// assume a logged-in client and a known symbol. It raises the double-click on the main view's
    /// SymbolsViewModel, then polls the active MDI window.
    /// </summary>
    private static async Task<StockChartView> DoubleClickAsync(string symbol)
    {
        var id = BriveTraClientService.Instance.Client!.MarketData.GetCachedSymbolByName(symbol)!.Id;
        // Market Watch's model as the main view holds it (its double-click on a row raises this).
        ((MainViewModel)App.MainWindow!.MainView.DataContext!).SymbolsViewModel.RaiseSymbolDoubleClicked(new MarketSymbol { Symbol = symbol, SymbolId = id });
        // Assigned inside the polling lambda, so the view that met the condition is the one
        // returned.
        StockChartView? view = null;
        await Until(() =>
        {
            view = MdiChartService.Instance.GetActiveWindow()?.Content as StockChartView;
            // Checks both candle lists, because candles in the view model do not by themselves
            // show that the Chart control has received them.
            return view is { ViewModel.Candles.Count: > 0 } && view.ViewModel!.Symbol == symbol && view.Chart.Candles.Count > 0;
        }, $"{symbol}'s candles");
        return view!;
    }

    /// <summary>
    /// Drains the UI dispatcher, forces one render-timer tick so layout runs on the headless
    /// platform, then drains the jobs that tick queued.
    /// </summary>
    private static void Render()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Chart_opened_from_market_watch_loads_candles_and_follows_ticks()
    {
        await MainWindowAsync();
        var chart = (await DoubleClickAsync("EURUSD")).Chart;
        Assert.True(chart.Candles.Count > 100);
        // The tuple is the symbol name, its id and a digit count of 5, which matches the
        // five-decimal point named further down.
        Assert.Equal(("EURUSD", StandInServerFixture.EurUsd, 5), MdiChartService.Instance.GetActiveChartSymbolInfo());

        // Sets bid 1.23456 and ask 1.23466; the wait expects the last candle's close to become the
        // bid.
        Server.Market.SetQuote(StandInServerFixture.EurUsd, 1.23456, 1.23466);
        await Until(() => chart.Candles[^1].Close == 1.23456, "the last candle to move with the tick");
        // A candle's high must reach at least the price of the tick that moved its close.
        Assert.True(chart.Candles[^1].High >= 1.23456);
    }

    [AvaloniaFact]
    public async Task Toolbar_timeframe_reloads_the_active_chart_and_its_tab()
    {
        var main = await MainWindowAsync();
        var view = await DoubleClickAsync("EURUSD");
        // A second chart makes GBPUSD the newest, so the toolbar has to act on whichever chart the
        // tab bar brings to the front.
        await DoubleClickAsync("GBPUSD");
        var tabBar = main.GetVisualDescendants().OfType<SymbolTabBar>().Single();
        await Until(() => tabBar.Tabs!.Count == 2, "two tabs");
        tabBar.SelectTabCommand.Execute(tabBar.Tabs!.Single(t => t.DisplayName == "EURUSD"));
        var toolbar = main.GetVisualDescendants().OfType<ConfigurableToolbarView>().Single();

        var h4 = toolbar.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "H4"));
        // Runs the H4 button's own command with its parameter, as a click would.
        h4.Command!.Execute(h4.CommandParameter);

        // Recognises H4 by the gap between the last two candle times: 4 × 3,600,000 = 14,400,000,
        // four hours in milliseconds. The count check ensures there are two candles to compare.
        await Until(() => view.Chart.Candles.Count > 1 && view.Chart.Candles[^1].Time - view.Chart.Candles[^2].Time == 4 * 3_600_000, "H4 candles");
        Assert.Equal("EURUSD, H4", MdiChartService.Instance.GetActiveWindow()!.Title);
        // The tab's timeframe label updates after the title, so it is polled rather than asserted.
        await Until(() => tabBar.Tabs!.Single(t => t.DisplayName == "EURUSD").TimeframeLabel == "H4", "the EURUSD tab at H4");
    }

    [AvaloniaFact]
    public async Task Tab_bar_follows_the_active_of_two_charts_and_closes_one()
    {
        var main = await MainWindowAsync();
        await DoubleClickAsync("EURUSD");
        await DoubleClickAsync("GBPUSD");
        var tabBar = main.GetVisualDescendants().OfType<SymbolTabBar>().Single();
        var info = tabBar.FindControl<TextBlock>("InfoText")!;
        await Until(() => tabBar.Tabs!.Count == 2 && tabBar.SelectedTab?.DisplayName == "GBPUSD", "two tabs, GBPUSD selected");
        // InfoText starts with the symbol, a middle dot and the timeframe; H1 is the timeframe a
        // newly opened chart starts with.
        Assert.StartsWith("GBPUSD · H1", info.Text);

        var eurusd = tabBar.Tabs!.Single(t => t.DisplayName == "EURUSD");
        tabBar.SelectTabCommand.Execute(eurusd);
        await Until(() => MdiChartService.Instance.GetActiveWindow()?.SymbolName == "EURUSD", "EURUSD in front");
        Assert.StartsWith("EURUSD · H1", info.Text);
        // OhlcText starts with O, a five-decimal price and three spaces before H.
        Assert.Matches(@"^O \d\.\d{5}   H ", tabBar.FindControl<TextBlock>("OhlcText")!.Text);

        // Closing EURUSD's tab also closes its MDI window and leaves GBPUSD active, as the final
        // assert checks.
        tabBar.CloseTabCommand.Execute(eurusd);
        await Until(() => tabBar.Tabs!.Count == 1 && tabBar.SelectedTab?.DisplayName == "GBPUSD", "one tab left, GBPUSD active");
        Assert.Equal(["GBPUSD"], MdiChartService.Instance.GetMdiWindows().Select(w => w.SymbolName));
    }

    [AvaloniaFact]
    public async Task Detached_chart_shows_the_position_and_dragging_its_take_profit_updates_the_order()
    {
        await MainWindowAsync();
        var client = BriveTraClientService.Instance.Client!;
        // A one-lot market buy on EURUSD, so the chart has a position to draw.
        var opened = await client.Trading.CreateNewOrderAsync(new NewMarketOrderRequest
        {
            AccountId = client.Session.AccountId!.Value, SymbolId = StandInServerFixture.EurUsd, Side = EnSideType.Buy, Amount = 1
        });
        var ticket = opened.Data.Id;
        await Until(() => client.Trading.GetCachedPositions().Any(p => p.Id == ticket), "the position");
        var view = await DoubleClickAsync("EURUSD");

        // Detaching puts the same StockChartView into a window of its own; the Same check shows
        // the view was moved, not rebuilt.
        MdiChartService.Instance.GetActiveWindow()!.RequestDetach();
        var window = Assert.Single(MdiChartService.Instance.GetDetachedWindows());
        Assert.Same(view, window.Content);
        // Renders so the chart has real Bounds and a Viewport before any pixel position is worked
        // out.
        Render();
        var chart = view.Chart;
        // plotH is the chart height less the theme's time-scale strip, the height PriceToY maps
        // prices into; x is the horizontal middle.
        double plotH = chart.Bounds.Height - ChartTheme.Dark.XScaleHeight, x = chart.Bounds.Width / 2;
        var entry = client.Trading.GetCachedPositions().Single(p => p.Id == ticket).OpenPrice;
        // tp sits 30% of the way from entry up to the top visible price, rounded to 5 decimals so
        // the line's price can match it exactly; the drag target sits at 60%. Example: entry
        // 1.10000 and MaxPrice 1.10100 give tp 1.10030 and target 1.10060.
        double tp = Math.Round(entry + (chart.Viewport.MaxPrice - entry) * 0.3, 5), target = entry + (chart.Viewport.MaxPrice - entry) * 0.6;
        await client.Trading.CreateSLTPOrderAsync(ticket, 1, null, tp);
        // Makes the line service take in the new SL/TP order at once, before the wait starts.
        PositionLineService.Instance.ForceSLTPOrdersUpdatedImmediate();
        // Waits for both the TP line at exactly tp and the entry line, so the drag starts on a
        // line that is drawn.
        await Until(() => PositionLineService.Instance.GetLines("EURUSD").Any(l => l.Ticket == ticket && l.LineType == PositionOverlayLineType.TakeProfit && l.Price == tp)
            && PositionLineService.Instance.GetLines("EURUSD").Any(l => l.Ticket == ticket && l.LineType == PositionOverlayLineType.EntryPrice), "the entry and TP lines");
        Render();

        // Press at tp's Y, move to target's Y and release, all on the detached window.
        window.MouseDown(new Point(x, chart.Viewport.PriceToY(tp, plotH)), MouseButton.Left);
        window.MouseMove(new Point(x, chart.Viewport.PriceToY(target, plotH)));
        window.MouseUp(new Point(x, chart.Viewport.PriceToY(target, plotH)), MouseButton.Left);

        await Until(() => PositionLineService.Instance.GetLines("EURUSD").Any(l => l.Ticket == ticket && l.LineType == PositionOverlayLineType.TakeProfit && l.Price != tp),
            "the TP line at its new price");
        var serverTp = (await client.Trading.GetAllSLTPOrdersAsync()).Data!.Single(o => o.PositionId == ticket).TakeProfit;
        // The symbol's point (5 digits) plus what one pixel of the chart spans.
        var tolerance = 1e-5 + (chart.Viewport.MaxPrice - chart.Viewport.MinPrice) / plotH;
        // Example: a visible range of 0.01 over a 500 px plot spans 0.00002 per pixel, giving a
        // tolerance of 0.00003.
        Assert.Equal(target, serverTp!.Value, tolerance);
    }
}
