using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// A drawing on a chart pane. Positions are bar indices on X and prices on Y; each bar index is
/// also kept as the candle time it points at (CaptureTimeAnchors), so RealignToCandles can put the
/// drawing back on the same candles after the series is rebuilt. A subclass gives its lines
/// (Lines), which serve both drawing and hit-testing, and its handle points.
/// </summary>
public abstract class DrawingObject
{
    protected const double HitTolerance = 5;
    private long[]? _anchorTimes;
    private string? _name;

    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsSelected { get; set; }
    public Color LineColor { get; set; } = Colors.Red;
    public double Thickness { get; set; } = 1;
    /// <summary>0 solid, 1 dotted, 2 dashed, 3 dash-dot.</summary>
    public int LinePattern { get; set; }

    public string Name
    {
        get => _name ?? DefaultName;
        set => _name = value;
    }

    protected virtual string DefaultName => SplitWords(GetType().Name);

    /// <summary>The bar indices the drawing is anchored at, in a fixed order.</summary>
    protected abstract int[] Indices { get; set; }

    public void Draw(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!IsVisible) return;
        var pen = LinePen();
        foreach (var (a, b) in Lines(vp, w, h))
            ctx.DrawLine(pen, a, b);
        DrawDecorations(ctx, vp, w, h);
        if (IsSelected)
        {
            var border = new Pen(new SolidColorBrush(LineColor), 1);
            foreach (var p in Handles(vp, w, h))
                ctx.DrawRectangle(Brushes.White, border, new Rect(p.X - 3.5, p.Y - 3.5, 7, 7));
        }
    }

    public virtual void DrawAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h) { }

    public virtual bool HitTest(Point p, ChartViewport vp, double w, double h)
        => Lines(vp, w, h).Any(l => DistanceToSegment(p, l.A, l.B) <= HitTolerance);

    public virtual DrawingObject Clone()
    {
        var copy = (DrawingObject)MemberwiseClone();
        copy._anchorTimes = (long[]?)_anchorTimes?.Clone();
        return copy;
    }

    public void CaptureTimeAnchors(IReadOnlyList<Candle> candles)
    {
        _anchorTimes = Indices.Select(i => TimeAtIndex(candles, i)).ToArray();
        OnCandlesChanged(candles);
    }

    public void RealignToCandles(IReadOnlyList<Candle> candles)
    {
        if (_anchorTimes == null || _anchorTimes.Length != Indices.Length) return;
        Indices = _anchorTimes.Select(t => IndexAtTime(candles, t)).ToArray();
        OnCandlesChanged(candles);
    }

    protected virtual IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h) => [];
    protected virtual void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h) { }
    protected virtual IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [];
    /// <summary>Lets a drawing that reads candle data (regression channels) refresh it.</summary>
    protected virtual void OnCandlesChanged(IReadOnlyList<Candle> candles) { }

    protected Pen LinePen() => new(new SolidColorBrush(LineColor), Thickness)
    {
        DashStyle = LinePattern switch { 1 => DashStyle.Dot, 2 => DashStyle.Dash, 3 => DashStyle.DashDot, _ => null }
    };

    protected static Point At(ChartViewport vp, double w, double h, int index, double price)
        => new(vp.IndexToX(index, w), vp.PriceToY(price, h));

    protected static string PriceText(double price)
        => DrawingManager.PriceLabelProvider?.Invoke(price) ?? price.ToString("F5", CultureInfo.InvariantCulture);

    protected void DrawText(DrawingContext ctx, string text, Point at, double size = 10)
        => ctx.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, size, new SolidColorBrush(LineColor)), at);

    /// <summary>Where a ray from a through b leaves the pane (b itself when a and b coincide).</summary>
    public static Point RayEnd(Point a, Point b, double w, double h)
    {
        if (a == b) return b;
        if (b.X == a.X) return new Point(a.X, b.Y > a.Y ? h : 0);
        double edgeX = b.X > a.X ? w : 0;
        return new Point(edgeX, a.Y + (b.Y - a.Y) / (b.X - a.X) * (edgeX - a.X));
    }

    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        double t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        double cx = a.X + t * dx - p.X, cy = a.Y + t * dy - p.Y;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    /// <summary>The candle time of a bar index; beyond either end of the series it steps on by the bar interval.</summary>
    internal static long TimeAtIndex(IReadOnlyList<Candle> candles, int index)
    {
        int n = candles.Count;
        if (index >= 0 && index < n) return candles[index].Time;
        if (index >= n) return candles[n - 1].Time + (index - n + 1) * Interval(candles, n - 2);
        return candles[0].Time + index * Interval(candles, 0);
    }

    /// <summary>The last bar at or before the time; beyond either end it steps on by the bar interval.</summary>
    internal static int IndexAtTime(IReadOnlyList<Candle> candles, long time)
    {
        int n = candles.Count;
        if (time > candles[n - 1].Time)
            return n - 1 + (int)Math.Round((double)(time - candles[n - 1].Time) / Interval(candles, n - 2));
        if (time < candles[0].Time)
            return (int)Math.Round((double)(time - candles[0].Time) / Interval(candles, 0));
        int lo = 0, hi = n - 1, result = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (candles[mid].Time <= time) { result = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return result;
    }

    private static long Interval(IReadOnlyList<Candle> candles, int i)
        => i >= 0 && i + 1 < candles.Count && candles[i + 1].Time > candles[i].Time ? candles[i + 1].Time - candles[i].Time : 60_000;

    protected static string SplitWords(string s)
        => string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) ? " " + c : c.ToString()));
}

