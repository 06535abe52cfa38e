using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BriveTra.Account.Parameters;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.MessageWindow;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.Tests.TradingUi;

/// <summary>The trading jobs through the trade panel and the order windows, as the program joins them, against the stand-in.</summary>
[Collection("Singletons")]
public sealed class TradingUiJobTests(StandInServerFixture server) : UiTestBase(server)
{
    private static readonly SymbolId EurUsd = StandInServerFixture.EurUsd;
    /// <summary>
    /// Used with the name USDRUB in the closed-market check, where the sell must be blocked.
    /// </summary>
    private static readonly SymbolId UsdRub = new(7);
    /// <summary>
    /// Read from the program's singleton service that the login view model fills. The
    /// null-forgiving operator means a use before login throws.
    /// </summary>
    private BriveTraClient Client => BriveTraClientService.Instance.Client!;
    private AccountId Account => Client.Session.AccountId!.Value;

    /// <summary>Logs in as the login window does and shows the main window; the panel reloads for the account.</summary>
    private async Task<TradePanelViewModel> LoginAsync(string login = "demo", string password = "demo123")
    {
        await new LoginViewModel { Server = Company, Login = login, Password = password }.LoginCommand.ExecuteAsync(null);
        // A known quote before the panel loads makes a market buy fill at the ask of 1.08510,
        // which the first test asserts.
        Server.Market.SetQuote(EurUsd, 1.08500, 1.08510);
        App.ShowMainWindow();
        var panel = App.Services.GetRequiredService<TradePanelViewModel>();
        // Publishing the account change is what makes the panel reload. The panel first posts a
        // clear that sets the footer to 0, so a balance above 0 shows that the reload reached the
        // footer.
        ManagerEventBus.Instance.PublishAccountChanged(Account);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs(); // the panel's posted clear (footer to 0)
        await Until(() => panel.Balance > 0, "the footer balance");
        // The positions reload can end after the footer; a row opened before it ends is replaced by its snapshot.
        await Task.Delay(500);
        return panel;
    }

    private async Task<NewTradeWindow> OrderWindowAsync(Action open)
    {
        open();
        // The window is recorded by UiTestBase's opened handler only once the dispatcher runs,
        // which Until does. Single fails if an earlier order window was left open.
        await Until(() => OpenWindows.OfType<NewTradeWindow>().Any(), "the order window");
        return OpenWindows.OfType<NewTradeWindow>().Single();
    }

