/*
 * Owns the chart windows' lifecycle. AddChart wraps a chart view in an MDI window inside the host
 * set by Initialize, and OpenDetached puts one in a top-level window; both register the chart with
 * ChartTabService under its chart id. Window events drive CloseWindow, Detach and SetActive, which
 * keep one active MDI window, the view models' active flags and the active tab in step. A view
 * model's timeframe change flows back to the window titles and the tab. The restore methods
 * rebuild saved windows and await every candle load.
 */
using Avalonia.Controls;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.UI.Services;

/// <summary>Opens, tracks and closes the chart windows of the MDI host and the detached chart windows.</summary>
public sealed class MdiChartService
{
    public static MdiChartService Instance { get; } = new();

    /// <summary>Offset between cascaded windows, in pixels.</summary>
    private const double CascadeStep = 24;

    /// <summary>
    /// Set by Initialize; until then AddChart drops charts and the window queries find nothing.
    /// </summary>
    private MdiHost? _host;
    private MdiWindow? _active;
    private readonly List<MtWindow> _detached = new();

    public event EventHandler<MdiWindow?>? ActiveWindowChanged;
    public event EventHandler<MdiWindow>? WindowClosed;

    public void Initialize(MdiHost host) => _host = host;

    /// <summary>Puts a chart into a new window of the MDI host, in front and active, and registers its tab.</summary>
    public void AddChart(Control chartView, string symbolName, int timeframe, string chartId)
    {
        var vm = ViewModelOf(chartView);
        // Without a host the chart cannot be shown, so its view model is disposed and no tab is
        // registered.
        if (_host == null)
        {
            vm?.Dispose();
            return;
        }
        // Cascading wraps every 8 windows: with 10 open, 10 % 8 = 2 puts the new one at 48,48, and
        // the ninth lands at 0,0 again.
        var count = GetMdiWindows().Count();
        var window = new MdiWindow
        {
            Content = chartView, ChartId = chartId, SymbolName = symbolName, Timeframe = timeframe, SymbolId = vm?.SymbolId ?? default,
            Title = TitleOf(symbolName, timeframe),
            WindowBounds = new Avalonia.Rect(count % 8 * CascadeStep, count % 8 * CascadeStep, 640, 400)
        };
        // The handler captures chartId, so a timeframe switch is routed by id even after the
        // window is detached.
        if (vm != null) vm.OnTimeframeChanged += period => OnTimeframeChanged(chartId, period);
        window.CloseRequested += (_, _) => CloseWindow(window);
        window.Activated += (_, _) => SetActive(window);
        window.DetachRequested += (_, _) => Detach(window);
        // OpenTab also makes this chart the active tab and raises OnTabOpened.
        ChartTabService.Instance.OpenTab(window, new ChartTab { TabId = chartId, SymbolName = symbolName, SymbolId = window.SymbolId, Timeframe = timeframe });
        _host.Children.Add(window);
        window.BringToFront();
    }

    /// <summary>Waits (up to the timeout) until the MDI host is known, which the restore of chart windows needs.</summary>
    public async Task WaitForMenuSubscriptionAsync(int timeoutMs)
    {
        // Polls every 20 ms; on timeout it simply returns without an error, so the host may still
        // be null afterwards.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (_host == null && watch.ElapsedMilliseconds < timeoutMs) await Task.Delay(20);
    }

