using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// Coloured badges on the chart's scales: a price badge on the price scale just right of the pane
/// (x = w), a time badge on the time scale just below it (y = h). Texts come from
/// DrawingManager.PriceLabelProvider / TimeLabelProvider.
/// </summary>
public static class DrawingLabelHelper
{
    private const double FontSize = 10;

    public static void DrawPriceBadge(DrawingContext ctx, double w, double h, double y, double price, Color color)
    {
        var text = Text(DrawingManager.PriceLabelProvider?.Invoke(price) ?? price.ToString("F5", CultureInfo.InvariantCulture), color);
        var rect = new Rect(w + 1, y - text.Height / 2 - 2, text.Width + 8, text.Height + 4);
        ctx.DrawRectangle(new SolidColorBrush(color), null, rect, 2, 2);
        ctx.DrawText(text, new Point(rect.X + 4, rect.Y + 2));
    }

    public static void DrawTimeBadge(DrawingContext ctx, double w, double h, double x, int bar, Color color)
    {
        var text = Text(DrawingManager.TimeLabelProvider?.Invoke(bar) ?? bar.ToString(CultureInfo.InvariantCulture), color);
        var rect = new Rect(x - text.Width / 2 - 4, h + 1, text.Width + 8, text.Height + 4);
        ctx.DrawRectangle(new SolidColorBrush(color), null, rect, 2, 2);
        ctx.DrawText(text, new Point(rect.X + 4, rect.Y + 2));
    }

    private static FormattedText Text(string s, Color background)
    {
        // Dark text on light badges, white text on dark ones.
        double luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
        var brush = luminance > 150 ? Brushes.Black : Brushes.White;
        return new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, FontSize, brush);
    }
}
