using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace GARVARIA.UI.Controls;

/// <summary>The tab bar above the charts: one tab per open chart, the active chart's info and OHLC.</summary>
public partial class SymbolTabBar : UserControl
{
    private SymbolTabItem? _selectedTab;

    public SymbolTabBar()
    {
        SelectTabCommand = new RelayCommand<SymbolTabItem>(tab => SelectedTab = tab);
        CloseTabCommand = new RelayCommand<SymbolTabItem>(tab => { if (tab != null) TabCloseRequested?.Invoke(this, tab); });
        InitializeComponent();
        TabsList.ItemsSource = Tabs;
    }

    public ObservableCollection<SymbolTabItem>? Tabs { get; private set; } = new();

    /// <summary>The highlighted tab; choosing another raises TabSelected.</summary>
    public SymbolTabItem? SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (ReferenceEquals(_selectedTab, value)) return;
            Select(value);
            if (value != null) TabSelected?.Invoke(this, value);
        }
    }

    public IRelayCommand<SymbolTabItem> SelectTabCommand { get; }
    public IRelayCommand<SymbolTabItem> CloseTabCommand { get; }

    public event EventHandler<SymbolTabItem>? TabSelected;
    public event EventHandler<SymbolTabItem>? TabCloseRequested;

    /// <summary>
    /// Shows these tabs with the active chart's highlighted, without raising TabSelected; a chart already shown keeps
    /// its tab item (listeners hold it), updated from the new one.
    /// </summary>
    public void SetTabs(IEnumerable<SymbolTabItem> tabs, string? activeChartId)
    {
        var shown = Tabs?.Where(t => !string.IsNullOrEmpty(t.ChartId)).ToDictionary(t => t.ChartId) ?? new();
        Tabs = new ObservableCollection<SymbolTabItem>(tabs.Select(tab =>
        {
            if (!shown.TryGetValue(tab.ChartId, out var kept)) return tab;
            kept.DisplayName = tab.DisplayName;
            kept.Timeframe = tab.Timeframe;
            return kept;
        }));
        TabsList.ItemsSource = Tabs;
        Select(Tabs.FirstOrDefault(t => t.ChartId == activeChartId));
    }

    public void ClearTabs() => Tabs?.Clear();

    public void UpdateChartInfo(string symbol, string timeframe, string description)
        => InfoText.Text = string.Join(" · ", new[] { symbol, timeframe, description }.Where(s => !string.IsNullOrEmpty(s)));

    public void UpdateOHLC(string open, string high, string low, string close)
        => OhlcText.Text = string.IsNullOrEmpty(open) ? string.Empty : $"O {open}   H {high}   L {low}   C {close}";

    private void Select(SymbolTabItem? tab)
    {
        if (_selectedTab != null) _selectedTab.IsSelected = false;
        _selectedTab = tab;
        if (tab != null) tab.IsSelected = true;
    }
}
