namespace GARVARIA.UI.Chart.Drawing;

/// <summary>The drawing tool armed on a chart; None means pointer presses select and move drawings.</summary>
public enum ChartDrawingMode
{
    None,
    TrendLine,
    ArrowedLine,
    Ray,
    HorizontalLine,
    VerticalLine,
    ChartMarker,
    FreeHand,
    Rectangle,
    Ellipse,
    Triangle,
    AddText,
    AddLabel,
    FibonacciRetracement,
    FibonacciFan,
    FibonacciProjection,
    FibonacciChannel,
    FibonacciArcs,
    FibonacciTimeZone,
    CycleLine,
    TrendlineByAngle,
    AndrewsPitchfork,
    StandardDeviationChannel,
    LinearRegressionChannel,
    GannFan,
    GannGrid,
    GannLine,
    ElliottMotive,
    ElliottCorrectiveWave
}
