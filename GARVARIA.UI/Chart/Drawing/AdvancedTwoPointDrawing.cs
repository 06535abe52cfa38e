/*
 * Draws the two-click chart tools from the same two anchors, choosing the shape by Mode. Lines
 * gives the segments each tool draws and hit-tests with. DrawDecorations adds the Fibonacci arcs,
 * wave numbers, Gann ratio labels and the trend angle on top, and HitTest also accepts clicks on
 * the arcs. For the regression and standard-deviation channels, OnCandlesChanged fits a line to
 * the closes between the anchors and caches it. Until that has run, or when fewer than two bars
 * fall inside the series, the channel draws only the plain a→b segment.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// The two-click tools drawn from Start (a) and End (b) by Mode: cycle lines, Andrews' pitchfork,
/// triangle, Elliott waves, Fibonacci arcs and time zones, Gann fan/grid/line, regression and
/// standard-deviation channels, and a trend line with its angle.
/// </summary>
public class AdvancedTwoPointDrawing : TwoPointDrawing
{
    /// <summary>
    /// Arc radii as fractions of the pixel distance from Start to End; the arcs are centred on End.
    /// </summary>
    private static readonly double[] ArcLevels = [0.382, 0.5, 0.618, 1];
    /// <summary>
    /// Multiples of the Start→End pixel width at which time-zone lines are drawn.
    /// </summary>
    private static readonly int[] FibonacciNumbers = [0, 1, 2, 3, 5, 8, 13, 21, 34, 55, 89];
    /// <summary>
    /// Fan ray slopes as fractions of the Start→End slope; 1x1 is that slope itself.
    /// </summary>
    private static readonly (double Ratio, string Label)[] GannRatios =
        [(1 / 8.0, "1x8"), (1 / 4.0, "1x4"), (1 / 3.0, "1x3"), (1 / 2.0, "1x2"), (1, "1x1"), (2, "2x1"), (3, "3x1"), (4, "4x1"), (8, "8x1")];

    /// <summary>Least-squares fit of the closes over the channel's bars: close = Intercept + Slope × (bar − the first of Start and End).</summary>
    private (double Intercept, double Slope, double StdDev, double MaxDev)? _regression;

    public AdvancedTwoPointDrawing(ChartDrawingMode mode, int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) => Mode = mode;

    public ChartDrawingMode Mode { get; }

    protected override string DefaultName => SplitWords(Mode.ToString());

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var a = P1(vp, w, h);
        var b = P2(vp, w, h);
        // Pixel offsets of End from Start; every mode builds its shape from these.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var lines = new List<(Point, Point)>();
        switch (Mode)
        {
            case ChartDrawingMode.CycleLine:
            case ChartDrawingMode.FibonacciTimeZone:
            {
                // Cycle lines repeat every dx pixels, up to 200 of them; time zones sit at
                // Fibonacci multiples of dx. For example, a at x 100 with dx 20 puts zones at 100,
                // 120, 140, 160, 200, 260…
                IEnumerable<int> steps = Mode == ChartDrawingMode.CycleLine ? Enumerable.Range(0, 200) : FibonacciNumbers;
                foreach (var k in steps)
                {
                    double x = a.X + k * dx;
                    // Steps only grow, so the first line outside the pane ends the loop. When dx
                    // is under a pixel, only the line at a is drawn, so lines do not pile onto one
                    // spot.
                    if (x < 0 || x > w || (k > 0 && Math.Abs(dx) < 1)) break;
                    lines.Add((new Point(x, 0), new Point(x, h)));
                }
                break;
            }
            case ChartDrawingMode.AndrewsPitchfork:
            {
                // Median from a through b; the tines start half the a→b rise above and below b.
                double off = Math.Max(Math.Abs(dy) / 2, 10);
                // The tine offset is at least 10 pixels, so a flat a→b still shows tines apart
                // from the median.
                var upper = new Point(b.X, b.Y - off);
                var lower = new Point(b.X, b.Y + off);
                lines.Add((a, RayEnd(a, b, w, h)));
                // A vertical bar through b joins the tine starts. Each tine then runs parallel to
                // the median, in direction b − a, to the pane edge.
                lines.Add((upper, lower));
                lines.Add((upper, RayEnd(upper, upper + (b - a), w, h)));
                lines.Add((lower, RayEnd(lower, lower + (b - a), w, h)));
                break;
            }
            case ChartDrawingMode.Triangle:
            {
                // The third corner mirrors a across b's x at a's height, giving an isosceles
                // triangle with b at the apex.
                var c = new Point(2 * b.X - a.X, a.Y);
                lines.Add((a, b)); lines.Add((b, c)); lines.Add((c, a));
                break;
            }
            case ChartDrawingMode.ElliottCorrectiveWave:
            case ChartDrawingMode.ElliottMotive:
            {
                var points = WavePoints(a, b);
                for (int i = 1; i < points.Count; i++)
                    lines.Add((points[i - 1], points[i]));
                break;
            }
            case ChartDrawingMode.GannFan:
                // Each ray keeps dx but scales dy by its ratio, so 1x1 passes through b and 2x1
                // rises twice as steeply.
                foreach (var (ratio, _) in GannRatios)
                    lines.Add((a, RayEnd(a, new Point(a.X + dx, a.Y + dy * ratio), w, h)));
                break;
            case ChartDrawingMode.GannGrid:
            {
                // A near-vertical a→b has no usable slope, so the grid falls back to the single
                // segment.
                if (Math.Abs(dx) < 1) { lines.Add((a, b)); break; }
                double slope = dy / dx;
                // Enough lines each way to cross the pane, plus two, capped at 100 per side. For
                // example, w 800 and dx 50 give k from −18 to 18.
                int reach = Math.Min(100, (int)(w / Math.Abs(dx)) + 2);
                for (int k = -reach; k <= reach; k++)
                {
                    // For each k, one line with slope dy/dx and one with the opposite slope pass
                    // through (a.X + k·dx, a.Y), both spanning the full pane width.
                    double x0 = a.X + k * dx;
                    lines.Add((new Point(0, a.Y - slope * x0), new Point(w, a.Y + slope * (w - x0))));
                    lines.Add((new Point(0, a.Y + slope * x0), new Point(w, a.Y - slope * (w - x0))));
                }
                break;
            }
            case ChartDrawingMode.StandardDeviationChannel:
            case ChartDrawingMode.LinearRegressionChannel:
            {
                // With no fit (candles not yet seen, or under two bars in range), the channel is
                // only the a→b segment.
                if (_regression is not { } r) { lines.Add((a, b)); break; }
                int first = Math.Min(StartIndex, EndIndex), last = Math.Max(StartIndex, EndIndex);
                // Fitted prices at the first and last anchor bar. The centre line joins them, and
                // two parallels sit width above and below.
                double p1 = r.Intercept, p2 = r.Intercept + r.Slope * (last - first);
                // The standard-deviation channel is ±2σ of the residuals; the regression channel
                // reaches out to the largest residual.
                double width = Mode == ChartDrawingMode.StandardDeviationChannel ? 2 * r.StdDev : r.MaxDev;
                foreach (var shift in new[] { 0, width, -width })
                    lines.Add((At(vp, w, h, first, p1 + shift), At(vp, w, h, last, p2 + shift)));
                break;
            }
            default: // GannLine, TrendlineByAngle
                lines.Add((a, RayEnd(a, b, w, h)));
                break;
        }
        return lines;
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        var a = P1(vp, w, h);
        var b = P2(vp, w, h);
        switch (Mode)
        {
            case ChartDrawingMode.FibonacciArcs:
            {
                // The radii are ArcLevels times the a–b pixel distance; a distance of 200 gives
                // 76.4, 100, 123.6 and 200.
                double r = Point.Distance(a, b);
                var pen = LinePen();
                ctx.DrawLine(pen, a, b);
                foreach (var level in ArcLevels)
                    ctx.DrawEllipse(null, pen, b, r * level, r * level);
                break;
            }
            case ChartDrawingMode.ElliottCorrectiveWave:
            case ChartDrawingMode.ElliottMotive:
            {
                var points = WavePoints(a, b);
                string labels = Mode == ChartDrawingMode.ElliottMotive ? "12345" : "ABC";
                for (int i = 1; i < points.Count; i++)
                    DrawText(ctx, labels[i - 1].ToString(), points[i] + new Point(-3, -16), 11);
                break;
            }
            case ChartDrawingMode.GannFan:
                foreach (var (ratio, label) in GannRatios)
                    DrawText(ctx, label, new Point(b.X + 3, a.Y + (b.Y - a.Y) * ratio - 6), 9);
                break;
            case ChartDrawingMode.GannLine:
                DrawText(ctx, "1x1", b + new Point(4, -14));
                break;
            case ChartDrawingMode.TrendlineByAngle:
                // Screen y grows downward, so a.Y − b.Y makes a rising line positive; b 100 px
                // right of and 100 px above a gives 45°.
                double angle = Math.Atan2(a.Y - b.Y, b.X - a.X) * 180 / Math.PI;
                DrawText(ctx, angle.ToString("0.#", CultureInfo.InvariantCulture) + "°", a + new Point(8, -16));
                break;
        }
    }

    public override bool HitTest(Point p, ChartViewport vp, double w, double h)
    {
        if (base.HitTest(p, vp, w, h)) return true;
        if (Mode != ChartDrawingMode.FibonacciArcs) return false;
        var a = P1(vp, w, h);
        var b = P2(vp, w, h);
        double r = Point.Distance(a, b), d = Point.Distance(p, b);
        // A click also hits the arcs when it is within HitTolerance of any circle, measured as the
        // distance from b compared with each radius.
        return DistanceToSegment(p, a, b) <= HitTolerance || ArcLevels.Any(l => Math.Abs(d - r * l) <= HitTolerance);
    }

    protected override void OnCandlesChanged(IReadOnlyList<Candle> candles)
    {
        // Only the channels read candles; other modes keep no candle data.
        if (Mode is not (ChartDrawingMode.StandardDeviationChannel or ChartDrawingMode.LinearRegressionChannel)) return;
        // The anchor range is clamped to the series, so a channel reaching past either end fits
        // only the bars that exist.
        int first = Math.Max(0, Math.Min(StartIndex, EndIndex));
        int last = Math.Min(candles.Count - 1, Math.Max(StartIndex, EndIndex));
        int n = last - first + 1;
        // Fewer than two bars give no slope, so the cached fit is cleared.
        if (n < 2) { _regression = null; return; }

        // x is the offset from the clamped first bar, running from 0 to n − 1.
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            double y = candles[first + i].Close;
            sx += i; sy += y; sxx += i * i; sxy += i * y;
        }
        // Ordinary least squares; with n ≥ 2 distinct x values the denominator is positive.
        double slope = (n * sxy - sx * sy) / (n * sxx - sx * sx);
        double intercept = (sy - slope * sx) / n;
        double sumSq = 0, maxDev = 0;
        // Residuals give the population standard deviation (divided by n) and the largest absolute
        // deviation.
        for (int i = 0; i < n; i++)
        {
            double dev = candles[first + i].Close - (intercept + slope * i);
            sumSq += dev * dev;
            maxDev = Math.Max(maxDev, Math.Abs(dev));
        }
        // The fit is kept relative to the requested first bar so the channel spans Start..End.
        int requestedFirst = Math.Min(StartIndex, EndIndex);
        // For example, anchors at bars −3 and 10 clamp first to 0, and an intercept of 50 with
        // slope 1 is moved back to 47 at bar −3.
        _regression = (intercept + slope * (requestedFirst - first), slope, Math.Sqrt(sumSq / n), maxDev);
    }

    /// <summary>Wave turning points between a and b: 0-A-B-C or 0-1-2-3-4-5, evenly spaced in time.</summary>
    private List<Point> WavePoints(Point a, Point b)
    {
        // Fractions of the a→b rise at each turning point, starting at 0 (a) and ending at 1 (b).
        // For example, a.Y 200 and b.Y 100 put the corrective points at y 200, 140, 170 and 100,
        // evenly spaced in x.
        double[] rise = Mode == ChartDrawingMode.ElliottMotive ? [0, 0.35, 0.2, 0.8, 0.6, 1] : [0, 0.6, 0.3, 1];
        var points = new List<Point>();
        for (int i = 0; i < rise.Length; i++)
            points.Add(new Point(a.X + (b.X - a.X) * i / (rise.Length - 1), a.Y + (b.Y - a.Y) * rise[i]));
        return points;
    }
}
