/*
 * Defines the chart's simple drawings: horizontal, alert and vertical lines, a flagged bar marker,
 * trend and arrowed lines, rays, rectangles, ellipses, text labels and freehand strokes. Each one
 * turns its bar-index and price anchors into pixels through the ChartViewport, using the pane
 * width w and height h it is handed. The base hooks split the work: Lines returns the segments to
 * stroke, DrawDecorations adds fills, text or shapes, Handles gives grab points and DrawAxisLabels
 * puts badges on the scales. The box-shaped drawings override HitTest so that any point inside
 * their area counts. Bar anchors are read and written through Indices.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// A price-only line across the plot. Its y comes from Price alone, so scrolling the bars does not
/// move it.
/// </summary>
public class HorizontalLine : DrawingObject
{
    public HorizontalLine(double price) => Price = price;

    public double Price { get; set; }

    /// <summary>
    /// This line has no bar anchor. Reading gives an empty array and writes are ignored, so only
    /// Price places the line.
    /// </summary>
    protected override int[] Indices { get => []; set { } }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        double y = vp.PriceToY(Price, h);
        // The segment spans x 0 to w, the full width handed in, at the price's y.
        return [(new Point(0, y), new Point(w, y))];
    }

    /// <summary>
    /// There is one grab handle, at the middle of the width on the line.
    /// </summary>
    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [new Point(w / 2, vp.PriceToY(Price, h))];

    public override void DrawAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        // The price badge is drawn only for a visible line, so a hidden line leaves the price
        // scale bare.
        if (IsVisible)
            DrawingLabelHelper.DrawPriceBadge(ctx, w, h, vp.PriceToY(Price, h), Price, LineColor);
    }
}

/// <summary>The line of a price alert; AlertId is the alert it stands for (0 while it has none).</summary>
public class AlertLine : HorizontalLine
{
    public AlertLine(ulong alertId, double price) : base(price)
    {
        // Colour and pattern are set after the base constructor has run, so every new alert line
        // starts with these values.
        AlertId = alertId;
        LineColor = Color.Parse("#FF9800");
        LinePattern = 2;
    }

    public ulong AlertId { get; set; }

    protected override string DefaultName => "Alert";

    /// <summary>
    /// Writes "Alert" 6 px from the left edge and 14 px above the line's y, so the text sits over
    /// the line rather than on it.
    /// </summary>
    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
        => DrawText(ctx, "Alert", new Point(6, vp.PriceToY(Price, h) - 14));
}

/// <summary>
/// A line through one bar, from the top of the pane to the bottom. BarIndex is its only anchor and
/// is exposed as the single element of Indices.
/// </summary>
public class VerticalLine : DrawingObject
{
    public VerticalLine(int barIndex) => BarIndex = barIndex;

    public int BarIndex { get; set; }

    /// <summary>
    /// The setter reads only value[0], so the array must hold at least one element.
    /// </summary>
    protected override int[] Indices { get => [BarIndex]; set => BarIndex = value[0]; }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        double x = vp.IndexToX(BarIndex, w);
        return [(new Point(x, 0), new Point(x, h))];
    }

    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [new Point(vp.IndexToX(BarIndex, w), h / 2)];

    public override void DrawAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        // The time badge sits at the bar's x and is labelled from BarIndex.
        if (IsVisible)
            DrawingLabelHelper.DrawTimeBadge(ctx, w, h, vp.IndexToX(BarIndex, w), BarIndex, LineColor);
    }
}

/// <summary>A purple dashed marker at one bar, with a flag at the top.</summary>
public class ChartMarkerLine : DrawingObject
{
    public ChartMarkerLine(int barIndex)
    {
        BarIndex = barIndex;
        LineColor = Color.Parse("#9B59B6");
        Thickness = 1.5;
        LinePattern = 2;
    }

    public int BarIndex { get; set; }

    protected override string DefaultName => "Chart Marker";
    protected override int[] Indices { get => [BarIndex]; set => BarIndex = value[0]; }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        double x = vp.IndexToX(BarIndex, w);
        return [(new Point(x, 0), new Point(x, h))];
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        double x = vp.IndexToX(BarIndex, w);
        // The flag is a filled triangle 10 px wide that points right from the line and spans y 2
        // to 12 at the top of the pane. It is drawn with no pen, so it has no outline.
        var flag = new StreamGeometry();
        using (var g = flag.Open())
        {
            g.BeginFigure(new Point(x, 2), true);
            g.LineTo(new Point(x + 10, 7));
            g.LineTo(new Point(x, 12));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(new SolidColorBrush(LineColor), null, flag);
    }

    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [new Point(vp.IndexToX(BarIndex, w), h / 2)];

    public override void DrawAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (IsVisible)
            DrawingLabelHelper.DrawTimeBadge(ctx, w, h, vp.IndexToX(BarIndex, w), BarIndex, LineColor);
    }
}

public class TrendLine : TwoPointDrawing
{
    public TrendLine(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) { }

    /// <summary>Draws an arrowhead at the end point (the arrowed-line tool).</summary>
    public bool HasArrow { get; set; }

    protected override string DefaultName => HasArrow ? "Arrowed Line" : "Trend Line";

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var a = P1(vp, w, h);
        var b = P2(vp, w, h);
        // With no arrow, or with both ends on the same pixel where the line has no direction, only
        // the plain segment is returned.
        if (!HasArrow || a == b)
            return [(a, b)];
        // Two 10 px strokes angled ±30° back from the line's direction at the end point.
        double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        // Example: a line going straight right (angle 0) puts h1 at (b.X − 8.66, b.Y + 5) and h2
        // at (b.X − 8.66, b.Y − 5), which forms a head pointing right.
        var h1 = new Point(b.X - 10 * Math.Cos(angle - Math.PI / 6), b.Y - 10 * Math.Sin(angle - Math.PI / 6));
        var h2 = new Point(b.X - 10 * Math.Cos(angle + Math.PI / 6), b.Y - 10 * Math.Sin(angle + Math.PI / 6));
        return [(a, b), (b, h1), (b, h2)];
    }
}

/// <summary>A line from Start through End, running on to the pane's edge on End's side.</summary>
public class RayLine : TwoPointDrawing
{
    public RayLine(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) { }

    protected override string DefaultName => "Ray";

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var a = P1(vp, w, h);
        // Only one segment is returned. Its far end comes from RayEnd, given Start, End and the
        // pane size.
        return [(a, RayEnd(a, P2(vp, w, h), w, h))];
    }
}

public class RectangleDrawing : TwoPointDrawing
{
    public RectangleDrawing(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) => LineColor = Color.Parse("#2196F3");

    protected override string DefaultName => "Rectangle";

    /// <summary>
    /// The box is the rectangle spanned by the two anchors, as the base's Corners gives it.
    /// </summary>
    private Rect Box(ChartViewport vp, double w, double h) => Corners(vp, w, h);

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var r = Box(vp, w, h);
        // The four edges run clockwise around the box.
        return [(r.TopLeft, r.TopRight), (r.TopRight, r.BottomRight), (r.BottomRight, r.BottomLeft), (r.BottomLeft, r.TopLeft)];
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
        => ctx.DrawRectangle(new SolidColorBrush(LineColor, 0.12), null, Box(vp, w, h));

    public override bool HitTest(Point p, ChartViewport vp, double w, double h)
        => Box(vp, w, h).Inflate(HitTolerance).Contains(p);
}

public class EllipseDrawing : TwoPointDrawing
{
    public EllipseDrawing(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) => LineColor = Color.Parse("#2196F3");

    protected override string DefaultName => "Ellipse";

    private Rect Box(ChartViewport vp, double w, double h) => Corners(vp, w, h);

    /// <summary>
    /// Returns no segments, because the outline and the fill are both drawn in DrawDecorations.
    /// </summary>
    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h) => [];

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        var r = Box(vp, w, h);
        // The radii are half the box's width and height, centred on the box centre.
        ctx.DrawEllipse(new SolidColorBrush(LineColor, 0.12), LinePen(), r.Center, r.Width / 2, r.Height / 2);
    }

    public override bool HitTest(Point p, ChartViewport vp, double w, double h)
    {
        var r = Box(vp, w, h).Inflate(HitTolerance);
        // Maps the point onto a unit circle over the widened box; it hits when nx² + ny² ≤ 1.
        // Example: a 100 × 50 box centred at (200, 100) and the point (240, 110) give nx 0.8 and
        // ny 0.4, sum 0.8, which is a hit.
        double nx = (p.X - r.Center.X) / (r.Width / 2), ny = (p.Y - r.Center.Y) / (r.Height / 2);
        return nx * nx + ny * ny <= 1;
    }
}

/// <summary>A text at one bar and price: its left edge at the bar, centred on the price.</summary>
public class TextLabel : DrawingObject
{
    public TextLabel(int barIndex, double price, string text)
    {
        BarIndex = barIndex; Price = price; Text = text;
    }

    public string Text { get; set; }
    public int BarIndex { get; set; }
    public double Price { get; set; }
    public double FontSize { get; set; } = 12;

    protected override string DefaultName => "Text";
    protected override int[] Indices { get => [BarIndex]; set => BarIndex = value[0]; }

    /// <summary>
    /// The text is formatted again on every call, in the line colour. A null Text is formatted as
    /// an empty string.
    /// </summary>
    private FormattedText Formatted() => new(Text ?? string.Empty, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, FontSize, new SolidColorBrush(LineColor));

    private Rect Box(ChartViewport vp, double w, double h, FormattedText text)
    {
        double x = vp.IndexToX(BarIndex, w), y = vp.PriceToY(Price, h);
        // Adds 4 px of padding on each side, so the text starts at the bar's x and is centred on
        // the price. Example: bar x 100, price y 200 and a 40 × 14 text give a 48 × 22 box at (96,
        // 189).
        return new Rect(x - 4, y - text.Height / 2 - 4, text.Width + 8, text.Height + 8);
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        var text = Formatted();
        var box = Box(vp, w, h, text);
        // The background is translucent black. The dashed outline appears only while the label is
        // selected.
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), IsSelected ? new Pen(new SolidColorBrush(LineColor), 1) { DashStyle = DashStyle.Dash } : null, box);
        // The text is drawn back inside the 4 px padding, which puts its left edge on the bar's x.
        ctx.DrawText(text, new Point(box.X + 4, box.Y + 4));
    }

    /// <summary>The resize handle is the box's top-right corner.</summary>
    protected override IEnumerable<Point> Handles(ChartViewport vp, double w, double h) => [Box(vp, w, h, Formatted()).TopRight];

    /// <summary>
    /// A hit is any point in the padded box after widening it by HitTolerance.
    /// </summary>
    public override bool HitTest(Point p, ChartViewport vp, double w, double h)
        => Box(vp, w, h, Formatted()).Inflate(HitTolerance).Contains(p);

    /// <summary>
    /// True near the top-right corner. The pointer reaches hit tests snapped to its bar's centre,
    /// so the horizontal reach is at least half a bar.
    /// </summary>
    public bool HitTestResizeHandle(Point p, ChartViewport vp, double w, double h)
    {
        var corner = Box(vp, w, h, Formatted()).TopRight;
        // Example: with BarSpacing 20 the horizontal reach is max(6, 11) = 11 px; with BarSpacing
        // 8 it is max(6, 5) = 6 px. The vertical reach stays 6 px.
        return Math.Abs(p.X - corner.X) <= Math.Max(6, vp.BarSpacing / 2 + 1) && Math.Abs(p.Y - corner.Y) <= 6;
    }
}

/// <summary>A freehand stroke: the bar/price points of the pointer path.</summary>
public class FreeHandDrawing : DrawingObject
{
    /// <summary>
    /// Points in drawing order, as bar index and price. The constructor adds the start point, and
    /// nothing shown removes points.
    /// </summary>
    private List<(int Index, double Price)> _points = new();

    public FreeHandDrawing(int startIndex, double startPrice)
    {
        _points.Add((startIndex, startPrice));
        Thickness = 1.5;
    }

    public int PointCount => _points.Count;

    protected override string DefaultName => "Free Hand";

    protected override int[] Indices
    {
        get => _points.Select(p => p.Index).ToArray();
        // Writes only the indices back and keeps each point's price. value must hold at least as
        // many entries as there are points.
        set { for (int i = 0; i < _points.Count; i++) _points[i] = (value[i], _points[i].Price); }
    }

    public void AddPoint(int index, double price) => _points.Add((index, price));

    public void MoveBy(int bars, double price)
    {
        // Every point moves by the same bars and price, so the stroke keeps its shape.
        for (int i = 0; i < _points.Count; i++)
            _points[i] = (_points[i].Index + bars, _points[i].Price + price);
    }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        // Joins consecutive points, so a one-point stroke yields no segments. The iterator is lazy
        // and reads the points as they are when it is enumerated.
        for (int i = 1; i < _points.Count; i++)
            yield return (At(vp, w, h, _points[i - 1].Index, _points[i - 1].Price), At(vp, w, h, _points[i].Index, _points[i].Price));
    }

    public override DrawingObject Clone()
    {
        var copy = (FreeHandDrawing)base.Clone();
        // Gives the copy its own new list with the same points, so the two strokes' point lists
        // are separate afterwards.
        copy._points = new List<(int, double)>(_points);
        return copy;
    }
}
