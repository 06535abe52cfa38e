using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

/// <summary>The model of one chart: its symbol, timeframe and candles.</summary>
public partial class StockChartViewModel : ObservableObject
{
    [ObservableProperty] private string? _symbol;
    [ObservableProperty] private int _currentPeriod;
    [ObservableProperty] private bool _isActiveChart;

    public ObservableCollection<Candle> Candles { get; } = new();

    public event Action<int>? OnTimeframeChanged;
}
