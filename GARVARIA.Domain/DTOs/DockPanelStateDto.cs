/*
 * Plain data shapes of a saved layout: the dock panels with their visibility and dock position,
 * the Navigator's expanded nodes, and the chart windows, docked or detached, each named by a chart
 * id with its symbol and timeframe.
 */
namespace GARVARIA.Domain.DTOs;

/// <summary>The saved state of the dock panels: each panel's visibility and the Navigator's expanded nodes.</summary>
public class DockPanelStateDto
{
    public List<PanelStateDto> Panels { get; set; } = new();
    public List<string> NavigatorExpandedNodes { get; set; } = new();
}

public class PanelStateDto
{
    public string PanelId { get; set; } = string.Empty;
    public bool IsVisible { get; set; }
    public bool IsActiveInGroup { get; set; }
    public string DockPosition { get; set; } = "Unknown";
}

/// <summary>The saved chart windows of a user.</summary>
public class WorkspaceStateDto
{
    public List<MdiWindowStateDto> MdiWindows { get; set; } = new();
    /// <summary>
    /// Unlike MdiWindows this list may be null, as when a saved file sets it to null.
    /// </summary>
    public List<DetachedWindowStateDto>? DetachedWindows { get; set; } = new();
    public string? ActiveMdiWindowId { get; set; }
}

public class MdiWindowStateDto
{
    public string ChartId { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public ulong SymbolId { get; set; }
    public int Timeframe { get; set; }
    /// <summary>
    /// Only docked windows keep a display order; detached ones carry none.
    /// </summary>
    public int DisplayOrder { get; set; }
}

public class DetachedWindowStateDto
{
    public string ChartId { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public ulong SymbolId { get; set; }
    public int Timeframe { get; set; }
}
