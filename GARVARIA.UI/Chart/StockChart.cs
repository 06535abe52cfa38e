using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Chart;

/// <summary>
/// A candle chart drawn by hand: candles, price and time scales, grid, crosshair, zoom and scroll,
/// and the overlays of StockChart.Drawing.cs (period separators, last price, tick volumes, Darvas
/// boxes, trade markers, position lines) under the drawings of its DrawingManager. The owner gives
/// it candles (SetCandles / UpdateLastCandle), position lines, trade markers, and handles its events.
/// </summary>
public partial class StockChart : Control
{
    /// <summary>How many empty bars the chart may scroll past the last candle.</summary>
    private const int MaxShiftBars = 50;
    /// <summary>Fewest candles in view at the deepest zoom.</summary>
    private const int MaxZoomMinVisibleCandles = 10;
    private const int DefaultVisibleCandles = 100;
    /// <summary>How far the price scale can be stretched or squeezed from its fitted range.</summary>
    private const double MaxYZoomFactor = 10;
    /// <summary>Gap between price labels and the right edge of the price scale, in pixels.</summary>
    private const double YScaleRightPadding = 6;

    private readonly List<Candle> _candles = new();
    private readonly List<TradeHistoryItem> _tradeHistoryItems = new();
    private readonly ChartViewport _viewport = new();
    private ChartTheme? _chartTheme;
    private int _visibleCandles = DefaultVisibleCandles;
    private int _endIndex;
    private double _yZoom = 1;
    private bool _showRealVolumes;
    private bool _showPositionLines = true;
    private bool _showTickVolumes = true;
    private bool _showDarvasBoxes;
    private bool _showPeriodSeparators = true;

    private List<(int startIdx, int endIdx, double top, double bottom, bool isActive)>? _darvasBoxCache;
    private int _darvasCacheCandleCount;
    private Pen? _darvasTopPen, _darvasBottomPen, _darvasBorderPen;
    private IBrush? _darvasFillBrush, _darvasTopBrush, _darvasBottomBrush;
    private Typeface _manropeTypeface;

    private readonly Lock _positionLinesLock = new();
    private List<PositionOverlayLine> _positionLines = new();
    private bool _isPositionLineDragging;
    private PositionOverlayLine? _draggedPositionLine;
    private bool _positionLineDragActivated;
    private double _draggedPositionLinePrice;
    private double _draggedPositionLineOriginalPrice;
    private PositionOverlayLine? _hoveredPositionLine;
    private Point _hoveredPointerPos;

    /// <summary>Hosts the drawing-settings dialogs, which need a control inside the window.</summary>
    private readonly ChartView _drawingDialogs = new() { IsVisible = false };

    public StockChart()
    {
        Focusable = true;
        ClipToBounds = true;
        InitializeCachedRenderResources();
        DrawingManager.CandlesProvider = () => _candles;
        DrawingManager.DrawingCompleted += InvalidateVisual;
        VisualChildren.Add(_drawingDialogs);
    }

    public ChartTheme? ChartTheme
    {
        get => _chartTheme;
        set { _chartTheme = value; InvalidateVisual(); }
    }

    public IReadOnlyList<Candle> Candles => _candles;
    public DrawingManager DrawingManager { get; } = new();
    /// <summary>The visible bars and prices as last laid out.</summary>
    public ChartViewport Viewport => _viewport;
    /// <summary>Decimals of the prices on the scale and labels.</summary>
    public int Digits { get; set; } = 5;

    public bool ShowPositionLines
    {
        get => _showPositionLines;
        set { _showPositionLines = value; InvalidateVisual(); }
    }

    public bool ShowTickVolumes { get => _showTickVolumes; set { _showTickVolumes = value; InvalidateVisual(); } }
    /// <summary>Draws only real volumes; with none in view no volume bars are drawn instead of the high-low range.</summary>
    public bool ShowRealVolumes { get => _showRealVolumes; set { _showRealVolumes = value; InvalidateVisual(); } }
    public bool ShowDarvasBoxes { get => _showDarvasBoxes; set { _showDarvasBoxes = value; InvalidateVisual(); } }
    public bool ShowPeriodSeparators { get => _showPeriodSeparators; set { _showPeriodSeparators = value; InvalidateVisual(); } }

