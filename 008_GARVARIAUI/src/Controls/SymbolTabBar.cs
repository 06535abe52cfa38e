using System.Collections.ObjectModel;
using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>The tab bar above the charts: one tab per open chart, the active chart's info and OHLC.</summary>
public class SymbolTabBar : UserControl
{
    public ObservableCollection<SymbolTabItem>? Tabs { get; private set; } = new();
    public SymbolTabItem? SelectedTab { get; set; }

    public event EventHandler<SymbolTabItem>? TabSelected;
    public event EventHandler<SymbolTabItem>? TabCloseRequested;

    public void SetTabs(IEnumerable<SymbolTabItem> tabs, string? activeChartId)
    {
        Tabs = new ObservableCollection<SymbolTabItem>(tabs);
        SelectedTab = Tabs.FirstOrDefault(t => t.ChartId == activeChartId);
    }

    public void ClearTabs() => Tabs?.Clear();
    public void UpdateChartInfo(string symbol, string timeframe, string description) { }
    public void UpdateOHLC(string open, string high, string low, string close) { }
}
