/*
 * Turns pointer, wheel and key input into changes of the view state (_endIndex, _visibleCandles,
 * _yZoom), calls into DrawingManager and drags of position lines. A left press captures the
 * pointer, takes a snapshot of the view and picks one PointerDrag mode. Each move then recomputes
 * the view from that snapshot for the chosen mode, and the release finishes the drawing or
 * position-line drag and clears the mode. Handlers call UpdateViewport before converting pixels so
 * the mapping is current, and they leave clamping of the view values to it. Right-button releases
 * either disarm a tool or build the context menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Helpers;
using static GARVARIA.UI.Views.ToolWindow.ChartView;

namespace GARVARIA.UI.Chart;

/// <summary>
/// Pointer, wheel and key input: a left press on the plot arms the drawing tool, grabs a position
/// line or a drawing, or pans; a drag on the price scale stretches prices, on the time scale zooms
/// bars; the wheel zooms; a right click opens the context menu (or disarms a tool).
/// </summary>
public partial class StockChart
{
    /// <summary>
    /// The mode is chosen on the left press and read on every move until the release.
    /// </summary>
    private enum PointerDrag { None, Pan, PriceScale, TimeScale, Drawing }

    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
    private static readonly Cursor CrossCursor = new(StandardCursorType.Cross);
    private static readonly Cursor VerticalCursor = new(StandardCursorType.SizeNorthSouth);
    private static readonly Cursor HorizontalCursor = new(StandardCursorType.SizeWestEast);

    /// <summary>
    /// Submenus of the context menu's "Drawing tools" item, in this order.
    /// </summary>
    private static readonly (string Group, ChartDrawingMode[] Modes)[] ToolGroups =
    [
        ("Lines", [ChartDrawingMode.TrendLine, ChartDrawingMode.ArrowedLine, ChartDrawingMode.Ray, ChartDrawingMode.HorizontalLine,
            ChartDrawingMode.VerticalLine, ChartDrawingMode.TrendlineByAngle, ChartDrawingMode.CycleLine, ChartDrawingMode.ChartMarker, ChartDrawingMode.FreeHand]),
        ("Channels", [ChartDrawingMode.StandardDeviationChannel, ChartDrawingMode.LinearRegressionChannel, ChartDrawingMode.AndrewsPitchfork]),
        ("Fibonacci", [ChartDrawingMode.FibonacciRetracement, ChartDrawingMode.FibonacciFan, ChartDrawingMode.FibonacciProjection,
            ChartDrawingMode.FibonacciChannel, ChartDrawingMode.FibonacciArcs, ChartDrawingMode.FibonacciTimeZone]),
        ("Gann", [ChartDrawingMode.GannLine, ChartDrawingMode.GannFan, ChartDrawingMode.GannGrid]),
        ("Elliott", [ChartDrawingMode.ElliottMotive, ChartDrawingMode.ElliottCorrectiveWave]),
        ("Shapes", [ChartDrawingMode.Rectangle, ChartDrawingMode.Ellipse, ChartDrawingMode.Triangle]),
        ("Text", [ChartDrawingMode.AddText, ChartDrawingMode.AddLabel]),
    ];

    /// <summary>
    /// A snapshot taken at the press. Drags are computed from these start values instead of step by
    /// step, so rounding errors do not build up over a long drag.
    /// </summary>
    private PointerDrag _drag;
    private Point _dragStart;
    private int _dragStartEndIndex;
    private int _dragStartVisible;
    private double _dragStartYZoom;
    /// <summary>
    /// The pointer position over the plot, or null when the pointer is elsewhere; DrawCrosshair
    /// draws nothing while it is null.
    /// </summary>
    private Point? _crosshair;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking focus lets the key presses that follow reach OnKeyDown.
        Focus();
        var point = e.GetCurrentPoint(this);
        // Only the left button starts anything here; the right button is handled on release.
        if (!point.Properties.IsLeftButtonPressed) return;

        var p = point.Position;
        var (_, h, plotW) = Layout();
        // Refreshes the viewport so XToIndex and YToPrice below use the current layout.
        UpdateViewport();
        // Capturing the pointer keeps moves and the release arriving even after the pointer leaves
        // the control.
        e.Pointer.Capture(this);
        e.Handled = true;
        (_dragStart, _dragStartEndIndex, _dragStartVisible, _dragStartYZoom) = (p, _endIndex, _visibleCandles, _yZoom);

        // The checks run in a fixed order: price scale, then time scale, then an armed tool, a
        // position line, a drawing, and finally pan. The corner under the price scale counts as
        // price scale because X is tested first.
        if (p.X >= plotW) { _drag = PointerDrag.PriceScale; return; }
        if (p.Y >= h) { _drag = PointerDrag.TimeScale; return; }

        double index = _viewport.XToIndex(p.X, plotW), price = _viewport.YToPrice(p.Y, h);
        // An armed tool takes the press before any existing line or drawing can be grabbed.
        if (DrawingManager.CurrentMode != ChartDrawingMode.None)
        {
            DrawingManager.OnPointerPressed(index, price, _viewport, plotW, h);
            _drag = PointerDrag.Drawing;
            InvalidateVisual();
            return;
        }

        // Partial lines are not grabbed, so a press on one falls through to the drawings.
        if (HitPositionLine(p, plotW, h) is { IsPartial: false } line)
        {
            _isPositionLineDragging = true;
            _draggedPositionLine = line;
            // The drag stays inactive until the pointer moves 3 px vertically, so a plain click on
            // a line reports nothing.
            _positionLineDragActivated = false;
            _draggedPositionLineOriginalPrice = _draggedPositionLinePrice = line.Price;
            return;
        }

        var mods = e.KeyModifiers;
        // With Alt held, a copy-drag is tried first; if it grabs nothing, the ordinary press runs,
        // with Ctrl or Shift passed as its last argument.
        bool grabbed = (mods.HasFlag(KeyModifiers.Alt) && DrawingManager.TryBeginCopyDrag(index, price, _viewport, plotW, h))
            || DrawingManager.OnPointerPressed(index, price, _viewport, plotW, h, mods.HasFlag(KeyModifiers.Control) || mods.HasFlag(KeyModifiers.Shift));
        // A press that grabs nothing pans the chart.
        _drag = grabbed ? PointerDrag.Drawing : PointerDrag.Pan;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        var (_, h, plotW) = Layout();
        UpdateViewport();
        // The crosshair shows only while the pointer is over the plot.
        _crosshair = p.X < plotW && p.Y < h ? p : null;

        switch (_drag)
        {
            case PointerDrag.PriceScale:
                // The zoom grows exponentially with the drag: each 100 px downward multiplies it
                // by e, and upward divides it. Example: 50 px down from 1 gives about 1.65. The
                // result is kept between 1/MaxYZoomFactor and MaxYZoomFactor.
                _yZoom = Math.Clamp(_dragStartYZoom * Math.Exp((p.Y - _dragStart.Y) * 0.01), 1 / MaxYZoomFactor, MaxYZoomFactor);
                break;
            case PointerDrag.TimeScale:
                // Dragging right shows fewer bars. Example: 100 bars and 100 px right give
                // round(100 · e⁻¹) = 37. UpdateViewport later clamps the count.
                _visibleCandles = (int)Math.Round(_dragStartVisible * Math.Exp(-(p.X - _dragStart.X) * 0.01));
                break;
            case PointerDrag.Pan:
                // Dragging right by one BarSpacing moves the end back one bar, showing older bars.
                // Example: BarSpacing 10 and 34 px right move the end back 3 bars.
                _endIndex = _dragStartEndIndex - (int)Math.Round((p.X - _dragStart.X) / _viewport.BarSpacing);
                break;
            default:
                // Reached for None and Drawing alike. Unless a position line is being dragged, the
                // move goes to DrawingManager and the hovered line is refreshed.
                if (_isPositionLineDragging)
                {
                    // The |= keeps the drag active once the threshold is passed, even if the
                    // pointer comes back near its start.
                    _positionLineDragActivated |= Math.Abs(p.Y - _dragStart.Y) >= 3;
                    if (_positionLineDragActivated)
                        _draggedPositionLinePrice = _viewport.YToPrice(p.Y, h);
                }
                else
                {
                    DrawingManager.OnPointerMoved(_viewport.XToIndex(p.X, plotW), _viewport.YToPrice(p.Y, h));
                    _hoveredPositionLine = HitPositionLine(p, plotW, h);
                    _hoveredPointerPos = p;
                }
                break;
        }

        // The cursor is chosen by precedence: price scale, time scale, a grabbable position line,
        // an armed tool, and otherwise the arrow.
        Cursor = p.X >= plotW ? VerticalCursor
            : p.Y >= h ? HorizontalCursor
            : _isPositionLineDragging || _hoveredPositionLine is { IsPartial: false } ? VerticalCursor
            : DrawingManager.CurrentMode != ChartDrawingMode.None ? CrossCursor : ArrowCursor;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A right release disarms an armed tool, and otherwise opens the menu. The right press
        // captured nothing, so there is nothing to release.
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            e.Handled = true;
            if (DrawingManager.CurrentMode != ChartDrawingMode.None)
                DrawingManager.ResetMode();
            else
                OpenContextMenu(e.GetPosition(this));
            InvalidateVisual();
            return;
        }
        // Any other button is ignored.
        if (e.InitialPressMouseButton != MouseButton.Left) return;

        // A position-line drag is checked before _drag, because starting one leaves _drag
        // unchanged.
        if (_isPositionLineDragging)
            CompletePositionLineDrag();
        else if (_drag == PointerDrag.Drawing)
            DrawingManager.OnPointerReleased();
        _drag = PointerDrag.None;
        // Releases the capture taken on the press.
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Clearing the crosshair and hover stops them from lingering after the pointer has left
        // the control.
        _crosshair = null;
        _hoveredPositionLine = null;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // A purely horizontal wheel movement is ignored.
        if (e.Delta.Y == 0) return;
        Zoom(e.Delta.Y > 0);
        UpdateViewport();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>Zooms about the right edge: in shows fewer, wider bars; out more, narrower ones.</summary>
    private void Zoom(bool zoomIn)
    {
        // Zooms in by 0.8 and out by 1.25: 100 bars become 80 or 125. If rounding leaves the count
        // unchanged, it steps by one bar instead. The result is not clamped here; UpdateViewport
        // clamps it.
        int zoomed = (int)Math.Round(_visibleCandles * (zoomIn ? 0.8 : 1.25));
        _visibleCandles = zoomed != _visibleCandles ? zoomed : _visibleCandles + (zoomIn ? -1 : 1);
    }

    /// <summary>
    /// Delete / Backspace / Escape the drawings; Ctrl+L the tick volumes; + / - zoom, NumPad 5 resets it; the arrows,
    /// Page Up / Page Down scroll by a bar or a screen, Home / End go to the first or last record.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The key is assumed handled. Delete, Backspace and unmatched keys set Handled again, so a
        // removal that did nothing lets the key go on.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Delete:
                e.Handled = DrawingManager.RemoveAllSelected() > 0;
                break;
            case Key.Back:
                e.Handled = DrawingManager.RemoveLast();
                break;
            case Key.Escape:
                DrawingManager.ResetMode();
                DrawingManager.DeselectAll();
                break;
            case Key.L when e.KeyModifiers == KeyModifiers.Control: ShowTickVolumes = !ShowTickVolumes; break;
            case Key.Add or Key.OemPlus: Zoom(true); break;
            case Key.Subtract or Key.OemMinus: Zoom(false); break;
            // Resets the bar count and the price zoom but leaves the scroll position as it is.
            case Key.NumPad5 or Key.Clear: (_visibleCandles, _yZoom) = (DefaultVisibleCandles, 1); break;
            case Key.Left: _endIndex--; break;
            case Key.Right: _endIndex++; break;
            case Key.PageUp: _endIndex -= _visibleCandles; break;
            case Key.PageDown: _endIndex += _visibleCandles; break;
            // UpdateViewport raises 0 to min(_visibleCandles, count), so Home shows the first
            // bars; End puts the latest bar at the right edge.
            case Key.Home: _endIndex = 0; break;
            case Key.End: _endIndex = _candles.Count; break;
            default: e.Handled = false; break;
        }
        // Clamps and redraws after every key, including keys that were not handled.
        UpdateViewport();
        InvalidateVisual();
    }

    /// <summary>
    /// Reports the dragged line's new price. An open position's entry line dragged into profit
    /// becomes its take-profit, into loss its stop-loss, as the drag preview labels it.
    /// </summary>
    private void CompletePositionLineDrag()
    {
        var line = _draggedPositionLine!;
        double price = _draggedPositionLinePrice, original = _draggedPositionLineOriginalPrice;
        bool moved = _positionLineDragActivated && price != original;
        _isPositionLineDragging = false;
        _positionLineDragActivated = false;
        _draggedPositionLine = null;
        // The drag state is cleared before this return, so a click that never moved still ends the
        // drag.
        if (!moved) return;

        var type = line.LineType;
        if (type == PositionOverlayLineType.EntryPrice && !line.IsPendingOrder)
            type = (line.IsBuy ? price > original : price < original) ? PositionOverlayLineType.TakeProfit : PositionOverlayLineType.StopLoss;
        PositionLineDragCompleted?.Invoke(line.Ticket, type, price);
    }

    /// <summary>The position line nearest the pointer within 5 px over the plot, or null.</summary>
    private PositionOverlayLine? HitPositionLine(Point p, double plotW, double h)
    {
        if (!ShowPositionLines || p.X >= plotW || p.Y >= h) return null;
        PositionOverlayLine? best = null;
        double bestDistance = 5;
        // The lock is needed because SetPositionLines may replace the list from another thread.
        lock (_positionLinesLock)
        {
            foreach (var line in _positionLines)
            {
                double distance = Math.Abs(_viewport.PriceToY(line.Price, h) - p.Y);
                if (distance <= bestDistance) { best = line; bestDistance = distance; }
            }
        }
        return best;
    }

    /// <summary>The topmost visible drawing under the pointer, locked or not (the menu reaches locked ones).</summary>
    private DrawingObject? HitDrawing(Point p, double plotW, double h)
    {
        // x is moved onto the bar's position; the cast truncates the fractional index.
        var snapped = new Point(_viewport.IndexToX((int)_viewport.XToIndex(p.X, plotW), plotW), p.Y);
        // LastOrDefault returns the last matching drawing in the list.
        return DrawingManager.Drawings.LastOrDefault(d => d.IsVisible && d.HitTest(snapped, _viewport, plotW, h));
    }

    private void DrawCrosshair(DrawingContext context, ChartTheme theme, double plotW, double h)
    {
        // The crosshair is hidden while a position line is being dragged.
        if (_crosshair is not { } p || _isPositionLineDragging) return;
        // The vertical line and time badge snap to the bar the pointer is over, not to the
        // pointer's exact x.
        int bar = (int)Math.Floor(_viewport.XToIndex(p.X, plotW));
        double x = _viewport.IndexToX(bar, plotW);
        var pen = new Pen(new SolidColorBrush(theme.CrosshairColor), 1) { DashStyle = DashStyle.Dash };
        context.DrawLine(pen, new Point(0, p.Y), new Point(plotW, p.Y));
        context.DrawLine(pen, new Point(x, 0), new Point(x, h));
        DrawingLabelHelper.DrawPriceBadge(context, plotW, h, p.Y, _viewport.YToPrice(p.Y, h), theme.CrosshairColor);
        DrawingLabelHelper.DrawTimeBadge(context, plotW, h, x, bar, theme.CrosshairColor);
    }

    private void OpenContextMenu(Point p)
    {
        var (_, h, plotW) = Layout();
        UpdateViewport();
        // A click on the time scale uses the price at the plot's bottom edge; this price is
        // captured for New Order.
        double price = _viewport.YToPrice(Math.Min(p.Y, h), h);
        // Drawings are looked up only for clicks on the plot, not on the scales.
        var hit = p.X < plotW && p.Y < h ? HitDrawing(p, plotW, h) : null;
        var menu = ChartContextMenuFactory.Create();

        // The timeframe submenu appears only when the owner has set TimeframeMenuItems.
        if (TimeframeMenuItems.Count > 0)
        {
            var timeframes = ChartContextMenuFactory.ParentItem("Timeframes", "chart-timeframe");
            foreach (var (period, label) in TimeframeMenuItems)
                timeframes.Items.Add(ChartContextMenuFactory.Item(label, "chart-timeframe", () => TimeframeSelected?.Invoke(period)));
            menu.Items.Add(timeframes);
            menu.Items.Add(ChartContextMenuFactory.Separator());
        }

        var tools = ChartContextMenuFactory.ParentItem("Drawing tools", "draw");
        foreach (var (group, modes) in ToolGroups)
        {
            var groupItem = ChartContextMenuFactory.ParentItem(group, "draw");
            foreach (var mode in modes)
                groupItem.Items.Add(ChartContextMenuFactory.Item(ModeTitle(mode), "draw", () => { DrawingManager.SetMode(mode); InvalidateVisual(); }));
            tools.Items.Add(groupItem);
        }
        menu.Items.Add(tools);

        // The delete and settings items act on the drawing found when the menu opened, through the
        // captured hit.
        if (hit != null)
        {
            menu.Items.Add(ChartContextMenuFactory.DangerItem("Delete this drawing", "trash", () => { DrawingManager.Remove(hit); InvalidateVisual(); }));
            var settings = ChartContextMenuFactory.ParentItem("Drawing settings", "settings");
            settings.Items.Add(ChartContextMenuFactory.Item("Color…", "edit", () => _drawingDialogs.ShowDrawingDialog(DrawingDialog.Color, hit, InvalidateVisual)));
            settings.Items.Add(ChartContextMenuFactory.Item("Line style…", "edit", () => _drawingDialogs.ShowDrawingDialog(DrawingDialog.LineStyle, hit, InvalidateVisual)));
            settings.Items.Add(ChartContextMenuFactory.Item("Line width…", "edit", () => _drawingDialogs.ShowDrawingDialog(DrawingDialog.LineWidth, hit, InvalidateVisual)));
            settings.Items.Add(ChartContextMenuFactory.Item("Properties…", "edit", () => _drawingDialogs.ShowDrawingDialog(DrawingDialog.Properties, hit, InvalidateVisual)));
            menu.Items.Add(settings);
        }
        if (DrawingManager.Drawings.Count > 0)
            menu.Items.Add(ChartContextMenuFactory.DangerItem("Delete all drawings", "trash", () => { DrawingManager.ClearAll(); InvalidateVisual(); }));

        menu.Items.Add(ChartContextMenuFactory.Separator());
        menu.Items.Add(ChartContextMenuFactory.Item("New Order", "order", () => NewOrderRequested?.Invoke(price), "F9"));
        menu.Items.Add(ChartContextMenuFactory.Item("Chart options…", "chart-options", () => ChartOptionsRequested?.Invoke()));
        ChartContextMenuFactory.OpenAtPointer(menu, this);
    }

    private static string ModeTitle(ChartDrawingMode mode)
    {
        var name = mode.ToString();
        // Puts a space before each capital after the first letter and lowercases it. Example:
        // FibonacciRetracement becomes "Fibonacci retracement", and AddText becomes "Add text".
        return string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));
    }
}
