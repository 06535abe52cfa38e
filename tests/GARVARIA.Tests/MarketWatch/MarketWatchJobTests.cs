/*
 * Drives the main window's Market Watch grid in a headless Avalonia session. Each test logs in and
 * loads the grid's rows through ShowMarketWatchAsync, then either changes quotes on the fixture's
 * server or acts on the grid, and waits for the visible cells, rows or opened windows to follow.
 * CellText reads the text a cell displays, so the checks compare formatted strings rather than
 * model values. ClickRowMenu selects a row before it fires a context-menu item. Tests that add a
 * handler, hide a column or place an order undo it before ending, because the xUnit "Singletons"
 * collection runs them one after another against the same fixture.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using BriveTra.Core.Enums;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.Tests.MarketWatch;

/// <summary>The Market Watch jobs, through the main window's Market Watch against the stand-in.</summary>
[Collection("Singletons")]
public sealed class MarketWatchJobTests(StandInServerFixture server) : UiTestBase(server)
{
    /// <summary>Logs in as demo and shows the main window's Market Watch with the login's symbols (as MainView's LoadData does).</summary>
    private async Task<DataGrid> ShowMarketWatchAsync()
    {
        // The login must finish before the main window is shown, because the rest of the method
        // reads the session's symbols.
        await new LoginViewModel { Server = Company, Login = "demo", Password = "demo123" }.LoginCommand.ExecuteAsync(null);
        var main = App.ShowMainWindow();
        // The Market Watch view is looked up only after it appears in the window's visual tree.
        // Single on the next line throws if there is none or more than one.
        await Until(() => main.GetVisualDescendants().OfType<MarketWatchView>().Any(), "the Market Watch");
        var view = main.GetVisualDescendants().OfType<MarketWatchView>().Single();
        // Loading goes through the view's data context cast to SymbolsViewModel, and the cast
        // throws if the view is bound to anything else.
        await ((SymbolsViewModel)view.DataContext!).LoadAsync();
        var grid = view.FindControl<DataGrid>("MarketWatchDataGrid")!;
        // Bid text in the EURUSD row means the grid has realized rows with quotes, so every test
        // starts from a populated grid.
        await Until(() => CellText(grid, "EURUSD", "Bid") != null, "the EURUSD row");
        return grid;
    }

    /// <summary>The text the user sees in a row's cell under the given column header.</summary>
    private static string? CellText(DataGrid grid, string symbol, string header)
    {
        // Headers are objects, so Equals compares them by value. A missing column gives null
        // rather than throwing.
        var column = grid.Columns.FirstOrDefault(c => Equals(c.Header, header));
        // Only visible rows count, because the grid reuses row containers and a hidden one can
        // still carry a MarketSymbol context.
        var row = grid.GetVisualDescendants().OfType<DataGridRow>()
            .FirstOrDefault(r => r.IsVisible && (r.DataContext as MarketSymbol)?.Symbol == symbol);
        // Null means "not shown yet", which lets callers use CellText inside Until conditions
        // without catching exceptions.
        if (column == null || row == null) return null;
        // A cell whose content isn't a TextBlock also reads as null.
        return (column.GetCellContent(row) as TextBlock)?.Text;
    }

    [AvaloniaFact]
    public async Task Quotes_MoveInTheRows_WithTheSymbolsDigits()
    {
        var grid = await ShowMarketWatchAsync();
        // With EURUSD at 1.23456/1.23466, the row should show the bid with five digits and a
        // spread of (1.23466 − 1.23456) × 10^5 = 10 points.
        Server.Market.SetQuote(StandInServerFixture.EurUsd, 1.23456, 1.23466);
        // SymbolId 3 is the USDJPY row the wait below reads. Its ask of 151.52 should appear
        // padded to three digits, as "151.520".
        Server.Market.SetQuote(new(3), 151.5, 151.52);
        await Until(() => CellText(grid, "EURUSD", "Bid") == "1.23456" && CellText(grid, "USDJPY", "Ask") == "151.520",
            "the new quotes in the EURUSD and USDJPY rows");
        Assert.Equal("10", CellText(grid, "EURUSD", "Spread"));
    }

    [AvaloniaFact]
    public async Task ColumnChooser_UncheckingAColumnRemovesIt()
    {
        var grid = await ShowMarketWatchAsync();
        // The column chooser is the first child of the context menu's "Columns" item. Each option
        // in it is a Border tagged with its ColumnOption.
        var columns = grid.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Columns"));
        var spread = ((MenuItem)columns.Items[0]!).GetLogicalDescendants().OfType<Border>()
            .Single(b => (b.Tag as ColumnOption)?.Header == "Spread");

        // A synthetic left-button press on the Border toggles the option, the same input a mouse
        // click starts. No release is sent.
        spread.RaiseEvent(new PointerPressedEventArgs(spread, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), spread,
            default, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

        // Bid must remain, which shows that only the unchecked column left. After the assertion,
        // the Spread option is set back to checked so the column isn't left off for later tests in
        // the collection.
        await Until(() => !grid.Columns.Any(c => Equals(c.Header, "Spread")), "the Spread column to go");
        Assert.Contains(grid.Columns, c => Equals(c.Header, "Bid"));
        ((ColumnOption)spread.Tag!).IsChecked = true;
    }

    [AvaloniaFact]
    public async Task SortingByBid_OrdersTheRows()
    {
        var grid = await ShowMarketWatchAsync();
        // The grid shows a bid of 3.5 with five digits, as "3.50000".
        Server.Market.SetQuote(new(2), 3.5, 3.5001);   // GBPUSD above EURUSD
        // Waiting for the formatted cell ensures the new quote reached the row before the sort
        // starts.
        await Until(() => CellText(grid, "GBPUSD", "Bid") == "3.50000", "GBPUSD's new bid");

        // Sort is called on the column directly instead of clicking its header.
        grid.Columns.Single(c => Equals(c.Header, "Bid")).Sort(ListSortDirection.Ascending);

        // Shown lists the symbols of the visible rows in row-index order, which is the order the
        // user sees after sorting.
        List<string?> Shown() => grid.GetVisualDescendants().OfType<DataGridRow>().Where(r => r.IsVisible)
            .OrderBy(r => r.GetIndex()).Select(r => (r.DataContext as MarketSymbol)?.Symbol).ToList();
        // The expected order comes from the view model's own Bid values sorted ascending, so the
        // test doesn't depend on the other symbols' particular quotes.
        var byBid = ((SymbolsViewModel)grid.DataContext!).Symbols.OrderBy(s => s.Bid).Select(s => (string?)s.Symbol).ToList();
        await Until(() => Shown().SequenceEqual(byBid), "rows in bid order");
        // The explicit EURUSD/GBPUSD check ties the comparison to the quote set above.
        Assert.True(Shown().IndexOf("EURUSD") < Shown().IndexOf("GBPUSD"));
    }

    /// <summary>Selects the symbol's row and clicks an item of the row's context menu.</summary>
    private static void ClickRowMenu(DataGrid grid, string symbol, string item)
    {
        // The row is selected by setting SelectedItem to the model object. Single throws if the
        // symbol is missing or listed twice.
        grid.SelectedItem = ((SymbolsViewModel)grid.DataContext!).Symbols.Single(s => s.Symbol == symbol);
        // The Click routed event is raised on the menu item without the context menu being opened.
        grid.ContextMenu!.Items.OfType<MenuItem>().Single(m => Equals(m.Header, item)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    [AvaloniaFact]
    public async Task DoubleClickOnARow_AsksForItsChart()
    {
        var grid = await ShowMarketWatchAsync();
        var asked = new List<string>();
        // The handler records only the symbol name and ignores the SymbolId argument.
        Action<string, BriveTra.Core.Models.ValueObject.SymbolId> onDoubleClick = (name, _) => asked.Add(name);
        var vm = (SymbolsViewModel)grid.DataContext!;
        vm.OnSymbolDoubleClicked += onDoubleClick;
        try
        {
            var row = grid.GetVisualDescendants().OfType<DataGridRow>().First(r => (r.DataContext as MarketSymbol)?.Symbol == "GBPUSD");
            var main = (Window)TopLevel.GetTopLevel(grid)!;
            // The headless mouse input is sent to the window, so a point 20 pixels into the row
            // and halfway down is translated into window coordinates.
            var point = row.TranslatePoint(new Point(20, row.Bounds.Height / 2), main)!.Value;
            // Two press-release pairs at the same point form the double click.
            for (var i = 0; i < 2; i++)
            {
                main.MouseDown(point, MouseButton.Left);
                main.MouseUp(point, MouseButton.Left);
            }
            await Until(() => asked.Count > 0, "the double-click");
            // A single "GBPUSD" entry shows that the double click was reported once and for the
            // clicked row.
            Assert.Equal(["GBPUSD"], asked);
        }
        finally
        {
            // The handler is removed in finally, so it doesn't stay on the view model after the
            // test even when an assertion fails.
            vm.OnSymbolDoubleClicked -= onDoubleClick;
        }
    }

    [AvaloniaFact]
    public async Task RowMenu_NewOrderOpensTheOrderWindowForTheRow()
    {
        var grid = await ShowMarketWatchAsync();
        ClickRowMenu(grid, "USDJPY", "New Order");
        await Until(() => OpenWindows.OfType<NewTradeWindow>().Any(), "the New Order window");
        // The order window opened from the row menu carries the selected row's symbol name in its
        // view model.
        Assert.Equal("USDJPY", OpenWindows.OfType<NewTradeWindow>().Single().ViewModel.SymbolName);
    }

    [AvaloniaFact]
    public async Task RowMenu_SpecificationShowsTheSymbolsContractSizeAndDigits()
    {
        var grid = await ShowMarketWatchAsync();
        ClickRowMenu(grid, "USDJPY", "Specification");
        await Until(() => OpenWindows.OfType<SymbolSpecificationWindow>().Any(), "the specification window");
        var window = OpenWindows.OfType<SymbolSpecificationWindow>().Single();

        // Value assumes that label and value TextBlocks sit next to each other in visual order. It
        // skips to the block whose text equals the label and returns the one after it, or null if
        // the label is absent.
        string? Value(string name) => window.GetVisualDescendants().OfType<TextBlock>()
            .SkipWhile(t => t.Text != name).Skip(1).FirstOrDefault()?.Text;
        await Until(() => Value("Digits") != null, "the specification rows");
        // USDJPY has three digits, matching the "151.520" ask format. The contract size is shown
        // with a space as the thousands separator.
        Assert.Equal("3", Value("Digits"));
        Assert.Equal("100 000 USD", Value("Contract size"));

        var picker = window.FindControl<ListBox>("SymbolPicker")!;
        // Item searches the picker's current items on each call, so it finds entries added after a
        // selection. Single throws if a name is missing or repeated.
        CopyFromItem Item(string name) => picker.Items.OfType<CopyFromItem>().Single(i => i.Name == name);
        picker.SelectedItem = Item("Metals");
        // Right after the first selection of Metals, XAUUSD is not among the items. The test
        // selects Metals a second time before choosing XAUUSD.
        Assert.DoesNotContain(picker.Items.OfType<CopyFromItem>(), i => i.Name == "XAUUSD");
        picker.SelectedItem = Item("Metals");
        picker.SelectedItem = Item("XAUUSD");
        // Choosing XAUUSD updates the same window, which then reads "100 XAU" for contract size
        // and "2" for digits.
        await Until(() => Value("Contract size") == "100 XAU", "XAUUSD's specification");
        Assert.Equal("2", Value("Digits"));
    }

    [AvaloniaFact]
    public async Task DepthOfMarket_ShowsTheLiveBidAsk_AndAChevronPlacesAnOrderAtItsPrice()
    {
        var grid = await ShowMarketWatchAsync();
        // SymbolId 6 is the US30 row the menu click below targets, and its quote is set before the
        // window opens.
        var us30 = new BriveTra.Core.Models.ValueObject.SymbolId(6);
        Server.Market.SetQuote(us30, 39000.0, 39002.0);
        ClickRowMenu(grid, "US30", "Depth of Market");
        await Until(() => OpenWindows.OfType<DepthOfMarketWindow>().Any(), "the depth of market window");
        var window = OpenWindows.OfType<DepthOfMarketWindow>().Single();

        // Live returns the text of the first TextBlock that has the given style class and is
        // effectively visible. Blocks with that class that aren't visible are skipped.
        string? Live(string cls) => window.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Classes.Contains(cls) && t.IsEffectivelyVisible)?.Text;
        await Until(() => Live("DomLiveBid") == "39000.0" && Live("DomLiveAsk") == "39002.0", "the live bid/ask");
        Server.Market.SetQuote(us30, 39010.0, 39012.0);
        // The second quote, 10 points higher, checks that the window follows live quotes rather
        // than keeping the ones it opened with.
        await Until(() => Live("DomLiveBid") == "39010.0" && Live("DomLiveAsk") == "39012.0", "the moved bid/ask");

        // The chevron is picked by its class, its "Buy at this price" tooltip and its Tag price of
        // 39009.5. That price is half a point under the 39010.0 bid, so a buy there is a buy
        // limit.
        var buy = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Classes.Contains("DomChevron") && Equals(ToolTip.GetTip(b), "Buy at this price") && Equals(b.Tag, 39009.5));
        buy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var status = window.FindControl<TextBlock>("StatusText")!;
        // The status text containing "placed" marks the server's answer before the pending orders
        // are read.
        await Until(() => status.Text?.Contains("placed") == true, "the order placed");
        var client = BriveTraClientService.Instance.Client!;
        // The order is found by symbol and exact price. Single throws if it is missing or
        // duplicated.
        var order = (await client.Trading.GetAllPendingOrdersAsync()).Data!.Single(o => o.SymbolId == us30 && o.Price == 39009.5);
        Assert.Equal(EnPendingType.BuyLimit, order.Type);
        // Deleting the order keeps it out of the pending orders that later tests in the collection
        // read.
        await client.Trading.DeletePendingOrderAsync(order.Id);
    }
}