    /// <summary>Clicks the window's button with the mouse, as the user does; the button must be shown.</summary>
    private static void Press(Window window, string name)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var button = window.FindControl<Button>(name)!;
        Assert.True(button.IsEffectivelyVisible, $"{name} is shown");
        // The button's center is translated into window coordinates for the pointer events. If the
        // button is not in the window's visual tree, TranslatePoint gives null and Value throws.
        var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        // Sending a real press and release through the window's input makes the click depend on
        // hit testing. A hidden or covered button therefore does not act.
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
    }

    private async Task<PositionViewModel> OpenAsync(TradePanelViewModel panel, EnSideType side, double volume)
    {
        // Opens the position through the client instead of a window, then waits for the panel row
        // that has the same ticket.
        var opened = await Client.Trading.CreateNewOrderAsync(new NewMarketOrderRequest { AccountId = Account, SymbolId = EurUsd, Side = side, Amount = volume });
        Assert.True(opened.Success, opened.Message);
        await Until(() => panel.Positions.Any(p => p.Ticket == opened.Data.Id), "the position row");
        return panel.Positions.Single(p => p.Ticket == opened.Data.Id);
    }

    private async Task<List<BriveTra.Core.Models.Trading.Positions.Position>> ServerPositionsAsync()
        => (await Client.Trading.GetAllPositionsAsync()).Data!.ToList();

    [AvaloniaFact]
    public async Task MarketBuy_FromOrderWindow_RowWithLiveProfit_PartialClose_ThenClose()
    {
        var panel = await LoginAsync();
        // Taken before the buy so that, after the close, the balance can be shown to have grown by
        // the profit.
        var balance = Server.Engine.GetBalance(Account);

        var window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowNewTradeWindow("EURUSD", EurUsd));
        window.ViewModel.Volume = 0.2m;
        await window.ViewModel.BuyCommand.ExecuteAsync(null);
        await Until(() => panel.Positions.Count == 1, "the bought position's row");
        Assert.False(window.IsVisible);
        var row = panel.Positions[0];
        Assert.Equal(("Buy", "0.20", "1.08510"), (row.Type, row.Volume, row.OpenPrice));

        // The bid rises to 1.08610, 0.00100 above the 1.08510 open. A long position is valued at
        // the bid, so the row's current price must show 1.08610 and its profit must turn positive.
        Server.Market.SetQuote(EurUsd, 1.08610, 1.08620);
        await Until(() => row.ProfitValue > 15 && row.CurrentPrice == "1.08610", "the live P/L");
        await Until(() => Math.Abs(panel.Profit - row.ProfitValue) < 0.01, "the footer P/L");

        window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowMarketExecutionWindow(row));
        // Opened from a position row, the order window is in close mode and shows no buy button.
        Assert.False(window.FindControl<Button>("BuyButton")!.IsEffectivelyVisible);
        window.ViewModel.Volume = 0.05m;
        Press(window, "ClosePositionButton");
        // 0.20 minus the 0.05 closed leaves 0.15 on the row, and the server's amount must match to
        // 6 decimals.
        await Until(() => panel.Positions.Single().Volume == "0.15", "the partly closed row");
        Assert.Equal(0.15, (await ServerPositionsAsync()).Single().Amount, 6);

        await panel.ClosePositionCommand.ExecuteAsync(panel.Positions.Single());
        Assert.Empty(panel.Positions);
        Assert.Empty(await ServerPositionsAsync());
        // The position was closed after the bid had risen, so the engine's balance must exceed the
        // one taken before the buy.
        Assert.True(Server.Engine.GetBalance(Account) > balance);
        await Until(() => Math.Abs(panel.Balance - Server.Engine.GetBalance(Account)) < 0.01, "the footer balance after the close");
    }

    [AvaloniaFact]
    public async Task UnderACommaDecimalCulture_TheCloseWindowAndTheCloseTakeTheShownVolume()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma. The test checks that the window still reads 0.2 as
        // the volume and that the partial close removes exactly 0.05.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var panel = await LoginAsync();
            var row = await OpenAsync(panel, EnSideType.Buy, 0.2);
            var window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowMarketExecutionWindow(row));
            Assert.Equal(0.2m, window.ViewModel.Volume);
            window.ViewModel.Volume = 0.05m;
            Press(window, "ClosePositionButton");
            await Until(() => panel.Positions.Single().Volume == "0.15", "the partly closed row");
            await panel.ClosePositionCommand.ExecuteAsync(panel.Positions.Single());
            Assert.Empty(await ServerPositionsAsync());
        }
        finally
        {
            // CurrentCulture is restored in finally so that tests run after this one, even after a
            // failure, use the original culture.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [AvaloniaFact]
    public async Task PendingOrder_PlaceModifyDelete_AndBulkDelete()
    {
        var panel = await LoginAsync();

        // The grid is found inside the main window's terminal view, so the menu item raised here
        // is the one the user right-clicks.
        var pendingGrid = App.MainWindow!.GetVisualDescendants().OfType<TerminalView>().Single().FindControl<DataGrid>("PendingOrdersGrid")!;
        // Raising Click on the menu item runs the same handler as a user's click. The header must
        // match exactly, including the ellipsis character.
        void NewPendingOrder() => pendingGrid.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "New Pending Order…"))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // No row selected: the symbol comes from the picker.
        var window = await OrderWindowAsync(NewPendingOrder);
        window.ViewModel.SelectedSymbol = Client.MarketData.GetCachedSymbol(EurUsd);
        window.ViewModel.SelectedPendingType = "Buy Limit";
        window.ViewModel.PendingPrice = 1.08000m;
        window.ViewModel.Volume = 0.1m;
        Press(window, "PlaceButton");
        await Until(() => panel.PendingOrders.Count == 1, "the pending order's row");
        var order = panel.PendingOrders[0];
        Assert.Equal(("Buy Limit", "1.08000"), (order.Type, order.Price));

        // At the selected row's symbol; an empty volume is refused.
        pendingGrid.SelectedItem = order;
        window = await OrderWindowAsync(NewPendingOrder);
        Assert.Equal("EURUSD", window.ViewModel.SymbolName);
        (window.ViewModel.SelectedPendingType, window.ViewModel.PendingPrice, window.ViewModel.Volume) = ("Sell Stop", 1.08200m, null);
        Press(window, "PlaceButton");
        await Until(() => OpenWindows.OfType<UltraErrorWindow>().Any(), "the invalid volume box");
        OpenWindows.OfType<UltraErrorWindow>().Single().Close();
        // Waits for the refused command to finish, so the next press starts a fresh run of
        // PlaceOrderCommand.
        await Until(() => !window.ViewModel.PlaceOrderCommand.IsRunning, "the refused request's end");
        window.ViewModel.Volume = 0.1m;
        Press(window, "PlaceButton");
        await Until(() => panel.PendingOrders.Count == 2, "the sell stop's row");
        Assert.Equal(2, (await Client.Trading.GetAllPendingOrdersAsync()).Data!.Count());
        // Deleting the sell stop leaves the buy limit as the panel's only row, which the Single
        // calls below rely on.
        await panel.DeletePendingOrderCommand.ExecuteAsync(panel.PendingOrders.Single(o => o.Type == "Sell Stop"));

        window = await OrderWindowAsync(() => panel.ModifyPendingOrderCommand.Execute(order));
        window.ViewModel.PendingPrice = 1.07900m;
        window.ViewModel.StopLoss = 1.07000m;
        await window.ViewModel.ModifyCommand.ExecuteAsync(null);
        await Until(() => panel.PendingOrders.Single().Price == "1.07900", "the modified price");
        Assert.Equal("1.07000", panel.PendingOrders.Single().StopLoss);

        await panel.DeletePendingOrderCommand.ExecuteAsync(panel.PendingOrders.Single());
        Assert.Empty(panel.PendingOrders);
        Assert.Empty((await Client.Trading.GetAllPendingOrdersAsync()).Data!);

        // Bulk: stop orders go, the limit order stays.
        await Client.Trading.CreatePendingOrderAsync(EurUsd, EnPendingType.SellStop, 0.1, 1.08000);
        await Client.Trading.CreatePendingOrderAsync(EurUsd, EnPendingType.BuyLimit, 0.1, 1.08000);
        await Until(() => panel.PendingOrders.Count == 2, "two pending rows");
        // Of the sell stop and the buy limit just placed, only the buy limit may remain.
        await panel.DeleteStopOrdersCommand.ExecuteAsync(null);
        Assert.Equal("Buy Limit", panel.PendingOrders.Single().Type);

        // The order window's price ladder: a sell at a level above the price is a sell limit there.
        window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowNewTradeWindow("EURUSD", EurUsd));
        // The ladder's first row is taken as the level for a sell placed through
        // PlaceOrderAtPriceAsync.
        var level = window.ViewModel.DomRows[0];
        await window.ViewModel.PlaceOrderAtPriceAsync(false, level.Price);
        await Until(() => panel.PendingOrders.Any(o => o.Type == "Sell Limit" && o.Price == level.PriceText), "the ladder's sell limit");
        // Removes every remaining pending order, so the test ends with none on the server.
        await panel.DeleteAllOrdersCommand.ExecuteAsync(null);
        Assert.Empty((await Client.Trading.GetAllPendingOrdersAsync()).Data!);
    }

    [AvaloniaFact]
    public async Task StopLossTakeProfit_SetModifyClear()
    {
        var panel = await LoginAsync();
        var row = await OpenAsync(panel, EnSideType.Buy, 0.1);

        var window = await OrderWindowAsync(() => panel.ModifyPositionCommand.Execute(row));
        window.ViewModel.StopLoss = 1.08000m;
        window.ViewModel.TakeProfit = 1.09000m;
        await window.ViewModel.ModifyCommand.ExecuteAsync(null);
        await Until(() => row.StopLossDisplay == "1.08000" && row.TakeProfitDisplay == "1.09000", "SL/TP on the row");

        window = await OrderWindowAsync(() => panel.ModifyPositionCommand.Execute(row));
        window.ViewModel.StopLoss = 1.08200m;
        await window.ViewModel.ModifyCommand.ExecuteAsync(null);
        await Until(() => row.StopLossDisplay == "1.08200", "the modified SL");

        // An emptied stop loss leaves the row and is not filled in again.
        window = await OrderWindowAsync(() => panel.ModifyPositionCommand.Execute(row));
        window.ViewModel.StopLoss = null;
        await window.ViewModel.ModifyCommand.ExecuteAsync(null);
        // Checked right after the command, without waiting, so the row must already show "-" when
        // ModifyCommand completes.
        Assert.Equal(("-", "1.09000"), (row.StopLossDisplay, row.TakeProfitDisplay));
        Assert.Null((await ServerPositionsAsync()).Single().StopLoss);
        window = await OrderWindowAsync(() => panel.ModifyPositionCommand.Execute(row));
        // A reopened modify window must not fill the cleared stop loss back in from an older
        // value.
        Assert.Null(window.ViewModel.StopLoss);
        // Closed without modifying, so the checks below come only from the panel's clear commands.
        window.Close();

        await panel.ClearStopLossCommand.ExecuteAsync(row);
        Assert.Equal("-", row.StopLossDisplay);
        await panel.ClearTakeProfitCommand.ExecuteAsync(row);
        Assert.Equal("-", row.TakeProfitDisplay);
        var position = (await ServerPositionsAsync()).Single();
        Assert.Null(position.StopLoss);
        Assert.Null(position.TakeProfit);
    }

    [AvaloniaFact]
    public async Task CloseByHedge_Inverse_CloseAll()
    {
        var panel = await LoginAsync();
        var buy = await OpenAsync(panel, EnSideType.Buy, 0.3);
        await OpenAsync(panel, EnSideType.Sell, 0.1);

        // Hedging the 0.3 buy against the 0.1 sell leaves a single buy of 0.3 − 0.1 = 0.20.
        await panel.CloseAllByHedgeCommand.ExecuteAsync(buy);
        await Until(() => panel.Positions.Count == 1 && panel.Positions[0].Volume == "0.20", "the hedged remainder");
        Assert.Equal(EnSideType.Buy, (await ServerPositionsAsync()).Single().Side);

        // Inverting keeps the 0.2 volume and flips the side to Sell, as both the row and the
        // server must show.
        await panel.InverseCommand.ExecuteAsync(panel.Positions[0]);
        await Until(() => panel.Positions.Count == 1 && panel.Positions[0].Type == "Sell", "the inverted position");
        var inverted = (await ServerPositionsAsync()).Single();
        Assert.Equal((EnSideType.Sell, 0.2), (inverted.Side, inverted.Amount));

        await OpenAsync(panel, EnSideType.Buy, 0.1);
        await panel.CloseAllPositionsCommand.ExecuteAsync(null);
        Assert.Empty(panel.Positions);
        Assert.Empty(await ServerPositionsAsync());
    }

    [AvaloniaFact]
    public async Task TrailingStop_MovesTheStopLossWithThePrice()
    {
        var panel = await LoginAsync();
        var row = await OpenAsync(panel, EnSideType.Buy, 0.1);
        // The test expects a 20-point trail to sit 0.00020 under the bid, so a bid of 1.08600
        // gives a stop of 1.08580.
        panel.SetTrailingStop(row, 20);
        Assert.True(TrailingStopRegistry.WasArmed(row.Ticket.Value));

        Server.Market.SetQuote(EurUsd, 1.08600, 1.08610);
        await Until(() => row.StopLossDisplay == "1.08580", "the stop loss 20 points under the bid");
        // The bid falls to 1.08590 and then rises to 1.08700. The stop must skip the fall and
        // reach only 1.08680, 20 points under the new bid.
        Server.Market.SetQuote(EurUsd, 1.08590, 1.08600);
        Server.Market.SetQuote(EurUsd, 1.08700, 1.08710);
        await Until(() => row.StopLossDisplay == "1.08680", "the stop loss following up, never back");
        Assert.Equal(1.08680, (await ServerPositionsAsync()).Single().StopLoss!.Value, 9);
    }

    [AvaloniaFact]
    public async Task Checks_VolumeBelowMinimum_And_ClosedMarket_Refused()
    {
        await LoginAsync();
        var window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowNewTradeWindow("EURUSD", EurUsd));
        window.ViewModel.Volume = 0.001m;
        // The command is started but awaited only after the error box is closed, so the test can
        // find and close the box in the meantime.
        var buy = window.ViewModel.BuyCommand.ExecuteAsync(null);
        await Until(() => OpenWindows.OfType<UltraErrorWindow>().Any(), "the invalid volume box");
        var error = OpenWindows.OfType<UltraErrorWindow>().Single();
        Assert.Contains("below the minimum", error.FindControl<TextBlock>("MessageText")!.Text);
        error.Close();
        await buy;
        window.Close();

        // The count taken here lets Skip check only the sounds played by this refused sell.
        var sounds = SoundOutput.Played.Count;
        window = await OrderWindowAsync(() => TradingWindowManager.Instance.ShowNewTradeWindow("USDRUB", UsdRub));
        window.ViewModel.Volume = 0.1m;
        await window.ViewModel.SellCommand.ExecuteAsync(null);
        await Until(() => OpenWindows.Any(w => w.Title?.Contains("Market Is Closed") == true), "the market closed toast");
        Assert.Contains(SoundOutput.Played.Skip(sounds), p => p.Type == SoundType.AlarmMarketClosed);
        Assert.Contains(GARVARIA.Application.Journal.Journal.Entries, e => e.Text.Contains("BLOCKED Sell (USDRUB)"));
        Assert.Empty(await ServerPositionsAsync());
    }

    [AvaloniaFact]
    public async Task StopOut_ClosesTheLargestLoser()
    {
        var panel = await LoginAsync();
        // The parameters object is the cache's shared instance, so the flag set here is set back
        // in finally for the later tests.
        var general = ParametersCache.Instance.GetGeneralParameters()!;
        general.AutoLiquidation = true;
        try
        {
            var large = await OpenAsync(panel, EnSideType.Buy, 3);
            var small = await OpenAsync(panel, EnSideType.Buy, 1);
            // The bid falls to 1.06500 from the 1.08510 open. The 3-lot position loses three times
            // as much as the 1-lot one, so it is the one expected to be closed.
            Server.Market.SetQuote(EurUsd, 1.06500, 1.06510);
            await Until(() => panel.Positions.Count == 1, "the stop-out close", 15000);
            Assert.Equal(small.Ticket, (await ServerPositionsAsync()).Single().Id);
            // The reason recorded for the large position's ticket must begin with StopOut.
            Assert.True(CloseReasonRegistry.TryGet(large.Ticket.Value, out var reason) && reason.StartsWith("StopOut"));
        }
        finally
        {
            general.AutoLiquidation = false;
        }
    }

    [AvaloniaFact]
    public async Task MarginCallWarning_ClearsWhenThePositionsAreClosed()
    {
        var panel = await LoginAsync();
        // About half the balance in margin; the drop then leaves equity at about 55% of it (warning below 100%, stop-out at 50%).
        await OpenAsync(panel, EnSideType.Buy, Math.Round(panel.Balance / 2000, 2));
        Server.Market.SetQuote(EurUsd, 1.07100, 1.07110);
        await Until(() => panel.IsMarginCallWarning, "the margin call warning");

        await panel.CloseAllPositionsCommand.ExecuteAsync(null);
        await Until(() => !panel.IsMarginCallWarning, "the warning to clear");
    }

    [AvaloniaFact]
    public async Task AccountSwitch_ClearsAndReloadsThePanel_ForTheNewAccount()
    {
        var panel = await LoginAsync("trader", "trader123");
        await OpenAsync(panel, EnSideType.Buy, 0.1);

        // Switching accounts must clear the panel's rows and reload the balance of account 2002
        // from the engine.
        await App.SwitchTradingAccountAsync(new AccountId(2002));
        await Until(() => panel.Positions.Count == 0 && Math.Abs(panel.Balance - Server.Engine.GetBalance(new AccountId(2002))) < 0.01, "the other account's empty panel");
        var row = await OpenAsync(panel, EnSideType.Sell, 0.2);
        Assert.Equal("Sell", row.Type);

        await App.SwitchTradingAccountAsync(new AccountId(2001));
        await Until(() => panel.Positions.Count == 1 && panel.Positions[0].Type == "Buy", "the first account's position again");
        // Disposal closes positions only for the session's current account, which is 2001 after
        // the switch back, so the sell opened on 2002 is closed here.
        await Client.Trading.CloseAllMarketOrdersBatchAsync(new AccountId(2002));
    }
}
