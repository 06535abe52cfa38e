using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Trade Panel tool: positions, pending orders and the account footer.</summary>
public partial class TerminalView : UserControl
{
    private static readonly int[] TrailingChoices = [15, 30, 50, 100, 200];

    public TerminalView()
    {
        InitializeComponent();
        if (App.Services?.GetService<TradePanelViewModel>() is { } vm)
        {
            DataContext = vm;
            PositionsGrid.ContextMenu = BuildPositionsMenu(vm);
            PendingOrdersGrid.ContextMenu = BuildPendingOrdersMenu(vm);
        }
        PositionsGrid.AddHandler(PointerPressedEvent, SelectRowUnderPointer, RoutingStrategies.Tunnel);
        PendingOrdersGrid.AddHandler(PointerPressedEvent, SelectRowUnderPointer, RoutingStrategies.Tunnel);
        PositionsGrid.DoubleTapped += (_, _) =>
        {
            if (PositionsGrid.SelectedItem is PositionViewModel position)
                TradingWindowManager.Instance.ShowMarketExecutionWindow(position);
        };
    }

    private TradePanelViewModel? ViewModel => DataContext as TradePanelViewModel;

    /// <summary>A right click selects the row it is on, so the menu acts on that row.</summary>
    private static void SelectRowUnderPointer(object? sender, PointerPressedEventArgs e)
    {
        if (sender is DataGrid grid && (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true) is { } row)
            grid.SelectedItem = row.DataContext;
    }

    private ContextMenu BuildPositionsMenu(TradePanelViewModel vm)
    {
        var trailing = new MenuItem { Header = "Trailing Stop" };
        trailing.Items.Add(Item("None", () => { if (Selected<PositionViewModel>(PositionsGrid) is { } p) vm.SetTrailingStop(p, 0); }));
        foreach (var points in TrailingChoices)
            trailing.Items.Add(Item($"{points} points", () => { if (Selected<PositionViewModel>(PositionsGrid) is { } p) vm.SetTrailingStop(p, points); }));
        trailing.Items.Add(Item("Custom…", () => { if (Selected<PositionViewModel>(PositionsGrid) is { } p) vm.ShowCustomTrailingStopDialog(p); }));

        var menu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Item("New Order", vm.NewOrderCommand),
                Item("Close Position", vm.ClosePositionCommand),
                Item("Partial Close…", vm.ClosePartiallyCommand),
                new Separator(),
                Item("Modify SL/TP…", vm.ModifyPositionCommand),
                Item("Clear Stop Loss", vm.ClearStopLossCommand),
                Item("Clear Take Profit", vm.ClearTakeProfitCommand),
                Item("Partial TP/SL…", vm.PartialTpSlCommand),
                trailing,
                new Separator(),
                Item("Close by Symbol", vm.CloseBySymbolCommand),
                Item("Close All by Hedge", vm.CloseAllByHedgeCommand),
                Item("Close All Positions", vm.CloseAllPositionsCommand),
                Item("Inverse Position", vm.InverseCommand),
                new Separator(),
                Item("Position Details…", vm.PositionDetailsCommand)
            }
        };
        HookMenu(menu, PositionsGrid);
        return menu;
    }

    private ContextMenu BuildPendingOrdersMenu(TradePanelViewModel vm)
    {
        var menu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Item("New Pending Order…", () => TradingWindowManager.Instance.ShowPendingOrderWindow(
                    Selected<PendingOrderViewModel>(PendingOrdersGrid)?.Symbol, Selected<PendingOrderViewModel>(PendingOrdersGrid)?.SymbolId ?? default)),
                Item("Modify Order…", vm.ModifyPendingOrderCommand),
                Item("Partial TP/SL…", vm.PendingPartialTpSlCommand),
                Item("Delete Order", vm.DeletePendingOrderCommand),
                new Separator(),
                Item("Delete All Orders", vm.DeleteAllOrdersCommand),
                Item("Delete Limit Orders", vm.DeleteLimitOrdersCommand),
                Item("Delete Stop Orders", vm.DeleteStopOrdersCommand),
                Item("Delete Stop Limit Orders", vm.DeleteStopLimitOrdersCommand),
                Item("Delete Orders by Symbol", vm.DeleteOrdersBySymbolCommand),
                Item("Delete Sell Stop Orders by Symbol", vm.DeleteSellStopOrdersBySymbolCommand)
            }
        };
        HookMenu(menu, PendingOrdersGrid);
        return menu;
    }

    /// <summary>The row's item goes to every command; the panel pauses its live updates while the menu is open.</summary>
    private void HookMenu(ContextMenu menu, DataGrid grid)
    {
        menu.Opening += (_, _) =>
        {
            foreach (var item in menu.Items.OfType<MenuItem>().Where(i => i.Command != null))
                item.CommandParameter = grid.SelectedItem;
            ViewModel?.PauseUpdates();
        };
        menu.Closed += (_, _) =>
        {
            ViewModel?.ResumeUpdates();
            PositionLineService.Instance.RequestTradePanelRefresh();
        };
    }

    private static T? Selected<T>(DataGrid grid) where T : class => grid.SelectedItem as T;

    private static MenuItem Item(string header, ICommand command) => new() { Header = header, Command = command };

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }
}