    /// <summary>Reopens the saved MDI chart windows, in their display order, and waits for their candles.</summary>
    public async Task RestoreMdiWindowsAsync(IEnumerable<Domain.DTOs.MdiWindowStateDto> windows)
    {
        var loads = new List<Task>();
        // Windows are added in DisplayOrder, each brought to the front in turn, so later ones get
        // larger cascade offsets.
        var states = windows.OrderBy(w => w.DisplayOrder).ToList();
        foreach (var state in states)
        {
            // A saved timeframe of 0 or less falls back to the default, and an empty chart id gets
            // a fresh one.
            var timeframe = state.Timeframe > 0 ? state.Timeframe : ChartHelper.DefaultTimeframe;
            var (view, load) = ChartHelper.CreateChart(state.SymbolName, new SymbolId(state.SymbolId), timeframe);
            AddChart(view, state.SymbolName, timeframe, string.IsNullOrEmpty(state.ChartId) ? ChartHelper.NewChartId() : state.ChartId);
            loads.Add(load);
            // Progress counts the windows added so far: the second of five reports 2/5 with that
            // symbol.
            WorkspaceRestoreManager.Instance.ReportProgress("Restoring charts", loads.Count, states.Count, state.SymbolName);
        }
        // Each load was started when its chart was made, so all run together; this waits for every
        // one of them.
        await Task.WhenAll(loads);
    }

    /// <summary>Reopens the saved detached chart windows and waits for their candles.</summary>
    public async Task RestoreDetachedWindowsAsync(IEnumerable<Domain.DTOs.DetachedWindowStateDto> windows)
    {
        var loads = new List<Task>();
        foreach (var state in windows)
        {
            var timeframe = state.Timeframe > 0 ? state.Timeframe : ChartHelper.DefaultTimeframe;
            var (view, load) = ChartHelper.CreateChart(state.SymbolName, new SymbolId(state.SymbolId), timeframe);
            // The view model's SymbolId is used because CreateChart may have resolved it by name;
            // unlike the MDI restore, there is no ordering or progress report here.
            OpenDetached(view, string.IsNullOrEmpty(state.ChartId) ? ChartHelper.NewChartId() : state.ChartId, state.SymbolName, view.ViewModel?.SymbolId ?? default, timeframe);
            loads.Add(load);
        }
        await Task.WhenAll(loads);
    }

    public MdiWindow? FindWindowByChartId(string chartId) => GetMdiWindows().FirstOrDefault(w => w.ChartId == chartId);
    public MdiWindow? GetActiveWindow() => _active;
    public IEnumerable<MdiWindow> GetMdiWindows() => _host?.Children.OfType<MdiWindow>() ?? Enumerable.Empty<MdiWindow>();

    /// <summary>The detached chart windows that are open.</summary>
    public IReadOnlyList<MtWindow> GetDetachedWindows() => _detached.ToList();

    /// <summary>
    /// Iterates a copy because each window's Closed handler removes it from the list.
    /// </summary>
    public void CloseAllExternalWindows()
    {
        foreach (var window in _detached.ToList()) window.Close();
    }

    /// <summary>The active chart's symbol name, id and timeframe, or null without an active chart.</summary>
    public (string, BriveTra.Core.Models.ValueObject.SymbolId, int)? GetActiveChartSymbolInfo()
        => _active == null ? null : (_active.SymbolName, _active.SymbolId, _active.Timeframe);

    private void CloseWindow(MdiWindow window)
    {
        // Remove returning false means the window was already gone, so a repeated close does
        // nothing.
        if (_host == null || !_host.Children.Remove(window)) return;
        ChartTabService.Instance.CloseTab(window.ChartId);
        ViewModelOf(window.Content as Control)?.Dispose();
        ActivateNextAfter(window);
        WindowClosed?.Invoke(this, window);
    }

    /// <summary>Moves a chart out of the host into a window of its own; its tab bar entry goes with the MDI window.</summary>
    private void Detach(MdiWindow window)
    {
        if (_host == null || window.Content is not Control content) return;
        // Content is cleared before it is reused, because a control can have only one parent.
        window.Content = null;
        // The window leaves the host without CloseTab, so its tab entry survives and OpenDetached
        // re-points it to the new window.
        _host.Children.Remove(window);
        var detached = OpenDetached(content, window.ChartId, window.SymbolName, window.SymbolId, window.Timeframe);
        ActivateNextAfter(window);
        WindowClosed?.Invoke(this, window);
        detached.Activate();
    }

