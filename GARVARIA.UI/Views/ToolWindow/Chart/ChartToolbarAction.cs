namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>The chart toolbar's actions: a timeframe each, then the chart commands.</summary>
public enum ChartToolbarAction
{
    OneMinute,
    FiveMinutes,
    FifteenMinutes,
    ThirtyMinutes,
    OneHour,
    FourHours,
    Daily,
    Weekly,
    Monthly,
    NewOrder,
    ChartOptions,
    DeleteAllDrawings,
    AiAssistant
}
