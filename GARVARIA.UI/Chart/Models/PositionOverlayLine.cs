using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Chart.Models;

public enum PositionOverlayLineType
{
    None,
    EntryPrice,
    StopLoss,
    TakeProfit
}

/// <summary>
/// One horizontal line of an open position or pending order on the chart: its entry, stop-loss or
/// take-profit level. A pending order's TP/SL lines carry the order's ticket.
/// </summary>
public class PositionOverlayLine
{
    public TicketId Ticket { get; set; }
    public PositionOverlayLineType LineType { get; set; }
    public double Price { get; set; }
    public string ColorHex { get; set; } = "#2196F3";
    public string Label { get; set; } = string.Empty;
    public bool IsBuy { get; set; }
    public bool IsPendingOrder { get; set; }
    /// <summary>A partial TP/SL level: drawn dimmed, shown but not dragged.</summary>
    public bool IsPartial { get; set; }
}
