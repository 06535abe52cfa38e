namespace GARVARIA.UI.Chart;

/// <summary>
/// The visible window of a chart pane: bars StartIndex..EndIndex (exclusive) laid out right-anchored
/// at BarSpacing pixels each, and prices MinPrice..MaxPrice from the bottom to the top of the pane.
/// X is a bar's centre; a width that includes the price scale passes yScaleWidth so the same bars
/// land at the same pixels as for the plot width alone.
/// </summary>
public class ChartViewport
{
    public int StartIndex { get; set; }
    public int EndIndex { get; set; }
    public double BarSpacing { get; set; } = 8;
    public double MinPrice { get; set; }
    public double MaxPrice { get; set; } = 1;

    public double IndexToX(int index, double width, double yScaleWidth = 0)
        => width - yScaleWidth - (EndIndex - index - 0.5) * BarSpacing;

    /// <summary>Continuous bar position under x; truncating it gives the bar whose slot holds x.</summary>
    public double XToIndex(double x, double width, double yScaleWidth = 0)
        => EndIndex - (width - yScaleWidth - x) / BarSpacing;

    public double PriceToY(double price, double height)
        => (MaxPrice - price) / (MaxPrice - MinPrice) * height;

    public double YToPrice(double y, double height)
        => MaxPrice - y / height * (MaxPrice - MinPrice);
}
