using Avalonia.Media;

namespace GARVARIA.UI.Chart;

/// <summary>Colours and scale sizes of a StockChart.</summary>
public class ChartTheme
{
    public static ChartTheme Dark { get; } = new();

    /// <summary>Width of the price scale on the right, in pixels.</summary>
    public double YScaleWidth { get; init; } = 72;
    /// <summary>Height of the time scale at the bottom, in pixels.</summary>
    public double XScaleHeight { get; init; } = 22;
    public Color Background { get; init; } = Color.Parse("#131722");
    public Color GridColor { get; init; } = Color.Parse("#2A2E39");
    public Color ScaleTextColor { get; init; } = Color.Parse("#B2B5BE");
    public Color ScaleBorderColor { get; init; } = Color.Parse("#363A45");
    public Color BullColor { get; init; } = Color.Parse("#26A69A");
    public Color BearColor { get; init; } = Color.Parse("#EF5350");
    public Color CrosshairColor { get; init; } = Color.Parse("#9598A1");
}