/// <summary>A drawing between two anchor points: Start (first click) and End (second click).</summary>
public abstract class TwoPointDrawing : DrawingObject
{
    protected TwoPointDrawing(int startIndex, double startPrice, int endIndex, double endPrice)
    {
        StartIndex = startIndex; StartPrice = startPrice; EndIndex = endIndex; EndPrice = endPrice;
    }

    public int StartIndex { get; set; }
    public double StartPrice { get; set; }
    public int EndIndex { get; set; }
    public double EndPrice { get; set; }

    protected override int[] Indices
    {
        get => [StartIndex, EndIndex];
        set { StartIndex = value[0]; EndIndex = value[1]; }
    }

    protected Point P1(ChartViewport vp, double w, double h) => At(vp, w, h, StartIndex, StartPrice);
    protected Point P2(ChartViewport vp, double w, double h) => At(vp, w, h, EndIndex, EndPrice);

    /// <summary>The box with Start and End at opposite corners, whichever way round they lie.</summary>
    protected Rect Corners(ChartViewport vp, double w, double h)
    {
        var (a, b) = (P1(vp, w, h), P2(vp, w, h));
        return new Rect(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
    }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h) => [(P1(vp, w, h), P2(vp, w, h))];
    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [P1(vp, w, h), P2(vp, w, h)];

    /// <summary>A selected drawing shows its anchor prices and times on the scales.</summary>
    public override void DrawAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!IsVisible || !IsSelected) return;
        foreach (var p in Handles(vp, w, h))
        {
            DrawingLabelHelper.DrawPriceBadge(ctx, w, h, p.Y, vp.YToPrice(p.Y, h), LineColor);
            DrawingLabelHelper.DrawTimeBadge(ctx, w, h, p.X, (int)Math.Floor(vp.XToIndex(p.X, w)), LineColor);
        }
    }
}

/// <summary>A drawing of three anchor points: Start, End (the middle click) and Third.</summary>
public abstract class ThreePointDrawing : TwoPointDrawing
{
    protected ThreePointDrawing(int startIndex, double startPrice, int middleIndex, double middlePrice, int thirdIndex, double thirdPrice)
        : base(startIndex, startPrice, middleIndex, middlePrice)
    {
        ThirdIndex = thirdIndex; ThirdPrice = thirdPrice;
    }

    public int ThirdIndex { get; set; }
    public double ThirdPrice { get; set; }

    protected override int[] Indices
    {
        get => [StartIndex, EndIndex, ThirdIndex];
        set { StartIndex = value[0]; EndIndex = value[1]; ThirdIndex = value[2]; }
    }

    protected Point P3(ChartViewport vp, double w, double h) => At(vp, w, h, ThirdIndex, ThirdPrice);
    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [P1(vp, w, h), P2(vp, w, h), P3(vp, w, h)];
}
