using Avalonia.Controls;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services;

/// <summary>An open chart tab.</summary>
public sealed class ChartTab
{
    public string TabId { get; init; } = string.Empty;
    public string SymbolName { get; init; } = string.Empty;
    public SymbolId SymbolId { get; init; }
    public int Timeframe { get; set; }
}

/// <summary>Keeps the list of open chart tabs and announces opening and closing.</summary>
public sealed class ChartTabService
{
    public static ChartTabService Instance { get; } = new();

    private readonly Dictionary<string, (ContentControl, ChartTab)> _tabs = new();
    private string? _activeTabId;

    public event Action<string, SymbolId, string>? OnTabOpened;
    public event Action<string>? OnTabClosed;

    public Dictionary<string, (ContentControl, ChartTab)> GetOpenTabs() => _tabs;
    public ChartTab? GetActiveChartTab() => _activeTabId != null && _tabs.TryGetValue(_activeTabId, out var t) ? t.Item2 : null;

    /// <summary>Registers an opened chart (its window and tab) as the active one and announces it.</summary>
    public void OpenTab(ContentControl window, ChartTab tab)
    {
        _tabs[tab.TabId] = (window, tab);
        _activeTabId = tab.TabId;
        OnTabOpened?.Invoke(tab.SymbolName, tab.SymbolId, tab.TabId);
    }

    /// <summary>Forgets a closed chart and announces it.</summary>
    public void CloseTab(string tabId)
    {
        if (!_tabs.Remove(tabId, out var entry)) return;
        if (_activeTabId == tabId) _activeTabId = null;
        OnTabClosed?.Invoke(entry.Item2.SymbolName);
    }

    public void SetActiveTab(string? tabId) => _activeTabId = tabId != null && _tabs.ContainsKey(tabId) ? tabId : null;

    public void ClearAllTabs()
    {
        foreach (var (_, tab) in _tabs.Values.ToList()) OnTabClosed?.Invoke(tab.SymbolName);
        _tabs.Clear();
        _activeTabId = null;
    }
}
