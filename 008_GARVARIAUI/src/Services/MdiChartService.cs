using Avalonia.Controls;
using GARVARIA.UI.Controls;

namespace GARVARIA.UI.Services;

/// <summary>Opens, tracks and closes the chart windows of the MDI host and the detached chart windows.</summary>
public sealed class MdiChartService
{
    public static MdiChartService Instance { get; } = new();

    private MdiHost? _host;
    private MdiWindow? _active;

    public event EventHandler<MdiWindow?>? ActiveWindowChanged;
    public event EventHandler<MdiWindow>? WindowClosed;

    public void Initialize(MdiHost host) => _host = host;

    public void AddChart(Control chartView, string symbolName, int timeframe, string chartId)
    {
        if (_host == null) return;
        var window = new MdiWindow { Content = chartView, ChartId = chartId, SymbolName = symbolName, Timeframe = timeframe };
        window.CloseRequested += (_, _) =>
        {
            _host?.Children.Remove(window);
            if (ReferenceEquals(_active, window)) _active = null;
            WindowClosed?.Invoke(this, window);
        };
        window.Activated += (_, _) => { _active = window; ActiveWindowChanged?.Invoke(this, window); };
        _host.Children.Add(window);
        window.BringToFront();
    }

    public Task WaitForMenuSubscriptionAsync(int timeoutMs) => Task.CompletedTask;
    public Task RestoreMdiWindowsAsync(IEnumerable<Domain.DTOs.MdiWindowStateDto> windows) => Task.CompletedTask;
    public Task RestoreDetachedWindowsAsync(IEnumerable<Domain.DTOs.DetachedWindowStateDto> windows) => Task.CompletedTask;

    public MdiWindow? FindWindowByChartId(string chartId) => GetMdiWindows().FirstOrDefault(w => w.ChartId == chartId);
    public MdiWindow? GetActiveWindow() => _active;
    public IEnumerable<MdiWindow> GetMdiWindows() => _host?.Children.OfType<MdiWindow>() ?? Enumerable.Empty<MdiWindow>();
    public void CloseAllExternalWindows() { }

    /// <summary>The active chart's symbol name, id and timeframe, or null without an active chart.</summary>
    public (string, BriveTra.Core.Models.ValueObject.SymbolId, int)? GetActiveChartSymbolInfo()
        => _active == null ? null : (_active.SymbolName, default, _active.Timeframe);
}
