/*
 * Builds a snapshot of the chart the user is working with, for the AI assistant. TryCapture asks
 * ResolveActiveChart for a symbol, a timeframe and, when an open chart view has bars, a copy of
 * its latest candles. That lookup runs on the UI thread because it walks the visual trees of the
 * windows. When no live candles are found, it falls back to ChartDataService for the same symbol
 * and timeframe. Either path keeps at most the last 200 bars, and a failure along the way yields
 * null rather than an exception.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>
/// Pulls a snapshot of the active chart for the AI Assistant: OHLCV bars plus
/// symbol, timeframe and digits. No indicator values are captured.
/// </summary>
public static class ChartAiSnapshotProvider
{
    /// <summary>
    /// Caps how many of the most recent bars are kept: 750 available bars give a start index of 550
    /// and 200 copied bars, while 120 bars are all kept.
    /// </summary>
    private const int CandleWindow = 200;

    public static ChartAiSnapshot? TryCapture(string? fundamentalContext = null)
    {
        try
        {
            var (symbol, timeframe, candles) = ResolveActiveChart();
            // No symbol from the MDI chart service, the tab service or any chart view means there
            // is nothing to describe.
            if (string.IsNullOrEmpty(symbol)) return null;
            // A non-positive timeframe is coerced to 1 before it reaches TimeframeRegistry and the
            // data service.
            if (timeframe <= 0) timeframe = 1;

            var list = candles;
            // Live view candles are preferred; the data service is asked only when the view
            // supplied none.
            if (list is null || list.Count == 0)
                list = CaptureFromDataService(symbol, timeframe);

            if (list is null || list.Count == 0) return null;

            // Digits are guessed from the last close, and a blank fundamental context is stored as
            // null.
            return new ChartAiSnapshot
            {
                SymbolName = symbol,
                TimeframeMinutes = TimeframeRegistry.GetMinutes(timeframe),
                TimeframeLabel = TimeframeRegistry.GetLabel(timeframe),
                Digits = InferDigits(list),
                Candles = list,
                Indicators = System.Array.Empty<ChartAiIndicator>(),
                FundamentalContext =
                    string.IsNullOrWhiteSpace(fundamentalContext) ? null : fundamentalContext
            };
        }
        catch
        {
            // An exception from resolution, the data service or the registry results in no
            // snapshot.
            return null;
        }
    }

    private static (string Symbol, int Timeframe, List<ChartAiCandle>? Candles) ResolveActiveChart()
    {
        // On the UI thread the lookup runs directly; otherwise the calling thread blocks on a
        // synchronous Invoke, because the lookup reads controls.
        if (Dispatcher.UIThread.CheckAccess()) return ResolveActiveChartCore();
        try
        {
            return Dispatcher.UIThread.Invoke(ResolveActiveChartCore);
        }
        catch
        {
            // A failed dispatch yields an empty symbol, which TryCapture turns into null.
            return (string.Empty, 0, null);
        }
    }

    private static (string Symbol, int Timeframe, List<ChartAiCandle>? Candles) ResolveActiveChartCore()
    {
        var symbol = string.Empty;
        var timeframe = 0;

        try
        {
            // Item1 of the returned tuple is used as the symbol and Item3 as the timeframe.
            var info = MdiChartService.Instance.GetActiveChartSymbolInfo();
            if (info.HasValue && !string.IsNullOrEmpty(info.Value.Item1))
            {
                symbol = info.Value.Item1;
                timeframe = info.Value.Item3;
            }
        }
        catch { }

        // The chart tab service is consulted only when the MDI service gave no symbol.
        if (string.IsNullOrEmpty(symbol))
        {
            try
            {
                if (ChartTabService.Instance.GetActiveChartTab() is { } tab
                    && !string.IsNullOrEmpty(tab.SymbolName))
                {
                    symbol = tab.SymbolName;
                    timeframe = tab.Timeframe;
                }
            }
            catch { }
        }

        var vm = FindStockChartVm(symbol, timeframe);
        if (vm != null)
        {
            // The timeframe is the found chart's, so the label matches the candles it supplies.
            if (string.IsNullOrEmpty(symbol))
            {
                symbol = vm.Symbol ?? string.Empty;
            }
            timeframe = vm.CurrentPeriod;
            return (symbol, timeframe, CopyLiveCandles(vm));
        }

        return (symbol, timeframe, null);
    }

    /// <summary>
    /// Preference order: same symbol and period, then same symbol at any period; without a known
    /// symbol, the active chart, then any chart. Only charts with bars qualify.
    /// </summary>
    private static StockChartViewModel? FindStockChartVm(string? symbol, int period)
    {
        var vms = EnumerateStockChartVms();
        if (vms.Count == 0) return null;

        if (!string.IsNullOrEmpty(symbol))
        {
            var byTf = vms.FirstOrDefault(v =>
                string.Equals(v.Symbol, symbol, System.StringComparison.OrdinalIgnoreCase)
                && v.CurrentPeriod == period
                && v.Candles.Count > 0);
            if (byTf != null) return byTf;

            var bySym = vms.FirstOrDefault(v =>
                string.Equals(v.Symbol, symbol, System.StringComparison.OrdinalIgnoreCase)
                && v.Candles.Count > 0);
            if (bySym != null) return bySym;
            // Another symbol's chart would put its candles under this symbol's name.
            return null;
        }

        var active = vms.FirstOrDefault(v => v.IsActiveChart && v.Candles.Count > 0);
        if (active != null) return active;

        return vms.FirstOrDefault(v => v.Candles.Count > 0);
    }

    private static List<StockChartViewModel> EnumerateStockChartVms()
    {
        var list = new List<StockChartViewModel>();
        // The same view model can back more than one StockChartView, so the set keeps each model
        // once, in first-seen order.
        var seen = new HashSet<StockChartViewModel>();

        try
        {
            // Only a desktop lifetime exposes the window list; any other lifetime, or an exception
            // while walking, gives an empty list.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                foreach (var window in lifetime.Windows)
                {
                    if (window is null) continue;
                    foreach (var panel in window.GetVisualDescendants().OfType<StockChartView>())
                    {
                        var vm = panel.DataContext as StockChartViewModel;
                        if (vm is not null && seen.Add(vm)) list.Add(vm);
                    }
                }
            }
        }
        catch { }

        return list;
    }

    private static List<ChartAiCandle> CopyLiveCandles(StockChartViewModel vm)
    {
        var src = vm.Candles;
        var total = src.Count;
        // Copies only the tail of the live series; each Time is read as Unix milliseconds and
        // converted to a UTC DateTime.
        var start = System.Math.Max(0, total - CandleWindow);
        var list = new List<ChartAiCandle>(total - start);
        for (var i = start; i < total; i++)
        {
            var c = src[i];
            var utc = System.DateTimeOffset.FromUnixTimeMilliseconds(c.Time).UtcDateTime;
            list.Add(new ChartAiCandle(utc, c.Open, c.High, c.Low, c.Close, c.Volume));
        }
        return list;
    }

    private static List<ChartAiCandle>? CaptureFromDataService(string symbolName, int timeframe)
    {
        var data = App.Services?.GetService<ChartDataService>()?.GetChartData(symbolName, timeframe);
        if (data is null || data.Count == 0) return null;

        var start = System.Math.Max(0, data.Count - CandleWindow);
        var list = new List<ChartAiCandle>(data.Count - start);
        for (var i = start; i < data.Count; i++)
        {
            var c = data[i];
            // Data-service times are treated as local time and converted to UTC, and volume is
            // recorded as 0 for these bars.
            var utc = System.DateTime.SpecifyKind(c.Time, System.DateTimeKind.Local).ToUniversalTime();
            list.Add(new ChartAiCandle(utc, c.Open, c.High, c.Low, c.Close, 0));
        }
        return list;
    }

    private static int InferDigits(IReadOnlyList<ChartAiCandle> candles)
    {
        // Decimal places follow the magnitude of the last close: 1500 gives 2, 150 gives 3, 25
        // gives 4 and 1.1 gives 5. An empty list also gives 5.
        if (candles.Count == 0) return 5;
        var refPrice = System.Math.Abs(candles[candles.Count - 1].Close);
        if (refPrice >= 1000) return 2;
        if (refPrice >= 100) return 3;
        if (refPrice >= 20) return 4;
        return 5;
    }
}
