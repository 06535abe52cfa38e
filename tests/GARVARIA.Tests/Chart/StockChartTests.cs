/*
 * Drives StockChart in headless windows with simulated wheel, pointer and key input, then checks
 * what that input changed: the visible range, drawings and their selection, position-line drag
 * reports, tooltip rendering and Darvas boxes. Open shows an 800×600 window, loads candles and
 * renders. At turns a bar index and price into window coordinates through the chart's own viewport
 * and the PlotW/PlotH constants, so pointer events land where the chart maps them back. Render
 * flushes the dispatcher around a forced render tick; tests call it before reading state that
 * depends on layout or drawing. Each test builds its own window and chart.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.Tests.Chart;

/// <summary>The candle chart driven by pointer and keys in a headless window, as the user drives it.</summary>
public class StockChartTests
{
    /// <summary>
    /// Plot size used for coordinate conversion: the 800×600 window Open creates, less 72 in width
    /// and 22 in height; At and OnePixel are off if either differs from the chart's real plot.
    /// </summary>
    private const double PlotW = 800 - 72, PlotH = 600 - 22;

    /// <summary>
    /// Shows the window, then loads candles (200 generated bars by default) and renders, so the
    /// viewport is set before At is used.
    /// </summary>
    private static (Window Window, StockChart Chart) Open(IEnumerable<Candle>? candles = null)
    {
        var chart = new StockChart();
        var window = new Window { Width = 800, Height = 600, Content = chart };
        window.Show();
        chart.SetCandles(candles ?? Series(200));
        Render();
        return (window, chart);
    }

    /// <summary>
    /// Runs queued dispatcher jobs, forces one render tick, then runs whatever that tick queued.
    /// </summary>
    private static void Render()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Candles 60 000 apart in time around a sine midline of 1.1 ± 0.01, each with open at mid,
    /// close mid + 0.001 and range mid ± 0.002; for example, i = 0 gives open 1.1, close 1.101,
    /// high 1.102 and low 1.098.
    /// </summary>
    private static List<Candle> Series(int count) => Enumerable.Range(0, count).Select(i =>
    {
        double mid = 1.1 + 0.01 * Math.Sin(i / 10.0);
        return new Candle { Time = 1_700_000_000_000 + i * 60_000L, Open = mid, Close = mid + 0.001, High = mid + 0.002, Low = mid - 0.002 };
    }).ToList();

    /// <summary>
    /// Both axes go through the viewport's own conversions, so a point stays on the given bar and
    /// price after any zoom.
    /// </summary>
    private static Point At(StockChart chart, int bar, double price)
        => new(chart.Viewport.IndexToX(bar, PlotW), chart.Viewport.PriceToY(price, PlotH));

    /// <summary>The price span of one pixel of the plot.</summary>
    private static double OnePixel(StockChart chart) => (chart.Viewport.MaxPrice - chart.Viewport.MinPrice) / PlotH;

    /// <summary>
    /// Press and release at one point with no move between them, then render.
    /// </summary>
    private static void Click(Window window, Point p)
    {
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Render();
    }

    [AvaloniaFact]
    public void Wheel_zooms_the_visible_range_about_the_latest_bar()
    {
        var (window, chart) = Open();
        // With 200 candles the first view covers the last 100 bars, ending at bar 200.
        Assert.Equal((100, 200), (chart.Viewport.StartIndex, chart.Viewport.EndIndex));

        window.MouseWheel(new Point(300, 300), new Vector(0, 1));
        Render();
        // One notch up narrows the range from 100 bars to 80, keeping the end on the latest bar
        // whatever the pointer's position.
        Assert.Equal((120, 200), (chart.Viewport.StartIndex, chart.Viewport.EndIndex));

        window.MouseWheel(new Point(300, 300), new Vector(0, -1));
        window.MouseWheel(new Point(300, 300), new Vector(0, -1));
        Render();
        // Two notches down widen it from 80 to 100 and then to 125 bars, so the start is 200 − 125
        // = 75.
        Assert.Equal(75, chart.Viewport.StartIndex);
    }

    [AvaloniaFact]
    public void Trend_line_is_drawn_by_two_clicks_selected_moved_slowly_and_deleted()
    {
        var (window, chart) = Open();
        var manager = chart.DrawingManager;
        manager.SetMode(ChartDrawingMode.TrendLine);
        Click(window, At(chart, 130, 1.10));
        // First click anchors bar 130 at 1.10; the second, at the point the pointer moved to, ends
        // the line at bar 160.
        window.MouseMove(At(chart, 160, 1.105));
        Click(window, At(chart, 160, 1.105));

        var line = Assert.IsType<TrendLine>(Assert.Single(manager.Drawings));
        Assert.Equal((130, 160), (line.StartIndex, line.EndIndex));
        // Placing the second point finishes the drawing and resets the mode.
        Assert.Equal(ChartDrawingMode.None, manager.CurrentMode);

        // A click on empty space deselects; a click on the line's middle selects it again.
        Click(window, At(chart, 120, 1.095));
        Assert.Null(manager.SelectedDrawing);
        // Bar 145 at 1.1025 is the midpoint of the line from (130, 1.10) to (160, 1.105), so the
        // press hits the line itself.
        var grab = At(chart, 145, 1.1025);
        window.MouseDown(grab, MouseButton.Left);
        // Selection happens on the press, before any release.
        Assert.Same(line, manager.SelectedDrawing);

        // Ten bars to the right in steps of a third of a bar: each step alone rounds to no bar.
        double step = chart.Viewport.BarSpacing / 3;
        for (int i = 1; i <= 30; i++)
            window.MouseMove(grab + new Point(step * i, 0));
        window.MouseUp(grab + new Point(step * 30, 0), MouseButton.Left);
        Render();
        // Thirty moves of a third of a bar total ten bars, and both ends shift by them: 130 to 140
        // and 160 to 170.
        Assert.Equal((140, 170), (line.StartIndex, line.EndIndex));

        // Delete removes the line, which stays selected after the drag.
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Empty(manager.Drawings);
    }

    [AvaloniaFact]
    public void Plain_click_after_a_ctrl_click_selection_selects_only_the_clicked_drawing()
    {
        var (window, chart) = Open();
        var manager = chart.DrawingManager;
        foreach (var price in new[] { 1.095, 1.100, 1.105 })
        {
            // The mode is set again before each click, since placing a drawing resets it.
            manager.SetMode(ChartDrawingMode.HorizontalLine);
            Click(window, At(chart, 150, price));
        }
        // A click at bar 120 and 1.0975, away from all three lines, clears any selection.
        Click(window, At(chart, 120, 1.0975));
        // Ctrl-clicks select the 1.095 line and then add the 1.100 line.
        window.MouseDown(At(chart, 150, 1.095), MouseButton.Left, RawInputModifiers.Control);
        window.MouseUp(At(chart, 150, 1.095), MouseButton.Left, RawInputModifiers.Control);
        window.MouseDown(At(chart, 150, 1.100), MouseButton.Left, RawInputModifiers.Control);
        window.MouseUp(At(chart, 150, 1.100), MouseButton.Left, RawInputModifiers.Control);
        // A plain click then selects only the 1.105 line, dropping the other two.
        Click(window, At(chart, 150, 1.105));

        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        // Only the 1.105 line is deleted, and neither remaining line is still selected.
        Assert.Equal(2, manager.Drawings.Count);
        Assert.DoesNotContain(manager.Drawings, d => d.IsSelected);
    }

    [AvaloniaFact]
    public void Advanced_tool_is_resized_by_its_handle_unless_locked()
    {
        var (window, chart) = Open();
        chart.DrawingManager.SetMode(ChartDrawingMode.GannLine);
        Click(window, At(chart, 130, 1.10));
        Click(window, At(chart, 150, 1.105));
        var gann = Assert.IsType<AdvancedTwoPointDrawing>(Assert.Single(chart.DrawingManager.Drawings));

        // Presses on the current end point, moves straight across to toBar at the same price and
        // releases, with no render between.
        void DragEnd(int toBar)
        {
            window.MouseDown(At(chart, gann.EndIndex, gann.EndPrice), MouseButton.Left);
            window.MouseMove(At(chart, toBar, gann.EndPrice));
            window.MouseUp(At(chart, toBar, gann.EndPrice), MouseButton.Left);
        }

        DragEnd(160);
        // Dragging the end handle moves only the end; the start stays at 130.
        Assert.Equal((130, 160), (gann.StartIndex, gann.EndIndex));
        gann.IsLocked = true;
        // Once locked, the same drag leaves both points where they were.
        DragEnd(170);
        Assert.Equal((130, 160), (gann.StartIndex, gann.EndIndex));
    }

    [AvaloniaFact]
    public void Dragging_a_take_profit_line_reports_its_new_price()
    {
        var (window, chart) = Open();
        var ticket = new TicketId(7);
        // One buy ticket with an entry line at 1.100 and a take-profit at 1.105.
        chart.SetPositionLines([
            new PositionOverlayLine { Ticket = ticket, LineType = PositionOverlayLineType.EntryPrice, Price = 1.100, IsBuy = true },
            new PositionOverlayLine { Ticket = ticket, LineType = PositionOverlayLineType.TakeProfit, Price = 1.105, IsBuy = true }]);
        Render();
        (TicketId Ticket, PositionOverlayLineType Type, double Price)? completed = null;
        // Keeps the last report; it stays null if no drag completes.
        chart.PositionLineDragCompleted += (t, type, price) => completed = (t, type, price);

        var from = At(chart, 150, 1.105);
        var to = At(chart, 150, 1.107);
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);

        Assert.NotNull(completed);
        Assert.Equal((ticket, PositionOverlayLineType.TakeProfit), (completed.Value.Ticket, completed.Value.Type));
        // The price comes back from a pixel position, so it may miss 1.107 by up to one pixel's
        // price span.
        Assert.Equal(1.107, completed.Value.Price, OnePixel(chart));

        // The open position's entry dragged down for a buy becomes its stop-loss.
        window.MouseDown(At(chart, 150, 1.100), MouseButton.Left);
        window.MouseMove(At(chart, 150, 1.098));
        window.MouseUp(At(chart, 150, 1.098), MouseButton.Left);
        // The same ticket's report now says StopLoss rather than EntryPrice.
        Assert.Equal(PositionOverlayLineType.StopLoss, completed.Value.Type);
        Assert.Equal(1.098, completed.Value.Price, OnePixel(chart));
    }

    [AvaloniaFact]
    public void Hovered_take_profit_tooltip_wider_than_a_narrow_chart_still_renders()
    {
        var chart = new StockChart();
        var window = new Window { Width = 200, Height = 300, Content = chart };
        window.Show();
        chart.SetCandles(Series(200));
        chart.SetPositionLines([new PositionOverlayLine { Ticket = new TicketId(7), LineType = PositionOverlayLineType.TakeProfit, Price = 1.105, IsBuy = true }]);
        // The hover text is made long enough that its tooltip is wider than the 200-pixel chart.
        chart.PositionLineHoverInfoProvider = (ticket, _, _) => $"Take profit #{ticket}: +1234567 points";
        Render();

        // The plot is 22 pixels shorter than the 300-pixel window, so this y puts the pointer on
        // the take-profit line.
        window.MouseMove(new Point(60, chart.Viewport.PriceToY(1.105, 300 - 22)));
        Render();
        // The test passes if rendering the oversized tooltip throws nothing.
        Assert.True(chart.IsVisible);
    }

    [AvaloniaFact]
    public void Darvas_box_closes_on_a_break_below_after_quiet_bars_and_follows_the_forming_candle()
    {
        // Six rising bars open a box at bar 5 (top 1.5, bottom 1.4); bars 6-9 stay inside; bar 10
        // breaks below the bottom.
        var candles = Enumerable.Range(0, 12).Select(i => new Candle
        {
            Time = i * 60_000L,
            High = i <= 5 ? 1 + 0.1 * i : 1.48,
            Low = i <= 5 ? 0.9 + 0.1 * i : i == 10 ? 1.3 : 1.42,
            Open = 1.5, Close = 1.5
        }).ToList();
        var (_, chart) = Open(candles);
        // GetDarvasBoxes is private, so it is reached by reflection and its result cast to this
        // exact tuple list; a change to its signature breaks the cast when the test runs.
        var getBoxes = typeof(StockChart).GetMethod("GetDarvasBoxes", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var boxes = (List<(int startIdx, int endIdx, double top, double bottom, bool isActive)>)getBoxes.Invoke(chart, null)!;
        // A single box, from bar 5 to bar 10, where the low breaks below the bottom.
        Assert.Equal((5, 10), (Assert.Single(boxes).startIdx, boxes[0].endIdx));

        // A new high on the forming candle opens a new box from it.
        chart.UpdateLastCandle(new Candle { Time = 11 * 60_000L, High = 1.7, Low = 1.45, Open = 1.5, Close = 1.6 });
        // The boxes are computed again after the update rather than read from the earlier list.
        boxes = (List<(int startIdx, int endIdx, double top, double bottom, bool isActive)>)getBoxes.Invoke(chart, null)!;
        Assert.Equal(2, boxes.Count);
        Assert.Equal(11, boxes[1].startIdx);
    }
}
