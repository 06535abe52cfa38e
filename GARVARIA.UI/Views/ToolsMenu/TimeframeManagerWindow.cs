using Avalonia.Controls;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>A chart timeframe: its period code, label, description, length in minutes (SortWeight) and toolbar action.</summary>
public sealed record TimeframeDefinition(int Period, string Title, string Description, int SortWeight, ChartToolbarAction Action);

/// <summary>The window that lists the chart timeframes; AllTimeframes is the list every chart and toolbar reads.</summary>
public class TimeframeManagerWindow : Window
{
    public static IReadOnlyList<TimeframeDefinition> AllTimeframes { get; } =
    [
        new(1, "M1", "1 Minute", 1, ChartToolbarAction.OneMinute),
        new(2, "M5", "5 Minutes", 5, ChartToolbarAction.FiveMinutes),
        new(3, "M15", "15 Minutes", 15, ChartToolbarAction.FifteenMinutes),
        new(4, "M30", "30 Minutes", 30, ChartToolbarAction.ThirtyMinutes),
        new(5, "H1", "1 Hour", 60, ChartToolbarAction.OneHour),
        new(6, "H4", "4 Hours", 240, ChartToolbarAction.FourHours),
        new(7, "D1", "Daily", 1440, ChartToolbarAction.Daily),
        new(8, "W1", "Weekly", 10080, ChartToolbarAction.Weekly),
        new(9, "MN", "Monthly", 43200, ChartToolbarAction.Monthly),
    ];

    public TimeframeManagerWindow()
    {
        Title = "Timeframes";
    }
}
