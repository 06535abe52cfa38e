/*
 * Copies a StockChart's candle and background colours and its overlay flags into observable
 * properties for an options window to edit, then writes them back. The constructor reads the
 * chart's current values, falling back to the dark theme when the chart has none, and turns
 * colours into #RRGGBB strings. ApplyTo parses those strings back and replaces the chart's theme
 * with a new one that keeps the old scale sizes and the grid, text, border and crosshair colours.
 * Edits change only this view model until ApplyTo is called.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.Chart;

/// <summary>The options of one chart as the options window edits them: colours and the overlays shown.</summary>
public partial class ChartOptionsViewModel : ObservableObject
{
    /// <summary>The colours offered for candles and background.</summary>
    public static IReadOnlyList<string> Colors { get; } =
        ["#26A69A", "#EF5350", "#2196F3", "#FFC107", "#9C27B0", "#FFFFFF", "#B2B5BE", "#131722", "#000000"];

    /// <summary>
    /// Backing fields of generated observable properties; the constructor writes these fields
    /// directly, so loading raises no change notifications.
    /// </summary>
    [ObservableProperty] private string _bullColor;
    [ObservableProperty] private string _bearColor;
    [ObservableProperty] private string _backgroundColor;
    [ObservableProperty] private bool _showTickVolumes;
    [ObservableProperty] private bool _showRealVolumes;
    [ObservableProperty] private bool _showDarvasBoxes;
    [ObservableProperty] private bool _showPeriodSeparators;
    [ObservableProperty] private bool _showPositionLines;

    /// <summary>The options the chart has now.</summary>
    public ChartOptionsViewModel(StockChart chart)
    {
        // A chart without a theme is shown with the dark defaults, so the window starts from those
        // colours.
        var theme = chart.ChartTheme ?? ChartTheme.Dark;
        _bullColor = Hex(theme.BullColor);
        _bearColor = Hex(theme.BearColor);
        _backgroundColor = Hex(theme.Background);
        _showTickVolumes = chart.ShowTickVolumes;
        _showRealVolumes = chart.ShowRealVolumes;
        _showDarvasBoxes = chart.ShowDarvasBoxes;
        _showPeriodSeparators = chart.ShowPeriodSeparators;
        _showPositionLines = chart.ShowPositionLines;
    }

    /// <summary>Gives the chart these options; its other theme values stay.</summary>
    public void ApplyTo(StockChart chart)
    {
        var theme = chart.ChartTheme ?? ChartTheme.Dark;
        // ChartTheme's properties are init-only, so a whole new theme is built, with each value
        // this window does not edit copied from the old one. Color.Parse throws on a string it
        // cannot read.
        chart.ChartTheme = new ChartTheme
        {
            YScaleWidth = theme.YScaleWidth, XScaleHeight = theme.XScaleHeight, GridColor = theme.GridColor,
            ScaleTextColor = theme.ScaleTextColor, ScaleBorderColor = theme.ScaleBorderColor, CrosshairColor = theme.CrosshairColor,
            Background = Color.Parse(BackgroundColor), BullColor = Color.Parse(BullColor), BearColor = Color.Parse(BearColor)
        };
        chart.ShowTickVolumes = ShowTickVolumes;
        chart.ShowRealVolumes = ShowRealVolumes;
        chart.ShowDarvasBoxes = ShowDarvasBoxes;
        chart.ShowPeriodSeparators = ShowPeriodSeparators;
        chart.ShowPositionLines = ShowPositionLines;
    }

    /// <summary>
    /// Alpha is dropped, so a translucent colour comes back opaque after ApplyTo. For example, pure
    /// red gives "#FF0000".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