    /// <summary>Text of the tooltip shown over a TP/SL line: (ticket, line type, price) → text or null.</summary>
    public Func<TicketId, PositionOverlayLineType, double, string?>? PositionLineHoverInfoProvider { get; set; }

    /// <summary>Timeframes the context menu offers; choosing one raises TimeframeSelected.</summary>
    public IReadOnlyList<(int Period, string Label)> TimeframeMenuItems { get; set; } = [];

    /// <summary>
    /// A drag of a position line ended: ticket, the line's type and its new price. An open
    /// position's entry line dragged into profit reports TakeProfit, into loss StopLoss; a pending
    /// order's entry reports EntryPrice.
    /// </summary>
    public event Action<TicketId, PositionOverlayLineType, double>? PositionLineDragCompleted;
    public event Action<int>? TimeframeSelected;
    public event Action? ChartOptionsRequested;
    /// <summary>"New Order" from the context menu, with the price under the pointer.</summary>
    public event Action<double>? NewOrderRequested;

    /// <summary>Replaces the series and shows its latest bars; drawings move back onto their candles.</summary>
    public void SetCandles(IEnumerable<Candle> candles)
    {
        var list = candles.ToList();
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => SetCandles(list)); return; }
        _candles.Clear();
        _candles.AddRange(list);
        _endIndex = _candles.Count;
        _darvasBoxCache = null;
        DrawingManager.RealignAllToCandles(_candles);
        InvalidateVisual();
    }

    /// <summary>
    /// Updates the forming candle (same time as the last) or appends a new one (later time). A view
    /// showing the latest bar keeps following it.
    /// </summary>
    public void UpdateLastCandle(Candle candle)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => UpdateLastCandle(candle)); return; }
        if (_candles.Count > 0 && candle.Time < _candles[^1].Time) return;
        if (_candles.Count > 0 && candle.Time == _candles[^1].Time)
            _candles[^1] = candle;
        else
        {
            if (_endIndex >= _candles.Count) _endIndex++;
            _candles.Add(candle);
        }
        _darvasBoxCache = null;
        InvalidateVisual();
    }

    /// <summary>Replaces the position and order lines; safe from any thread.</summary>
    public void SetPositionLines(IEnumerable<PositionOverlayLine> lines)
    {
        var list = lines.ToList();
        lock (_positionLinesLock)
        {
            _positionLines = list;
            if (_hoveredPositionLine != null && !list.Contains(_hoveredPositionLine))
                _hoveredPositionLine = null;
        }
        Dispatcher.UIThread.Post(InvalidateVisual);
    }

    /// <summary>Replaces the trade markers (entries and exits).</summary>
    public void SetTradeHistory(IEnumerable<TradeHistoryItem> items)
    {
        var list = items.ToList();
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => SetTradeHistory(list)); return; }
        _tradeHistoryItems.Clear();
        _tradeHistoryItems.AddRange(list);
        InvalidateVisual();
    }

    public string FormatPrice(double price) => price.ToString("F" + Math.Max(0, Digits), CultureInfo.InvariantCulture);

    /// <summary>The time of a bar (stepped on past either end of the series), in UTC.</summary>
    private string FormatBarTime(int bar)
    {
        if (_candles.Count == 0) return bar.ToString(CultureInfo.InvariantCulture);
        var time = DateTimeOffset.FromUnixTimeMilliseconds(DrawingObject.TimeAtIndex(_candles, bar)).UtcDateTime;
        bool daily = _candles.Count > 1 && _candles[^1].Time - _candles[^2].Time >= 86_400_000;
        return time.ToString(daily ? "dd MMM yyyy" : "dd MMM HH:mm", CultureInfo.InvariantCulture);
    }

    private void InitializeCachedRenderResources()
    {
        _manropeTypeface = new Typeface("Manrope");
        var up = Color.Parse("#26A69A");
        var down = Color.Parse("#EF5350");
        _darvasTopPen = new Pen(new SolidColorBrush(up), 1.5);
        _darvasBottomPen = new Pen(new SolidColorBrush(down), 1.5);
        _darvasBorderPen = new Pen(new SolidColorBrush(Color.FromArgb(90, 33, 150, 243)), 1);
        _darvasFillBrush = new SolidColorBrush(Color.FromArgb(28, 33, 150, 243));
        _darvasTopBrush = new SolidColorBrush(up);
        _darvasBottomBrush = new SolidColorBrush(down);
    }

    /// <summary>The chart's areas: full width, the height above the time scale, and the plot size.</summary>
    private (double W, double H, double PlotW) Layout()
    {
        var theme = ChartTheme ?? ChartTheme.Dark;
        return (Bounds.Width, Math.Max(1, Bounds.Height - theme.XScaleHeight), Math.Max(1, Bounds.Width - theme.YScaleWidth));
    }

    /// <summary>
    /// Lays out the visible bars (the last _visibleCandles up to _endIndex) over the plot width and
    /// fits the price range to their highs and lows, stretched by the price-scale zoom.
    /// </summary>
    private void UpdateViewport()
    {
        var (_, _, plotW) = Layout();
        int count = _candles.Count;
        _visibleCandles = Math.Clamp(_visibleCandles, MaxZoomMinVisibleCandles, Math.Max(MaxZoomMinVisibleCandles, count + MaxShiftBars));
        _endIndex = Math.Clamp(_endIndex, Math.Min(_visibleCandles, count), count + MaxShiftBars);
        _viewport.EndIndex = _endIndex;
        _viewport.StartIndex = _endIndex - _visibleCandles;
        _viewport.BarSpacing = plotW / _visibleCandles;

        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = Math.Max(0, _viewport.StartIndex); i < Math.Min(count, _viewport.EndIndex); i++)
        {
            lo = Math.Min(lo, _candles[i].Low);
            hi = Math.Max(hi, _candles[i].High);
        }
        if (lo > hi) return;
        double half = Math.Max((hi - lo) / 2 * 1.1, Math.Max(Math.Abs(hi) * 1e-4, 1e-8)) / _yZoom;
        _viewport.MinPrice = (hi + lo) / 2 - half;
        _viewport.MaxPrice = (hi + lo) / 2 + half;
    }

    public override void Render(DrawingContext context)
    {
        var theme = ChartTheme ?? ChartTheme.Dark;
        context.FillRectangle(new SolidColorBrush(theme.Background), new Rect(Bounds.Size));
        var (w, h, plotW) = Layout();
        if (Bounds.Width <= theme.YScaleWidth || Bounds.Height <= theme.XScaleHeight) return;
        UpdateViewport();
        DrawingManager.PriceLabelProvider = FormatPrice;
        DrawingManager.TimeLabelProvider = FormatBarTime;

        // chartRect spans the price scale too; the overlays pass theme.YScaleWidth to IndexToX.
        var chartRect = new Rect(0, 0, w, h);
        var yScaleRect = new Rect(plotW, 0, theme.YScaleWidth, h);
        var priceTicks = PriceTicks(h);
        using (context.PushClip(new Rect(0, 0, plotW, h)))
        {
            DrawGrid(context, theme, priceTicks, plotW, h);
            if (ShowPeriodSeparators) DrawPeriodSeparators(context, chartRect, theme);
            if (ShowTickVolumes) DrawTickVolumes(context, chartRect, theme);
            DrawCandles(context, theme, w, h);
            if (ShowDarvasBoxes) DrawDarvasBoxes(context, chartRect);
            DrawTradeHistory(context, chartRect);
            DrawLastPriceLine(context, chartRect, yScaleRect, theme);
            DrawingManager.RenderAll(context, _viewport, plotW, h);
        }
        DrawScales(context, theme, priceTicks, w, h, plotW);
        using (context.PushClip(chartRect))
            DrawPositionLines(context, chartRect, yScaleRect);
        DrawingManager.RenderAxisLabels(context, _viewport, plotW, h);
        DrawCrosshair(context, theme, plotW, h);
    }

    /// <summary>Round prices about 50 px apart (steps of 1, 2 or 5 × 10ⁿ).</summary>
    private List<double> PriceTicks(double h)
    {
        var ticks = new List<double>();
        double range = _viewport.MaxPrice - _viewport.MinPrice;
        if (range <= 0) return ticks;
        double raw = range / Math.Max(2, h / 50);
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double norm = raw / magnitude;
        double step = (norm < 1.5 ? 1 : norm < 3 ? 2 : norm < 7 ? 5 : 10) * magnitude;
        for (double p = Math.Ceiling(_viewport.MinPrice / step) * step; p <= _viewport.MaxPrice; p += step)
            ticks.Add(p);
        return ticks;
    }

    /// <summary>Bars between time labels, so labels stand about 90 px apart.</summary>
    private int TimeLabelStep() => Math.Max(1, (int)Math.Ceiling(90 / _viewport.BarSpacing));

    private void DrawGrid(DrawingContext context, ChartTheme theme, List<double> priceTicks, double plotW, double h)
    {
        var pen = new Pen(new SolidColorBrush(theme.GridColor), 1);
        foreach (var price in priceTicks)
        {
            double y = _viewport.PriceToY(price, h);
            context.DrawLine(pen, new Point(0, y), new Point(plotW, y));
        }
        int step = TimeLabelStep();
        for (int i = FirstMultiple(_viewport.StartIndex, step); i < _viewport.EndIndex; i += step)
        {
            double x = _viewport.IndexToX(i, plotW);
            context.DrawLine(pen, new Point(x, 0), new Point(x, h));
        }
    }

    private static int FirstMultiple(int from, int step) => (int)Math.Ceiling((double)from / step) * step;

    private void DrawCandles(DrawingContext context, ChartTheme theme, double w, double h)
    {
        int start = Math.Max(0, _viewport.StartIndex), end = Math.Min(_candles.Count, _viewport.EndIndex);
        double body = Math.Max(1, _viewport.BarSpacing * 0.7);
        var bull = new SolidColorBrush(theme.BullColor);
        var bear = new SolidColorBrush(theme.BearColor);
        var bullPen = new Pen(bull, 1);
        var bearPen = new Pen(bear, 1);
        for (int i = start; i < end; i++)
        {
            var c = _candles[i];
            bool up = c.Close >= c.Open;
            double x = _viewport.IndexToX(i, w, theme.YScaleWidth);
            double yOpen = _viewport.PriceToY(c.Open, h), yClose = _viewport.PriceToY(c.Close, h);
            context.DrawLine(up ? bullPen : bearPen, new Point(x, _viewport.PriceToY(c.High, h)), new Point(x, _viewport.PriceToY(c.Low, h)));
            if (body >= 3)
                context.FillRectangle(up ? bull : bear, new Rect(x - body / 2, Math.Min(yOpen, yClose), body, Math.Max(1, Math.Abs(yClose - yOpen))));
        }
    }

    private void DrawScales(DrawingContext context, ChartTheme theme, List<double> priceTicks, double w, double h, double plotW)
    {
        var background = new SolidColorBrush(theme.Background);
        var border = new Pen(new SolidColorBrush(theme.ScaleBorderColor), 1);
        var textBrush = new SolidColorBrush(theme.ScaleTextColor);
        context.FillRectangle(background, new Rect(plotW, 0, theme.YScaleWidth, Bounds.Height));
        context.FillRectangle(background, new Rect(0, h, w, theme.XScaleHeight));
        context.DrawLine(border, new Point(plotW, 0), new Point(plotW, h));
        context.DrawLine(border, new Point(0, h), new Point(w, h));

        foreach (var price in priceTicks)
        {
            var text = ScaleText(FormatPrice(price), textBrush);
            context.DrawText(text, new Point(w - YScaleRightPadding - text.Width, _viewport.PriceToY(price, h) - text.Height / 2));
        }

        int step = TimeLabelStep();
        for (int i = FirstMultiple(_viewport.StartIndex, step); i < _viewport.EndIndex; i += step)
        {
            var text = ScaleText(FormatBarTime(i), textBrush);
            double x = _viewport.IndexToX(i, plotW) - text.Width / 2;
            if (x >= 0 && x + text.Width <= plotW)
                context.DrawText(text, new Point(x, h + 4));
        }

        if (_candles.Count == 0) return;
        var last = _candles[^1];
        double y = _viewport.PriceToY(last.Close, h);
        if (y < 0 || y > h) return;
        var tag = ScaleText(FormatPrice(last.Close), Brushes.White);
        context.FillRectangle(new SolidColorBrush(last.Close >= last.Open ? theme.BullColor : theme.BearColor), new Rect(plotW, y - tag.Height / 2 - 2, theme.YScaleWidth, tag.Height + 4));
        context.DrawText(tag, new Point(w - YScaleRightPadding - tag.Width, y - tag.Height / 2));
    }

    private FormattedText ScaleText(string text, IBrush brush)
        => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _manropeTypeface, 10, brush);
}
