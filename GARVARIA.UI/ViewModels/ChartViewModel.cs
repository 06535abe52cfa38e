/*
 * Turns toolbar item ids into actions on the chart window that has focus. ActiveChartView first
 * checks the MDI service's active window. If there is none, it takes the active detached chart tab
 * and looks it up in the tab service's open-tab table. RunToolbarItem, exposed as a generated
 * relay command, reads that chart once per call and matches the id in a fixed order: the AI
 * assistant toggle, which needs no chart; New Order with no chart, which opens the trade window;
 * drawing modes named with a prefix; then ChartToolbarAction values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.ViewModels;

/// <summary>The toolbar's commands, acting on the active chart window.</summary>
public partial class ChartViewModel : ObservableObject
{
    /// <summary>The chart of the active MDI window, else of the active detached window (the active chart tab), if any.</summary>
    public static StockChartView? ActiveChartView => MdiChartService.Instance.GetActiveWindow()?.Content as StockChartView
        ?? (ChartTabService.Instance.GetActiveChartTab() is { } tab && ChartTabService.Instance.GetOpenTabs().TryGetValue(tab.TabId, out var open)
            ? open.Item1.Content as StockChartView
            : null);

    /// <summary>Runs a toolbar item (an id of ToolbarConfigurationViewModel.AllItems).</summary>
    [RelayCommand]
    private void RunToolbarItem(string? itemId)
    {
        // The assistant panel toggles even when no chart is open, so this check comes before the
        // active chart is looked up.
        if (itemId == nameof(ChartToolbarAction.AiAssistant))
        {
            AiChatPanelService.Instance.Toggle();
            return;
        }
        var view = ActiveChartView;
        // Without a chart, New Order still opens the stand-alone trade window; with a chart, it
        // takes the chart's own order path in the switch below.
        if (view == null && itemId == nameof(ChartToolbarAction.NewOrder))
        {
            TradingWindowManager.Instance.ShowNewTradeWindow();
            return;
        }
        if (view == null || itemId == null) return;

        // An id made of the drawing prefix followed by a ChartDrawingMode name selects that
        // drawing tool, and the redraw shows the mode change at once.
        if (itemId.StartsWith(ToolbarConfigurationViewModel.DrawItemPrefix, StringComparison.Ordinal)
            && Enum.TryParse<ChartDrawingMode>(itemId[ToolbarConfigurationViewModel.DrawItemPrefix.Length..], out var mode))
        {
            view.Chart.DrawingManager.SetMode(mode);
            view.Chart.InvalidateVisual();
            return;
        }
        // Ids that name neither a drawing mode nor a ChartToolbarAction are ignored.
        if (!Enum.TryParse<ChartToolbarAction>(itemId, out var action)) return;
        switch (action)
        {
            case ChartToolbarAction.NewOrder:
                view.OpenNewOrder(fromChartMenu: false);
                break;
            case ChartToolbarAction.ChartOptions:
                view.ShowOptions();
                break;
            case ChartToolbarAction.DeleteAllDrawings:
                view.Chart.DrawingManager.ClearAll();
                view.Chart.InvalidateVisual();
                break;
            default:
                // Every other action is treated as a timeframe. Only a positive period from the
                // registry does anything, and the change is started without being awaited.
                var period = TimeframeRegistry.GetPeriodFromAction(action);
                if (period > 0 && view.ViewModel != null) _ = view.ViewModel.ChangeTimeframeAsync(period);
                break;
        }
    }
}