    private MtWindow OpenDetached(Control content, string chartId, string symbolName, SymbolId symbolId, int timeframe)
    {
        var window = new MtWindow
        {
            Content = content, ChartId = chartId, SymbolName = symbolName, SymbolId = symbolId, Timeframe = timeframe,
            Title = TitleOf(symbolName, timeframe)
        };
        var tabs = ChartTabService.Instance.GetOpenTabs();
        // A detach keeps the tab and its existing timeframe subscription; only a fresh chart
        // subscribes and opens a tab.
        if (tabs.TryGetValue(chartId, out var tab)) tabs[chartId] = (window, tab.Item2);
        else
        {
            ViewModelOf(content)!.OnTimeframeChanged += period => OnTimeframeChanged(chartId, period);
            ChartTabService.Instance.OpenTab(window, new ChartTab { TabId = chartId, SymbolName = symbolName, SymbolId = symbolId, Timeframe = timeframe });
        }
        window.Activated += (_, _) =>
        {
            // The order matters: SetActive(null) can reset the active tab, which the next line
            // then sets to this chart.
            SetActive(null);
            ChartTabService.Instance.SetActiveTab(chartId);
        };
        window.Closed += (_, _) =>
        {
            // Closing a detached window drops it from the list, closes its tab and disposes its
            // view model.
            _detached.Remove(window);
            ChartTabService.Instance.CloseTab(chartId);
            ViewModelOf(content)?.Dispose();
        };
        _detached.Add(window);
        window.Show();
        return window;
    }

    private void ActivateNextAfter(MdiWindow closed)
    {
        // Only the active window's closing moves activation; the next is the remaining window with
        // the highest ZIndex.
        if (!ReferenceEquals(_active, closed)) return;
        var next = GetMdiWindows().OrderByDescending(w => w.ZIndex).FirstOrDefault();
        if (next != null) next.BringToFront();
        else SetActive(null);
    }

    private void SetActive(MdiWindow? window)
    {
        // Re-activating the same window raises nothing.
        if (ReferenceEquals(_active, window)) return;
        if (_active != null)
        {
            _active.IsActive = false;
            if (ViewModelOf(_active.Content as Control) is { } previous) previous.IsActiveChart = false;
        }
        _active = window;
        if (window != null)
        {
            window.IsActive = true;
            if (ViewModelOf(window.Content as Control) is { } current) current.IsActiveChart = true;
        }
        ChartTabService.Instance.SetActiveTab(window?.ChartId);
        ActiveWindowChanged?.Invoke(this, window);
        MainMenuView.NotifyActiveWindowChanged(window);
    }

    /// <summary>A chart's timeframe switch reaches its window (title, saved state) and its tab.</summary>
    private void OnTimeframeChanged(string chartId, int period)
    {
        // The chart may be in the host or detached, so both places are searched by id.
        if (FindWindowByChartId(chartId) is { } window)
        {
            window.Timeframe = period;
            window.Title = TitleOf(window.SymbolName, period);
        }
        if (_detached.FirstOrDefault(w => w.ChartId == chartId) is { } detached)
        {
            detached.Timeframe = period;
            detached.Title = TitleOf(detached.SymbolName, period);
        }
        if (ChartTabService.Instance.GetOpenTabs().TryGetValue(chartId, out var tab)) tab.Item2.Timeframe = period;
    }

    /// <summary>
    /// Null for any content that is not a StockChartView.
    /// </summary>
    private static StockChartViewModel? ViewModelOf(Control? chartView) => (chartView as StockChartView)?.ViewModel;

    /// <summary>
    /// The title is the symbol, a comma and the registry's timeframe label.
    /// </summary>
    private static string TitleOf(string symbolName, int timeframe) => $"{symbolName}, {TimeframeRegistry.GetLabel(timeframe)}";
}
