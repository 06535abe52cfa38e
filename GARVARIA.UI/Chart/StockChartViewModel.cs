using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.StockModels;

namespace GARVARIA.UI.Chart;

/// <summary>The model of one chart: its symbol, timeframe and candles.</summary>
public partial class StockChartViewModel : ObservableObject, IDisposable
{
    private readonly ChartDataService _data;
    private int _loadVersion;

    [ObservableProperty] private string? _symbol;
    [ObservableProperty] private int _currentPeriod;
    [ObservableProperty] private bool _isActiveChart;

    public ObservableCollection<Candle> Candles { get; } = new();

    public SymbolId SymbolId { get; }

    /// <summary>Decimals of the symbol's prices.</summary>
    public int Digits { get; }

    public event Action<int>? OnTimeframeChanged;

    /// <summary>Raised on the UI thread after a load replaced Candles.</summary>
    public event Action? CandlesLoaded;

    /// <summary>Raised on the UI thread after a tick changed the last candle or opened the next one.</summary>
    public event Action<Candle>? LastCandleUpdated;

    public StockChartViewModel(ChartDataService data, string symbol, SymbolId symbolId, int period)
    {
        _data = data;
        _symbol = symbol;
        _currentPeriod = period;
        SymbolId = symbolId;
        Digits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(symbolId)?.Digits ?? 5;
        _data.CandleUpdated += OnCandleUpdated;
        ManagerEventBus.Instance.AccountChanged += OnAccountChanged;
    }

    /// <summary>Loads the candles of the symbol and timeframe; a later load wins over one still running.</summary>
    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        var points = await _data.LoadChartDataAsync(Symbol ?? string.Empty, CurrentPeriod);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (version != _loadVersion) return;
            Candles.Clear();
            foreach (var point in points) Candles.Add(ToCandle(point));
            CandlesLoaded?.Invoke();
        });
    }

    /// <summary>Switches the chart to another timeframe and reloads its candles.</summary>
    public Task ChangeTimeframeAsync(int period)
    {
        if (period == CurrentPeriod) return Task.CompletedTask;
        CurrentPeriod = period;
        OnTimeframeChanged?.Invoke(period);
        return LoadAsync();
    }

    public void Dispose()
    {
        _data.CandleUpdated -= OnCandleUpdated;
        ManagerEventBus.Instance.AccountChanged -= OnAccountChanged;
    }

    /// <summary>Another login brings another client: the chart loads again from it.</summary>
    private void OnAccountChanged(object? sender, AccountChangedEventArgs e) => Dispatcher.UIThread.Post(() => _ = LoadAsync());

    private void OnCandleUpdated(string symbol, int period, ChartDataPoint bar)
    {
        if (symbol != Symbol || period != CurrentPeriod) return;
        var candle = ToCandle(bar);
        Dispatcher.UIThread.Post(() =>
        {
            if (symbol != Symbol || period != CurrentPeriod) return;
            if (Candles.Count > 0 && Candles[^1].Time == candle.Time) Candles[^1] = candle;
            else if (Candles.Count == 0 || candle.Time > Candles[^1].Time) Candles.Add(candle);
            else return;
            LastCandleUpdated?.Invoke(candle);
        });
    }

    /// <summary>The data service's bar (local clock time) as the chart's candle (Unix milliseconds).</summary>
    private static Candle ToCandle(ChartDataPoint point) => new()
    {
        Time = new DateTimeOffset(DateTime.SpecifyKind(point.Time, DateTimeKind.Local)).ToUnixTimeMilliseconds(),
        Open = point.Open,
        High = point.High,
        Low = point.Low,
        Close = point.Close
    };
}
