using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Services;

/// <summary>
/// Bridges the trade panel and the charts: the panel notifies it when positions, pending orders or SL/TP orders
/// change and when trades open or close; each chart reads the lines and trade markers of its symbol.
/// </summary>
public sealed class PositionLineService
{
    public static PositionLineService Instance { get; } = new();

    /// <summary>Asks the trade panel to reload its rows (e.g. after a chart changed an order).</summary>
    public event Action? OnTradePanelRefreshRequested;

    /// <summary>Raised with a symbol name when that symbol's lines or markers changed.</summary>
    public event Action<string>? LinesChanged;

    public IReadOnlyList<PositionOverlayLine> GetLines(string symbolName) => Array.Empty<PositionOverlayLine>();

    public void NotifyPositionsUpdated() { }
    public void NotifyPendingOrdersUpdated() { }
    public void ForcePositionsUpdatedImmediate() { }
    public void ForceSLTPOrdersUpdatedImmediate() { }
    public void NotifyTradeOpenedForHistory(string symbolName, double openPrice, bool isBuy, double amount, TicketId ticket) { }
    public void NotifyTradeClosedForHistory(string symbolName, double closePrice, bool isBuy, TicketId ticket) { }
    public void RequestTradePanelRefresh() => OnTradePanelRefreshRequested?.Invoke();
}
