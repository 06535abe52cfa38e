/*
 * Draws the Fibonacci tools as line lists that the base class both strokes and hit-tests.
 * Retracement and fan use two anchors; projection and channel use three. Each turns a fixed level
 * table into prices or offsets from its anchors, maps them through the viewport, and extends them
 * to the pane's right edge or, for rays, to wherever they leave the pane. Optional percent labels,
 * with prices for retracement and projection, are placed beside the levels. They use a shared
 * formatter that takes the manager's price provider when one is set.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// Retracement levels between Start (100 %) and End (0 %), running from the leftmost point to the
/// pane's right edge.
/// </summary>
public class FibonacciRetracements : TwoPointDrawing
{
    private static readonly double[] Levels = [0, 0.236, 0.382, 0.5, 0.618, 0.786, 1];

    public FibonacciRetracements(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) { }

    public bool ShowLabels { get; set; }
    public bool ShowPrices { get; set; }

    protected override string DefaultName => "Fibonacci Retracement";

    /// <summary>
    /// Level 0 is End and level 1 is Start; Start 1.2000 and End 1.1000 put 0.618 at 1.1618.
    /// </summary>
    private double LevelPrice(double level) => EndPrice + (StartPrice - EndPrice) * level;

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        double left = Math.Min(P1(vp, w, h).X, P2(vp, w, h).X);
        // The Start–End diagonal is kept with the level lines, so clicking it also selects the
        // drawing.
        var lines = new List<(Point, Point)> { (P1(vp, w, h), P2(vp, w, h)) };
        foreach (var level in Levels)
        {
            double y = vp.PriceToY(LevelPrice(level), h);
            // Level lines begin at the leftmost anchor, whichever was clicked first, and run to
            // the pane's right edge.
            lines.Add((new Point(left, y), new Point(w, y)));
        }
        return lines;
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!ShowLabels) return;
        double left = Math.Min(P1(vp, w, h).X, P2(vp, w, h).X);
        // Labels sit 13 pixels above each level line, just right of the leftmost anchor.
        foreach (var level in Levels)
            DrawText(ctx, FibonacciLabels.Text(level, LevelPrice(level), ShowPrices), new Point(left + 2, vp.PriceToY(LevelPrice(level), h) - 13));
    }
}

/// <summary>Rays from Start through the 38.2, 50 and 61.8 % retracements of End, plus the trend line.</summary>
public class FibonacciFan : TwoPointDrawing
{
    private static readonly double[] Levels = [0.382, 0.5, 0.618];

    public FibonacciFan(int startIndex, double startPrice, int endIndex, double endPrice)
        : base(startIndex, startPrice, endIndex, endPrice) { }

    protected override string DefaultName => "Fibonacci Fan";

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var a = P1(vp, w, h);
        var lines = new List<(Point, Point)> { (a, P2(vp, w, h)) };
        foreach (var level in Levels)
        {
            // Each ray aims at a level price on End's bar, measured back from End toward Start;
            // Start 100, End 200 and 0.382 aim at 161.8.
            var through = At(vp, w, h, EndIndex, EndPrice + (StartPrice - EndPrice) * level);
            lines.Add((a, RayEnd(a, through, w, h)));
        }
        return lines;
    }
}

/// <summary>
/// Projects the Start→End move from Third: levels at Third + (End − Start) × level, from Third to
/// the pane's right edge.
/// </summary>
public class FibonacciProjection : ThreePointDrawing
{
    private static readonly double[] Levels = [0, 0.618, 1, 1.618, 2.618];

    public FibonacciProjection(int startIndex, double startPrice, int middleIndex, double middlePrice, int thirdIndex, double thirdPrice)
        : base(startIndex, startPrice, middleIndex, middlePrice, thirdIndex, thirdPrice) { }

    public bool ShowLabels { get; set; }
    public bool ShowPrices { get; set; }

    protected override string DefaultName => "Fibonacci Projection";

    /// <summary>
    /// Start 10, End 20 and Third 15 give levels 15, 21.18, 25, 31.18 and 41.18.
    /// </summary>
    private double LevelPrice(double level) => ThirdPrice + (EndPrice - StartPrice) * level;

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        var (a, b, c) = (P1(vp, w, h), P2(vp, w, h), P3(vp, w, h));
        // The a→b move and the b→c pullback are drawn before the projected levels.
        var lines = new List<(Point, Point)> { (a, b), (b, c) };
        foreach (var level in Levels)
        {
            double y = vp.PriceToY(LevelPrice(level), h);
            // Projected levels start at Third's bar, not at the leftmost anchor.
            lines.Add((new Point(c.X, y), new Point(w, y)));
        }
        return lines;
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!ShowLabels) return;
        double x = P3(vp, w, h).X;
        foreach (var level in Levels)
            DrawText(ctx, FibonacciLabels.Text(level, LevelPrice(level), ShowPrices), new Point(x + 2, vp.PriceToY(LevelPrice(level), h) - 13));
    }
}

/// <summary>
/// Lines parallel to Start→End, offset by multiples of Third's distance from that line, running on
/// to the pane's edge.
/// </summary>
public class FibonacciChannel : ThreePointDrawing
{
    private static readonly double[] Levels = [0, 0.618, 1, 1.618, 2.618];

    public FibonacciChannel(int startIndex, double startPrice, int middleIndex, double middlePrice, int thirdIndex, double thirdPrice)
        : base(startIndex, startPrice, middleIndex, middlePrice, thirdIndex, thirdPrice) { }

    public bool ShowLabels { get; set; }

    protected override string DefaultName => "Fibonacci Channel";

    /// <summary>Third's price distance from the Start→End line at Third's bar.</summary>
    private double Offset()
    {
        // Equal Start and End bars give a flat line instead of a division by zero. For example,
        // Start (0, 100), End (10, 110) and Third (5, 100) give slope 1, a line price of 105 at
        // bar 5, and an offset of −5.
        double slope = EndIndex == StartIndex ? 0 : (EndPrice - StartPrice) / (EndIndex - StartIndex);
        return ThirdPrice - (StartPrice + slope * (ThirdIndex - StartIndex));
    }

    protected override IEnumerable<(Point A, Point B)> Lines(ChartViewport vp, double w, double h)
    {
        double offset = Offset();
        // Each level shifts both anchors by offset × level and casts a ray from the shifted Start
        // through the shifted End. Level 0 is the Start→End line, and level 1 passes through
        // Third.
        foreach (var level in Levels)
        {
            var a = At(vp, w, h, StartIndex, StartPrice + offset * level);
            var b = At(vp, w, h, EndIndex, EndPrice + offset * level);
            yield return (a, RayEnd(a, b, w, h));
        }
    }

    protected override void DrawDecorations(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!ShowLabels) return;
        double offset = Offset();
        // Channel labels show only the percent, placed at each shifted Start point.
        foreach (var level in Levels)
            DrawText(ctx, FibonacciLabels.Text(level, 0, false), At(vp, w, h, StartIndex, StartPrice + offset * level) + new Point(2, -13));
    }
}

/// <summary>
/// Percent text for a level, with the price in brackets when asked.
/// </summary>
internal static class FibonacciLabels
{
    public static string Text(double level, double price, bool withPrice)
    {
        // "0.#" keeps at most one decimal, so 0.236 gives 23.6% and 1.618 gives 161.8%.
        var text = (level * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        return withPrice ? $"{text} ({PriceText(price)})" : text;
    }

    /// <summary>
    /// Without a provider, prices use five decimals in the invariant culture.
    /// </summary>
    private static string PriceText(double price)
        => DrawingManager.PriceLabelProvider?.Invoke(price) ?? price.ToString("F5", CultureInfo.InvariantCulture);
}
