/*
 * Drives the main window's dock layout, menus and hot keys in Avalonia's headless mode against the
 * trading server fixture. Each test logs in with LoginAsync, then calls ShowMainAsync, which waits
 * for App.WorkspaceRestoreCompleted so the restored layout is in place before anything is read.
 * Layout, Find and Children walk the Dock model tree by dockable Id, so a test can compare a
 * dock's visible children before and after a change. ClickMenu raises the Click event of a menu
 * item found by Tag or Header. The workspace test saves layouts per user and, in its finally
 * block, deletes the demo user's saved dock and workspace state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using GARVARIA.Application.Services;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolsMenu;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.Tests.Dock;

/// <summary>The dock and menu jobs: show/hide tools, hot keys, the saved workspace per user, reset layout, task manager.</summary>
[Collection("Singletons")]
public sealed class DockJobTests(StandInServerFixture server) : UiTestBase(server)
{
    private static async Task LoginAsync(string login, string password)
        => await new LoginViewModel { Server = Company, Login = login, Password = password }.LoginCommand.ExecuteAsync(null);

    /// <summary>The main window, once its view's workspace restore has run.</summary>
    private static async Task<MainWindow> ShowMainAsync()
    {
        var window = App.ShowMainWindow();
        // Each poll forces a render tick before reading the flag, so restore work that waits on
        // layout can finish.
        await Until(() => Rendered(App.WorkspaceRestoreCompleted), "the workspace restore");
        // Runs any jobs the restore left queued.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>A layout pass (headless has no render timer of its own), then the condition.</summary>
    private static bool Rendered(bool condition)
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        return condition;
    }

    private static IDock Layout(MainWindow window) => window.MainView.FindControl<DockControl>("DockControl")!.Layout!;

    /// <summary>
    /// Depth-first search over VisibleDockables for the first dockable with the id. It returns null
    /// if nothing matches, and it never looks at dockables that are not in a visible list.
    /// </summary>
    private static IDockable? Find(IDockable dockable, string id)
        => dockable.Id == id ? dockable
         : (dockable as IDock)?.VisibleDockables?.Select(d => Find(d, id)).FirstOrDefault(d => d != null);

    /// <summary>
    /// Ids of the dock's visible children in order, so Equal on the results checks both membership
    /// and position. It throws if the dock is not found.
    /// </summary>
    private static IList<string?> Children(MainWindow window, string dockId)
        => ((IDock)Find(Layout(window), dockId)!).VisibleDockables!.Select(d => d.Id).ToList();

    /// <summary>
    /// Single throws unless the Navigator's tree has exactly one item tagged SavedAccounts.
    /// </summary>
    private static TreeViewItem SavedAccountsNode(MainWindow window)
        => window.MainView.GetVisualDescendants().OfType<Navigator>().Single()
            .NavigatorTreeView.Items.OfType<TreeViewItem>().Single(i => Equals(i.Tag, "SavedAccounts"));

    private static void ClickMenu(MainWindow window, string tag)
    {
        var menu = window.MainView.GetLogicalDescendants().OfType<MainMenuView>().Single();
        // Matching on Tag or Header lets callers pass either one; First takes the earliest match
        // in logical order.
        var item = menu.GetLogicalDescendants().OfType<MenuItem>().First(i => Equals(i.Tag, tag) || Equals(i.Header, tag));
        // Raising ClickEvent runs the item's handler directly, without opening the menu.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    [AvaloniaFact]
    public async Task ViewMenu_HidesATool_AndASecondClickBringsItBackInItsPlace()
    {
        await LoginAsync("demo", "demo123");
        var window = await ShowMainAsync();
        // Child order recorded up front to prove the tools return to the same slots.
        var left = Children(window, "LeftColumnDock");
        var bottom = Children(window, "BottomPane");

        // Each click toggles its tool; this first pair hides both.
        ClickMenu(window, "MarketWatch");
        ClickMenu(window, "History");
        Assert.False(window.MainView.IsToolVisible("MarketWatch"));
        Assert.False(window.MainView.IsToolVisible("History"));
        // Hiding Market Watch leaves its dock in the layout but empty, whereas History's tool is
        // removed from the bottom pane's list.
        Assert.True(Find(Layout(window), "MarketWatchDock")!.IsEmpty);
        Assert.DoesNotContain("HistoryTool", Children(window, "BottomPane"));

        ClickMenu(window, "MarketWatch");
        ClickMenu(window, "History");
        Assert.True(window.MainView.IsToolVisible("MarketWatch"));
        Assert.False(Find(Layout(window), "MarketWatchDock")!.IsEmpty);
        // Order-sensitive list comparison: the tools come back where they were, not appended at
        // the end.
        Assert.Equal(left, Children(window, "LeftColumnDock"));
        Assert.Equal(bottom, Children(window, "BottomPane"));
    }

    [AvaloniaFact]
    public async Task ToolClosedFromItsTab_ComesBackShownInItsPlace()
    {
        await LoginAsync("demo", "demo123");
        var window = await ShowMainAsync();
        var left = Children(window, "LeftColumnDock");
        // The tool chrome whose data context is the Market Watch dock; its PART_CloseButton is the
        // close button on the tab.
        var chrome = window.MainView.GetVisualDescendants().OfType<ToolChromeControl>()
            .First(c => c.DataContext is IDock { Id: "MarketWatchDock" });
        var close = chrome.GetVisualDescendants().OfType<Button>().First(b => b.Name == "PART_CloseButton");
        // Runs the close button's command as a click would.
        close.Command!.Execute(close.CommandParameter);
        Assert.False(window.MainView.IsToolVisible("MarketWatch"));
        Assert.True(Find(Layout(window), "MarketWatchDock")!.IsEmpty);

        // A single menu click shows the tool again, so closing it from the tab left it in the same
        // hidden state the menu uses.
        ClickMenu(window, "MarketWatch");
        Assert.Equal(left, Children(window, "LeftColumnDock"));
        Assert.False(Find(Layout(window), "MarketWatchDock")!.IsEmpty);
    }

    [AvaloniaFact]
    public async Task Chats_WithTheNavigatorHidden_ShowsItOnItsChatSupportTab()
    {
        await LoginAsync("demo", "demo123");
        var window = await ShowMainAsync();
        // Hides the Navigator first so the Chats item has to bring it back.
        ClickMenu(window, "Navigator");
        Assert.False(window.MainView.IsToolVisible("Navigator"));

        ClickMenu(window, "Chats");
        // The Navigator is re-created once shown, so each poll forces a render and looks it up
        // again. It then expects its first TabControl to be on index 1.
        await Until(() => Rendered(window.MainView.GetVisualDescendants().OfType<Navigator>()
            .SingleOrDefault()?.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex == 1), "the Chat Support tab");
        Assert.True(window.MainView.IsToolVisible("Navigator"));
    }

    [AvaloniaFact]
    public async Task HotKeys_ActAsTheHotKeysWindowListsThem()
    {
        await LoginAsync("demo", "demo123");
        var window = await ShowMainAsync();
        // Closes leftover charts, so the chart Enter opens later is the only one and Ctrl+W can
        // leave none.
        foreach (var chart in MdiChartService.Instance.GetMdiWindows().ToList()) chart.RequestClose();
        // The keys go to the focused element (which an earlier test may have left in a window of its own).
        void Press(TopLevel target, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            target.KeyPress(key, modifiers, PhysicalKey.None, null);
            // The release carries no modifiers; the dispatcher is drained so the key's handlers
            // have run before the next assert.
            target.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        // Focuses the first focusable, visible element of the main view, so key events route
        // through this window's tree.
        window.MainView.GetVisualDescendants().OfType<InputElement>().First(e => e.Focusable && e.IsEffectivelyVisible).Focus();

        // Ctrl+M toggles Market Watch and F11 toggles full screen; each is pressed twice to check
        // both directions.
        Press(window, Key.M, RawInputModifiers.Control);
        Assert.False(window.MainView.IsToolVisible("MarketWatch"));
        Press(window, Key.M, RawInputModifiers.Control);
        Assert.True(window.MainView.IsToolVisible("MarketWatch"));
        Press(window, Key.F11);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Press(window, Key.F11);
        Assert.Equal(WindowState.Normal, window.WindowState);
        var panel = App.Services!.GetRequiredService<TradePanelViewModel>();
        // The view model comes from the DI container; it is set to History first so the switch
        // Ctrl+F9 makes to Trade can be seen.
        panel.ActiveTab = TerminalTab.History;
        Press(window, Key.F9, RawInputModifiers.Control);
        Assert.Equal(TerminalTab.Trade, panel.ActiveTab);
        Press(window, Key.U, RawInputModifiers.Control);
        await Until(() => OpenWindows.OfType<SymbolSpecificationWindow>().Any(), "the symbols' specification window");
        // Closes the window Ctrl+U opened so it does not stay among OpenWindows.
        OpenWindows.OfType<SymbolSpecificationWindow>().Single().Close();

        // Market Watch: typed letters select a symbol, Enter opens its chart.
        var grid = window.MainView.GetVisualDescendants().OfType<GARVARIA.UI.Views.ToolWindow.MarketWatchView>().Single().FindControl<DataGrid>("MarketWatchDataGrid")!;
        // Waits until the grid's rows include GBPUSD before typing.
        await Until(() => grid.ItemsSource is IEnumerable<MarketSymbol> rows && rows.Any(r => r.Symbol == "GBPUSD"), "the Market Watch rows");
        grid.Focus();
        // Letters go in as text input to the focused grid; the assert expects G then b to land on
        // GBPUSD.
        window.KeyTextInput("G");
        window.KeyTextInput("b");
        Assert.Equal("GBPUSD", (grid.SelectedItem as MarketSymbol)?.Symbol);
        Press(window, Key.Enter);
        await Until(() => MdiChartService.Instance.GetActiveWindow() is { SymbolName: "GBPUSD", Content: GARVARIA.UI.Chart.StockChartView { Chart.Candles.Count: > 150 } }, "the GBPUSD chart");

        // The chart: tick volumes, zoom, scroll; F8 its options; Ctrl+W closes it.
        var view = (GARVARIA.UI.Chart.StockChartView)MdiChartService.Instance.GetActiveWindow()!.Content!;
        view.Chart.Focus();
        Press(window, Key.L, RawInputModifiers.Control);
        Assert.False(view.Chart.ShowTickVolumes);
        // visible is the number of candles in view, EndIndex − StartIndex; the Add key must shrink
        // it.
        var visible = view.Chart.Viewport.EndIndex - view.Chart.Viewport.StartIndex;
        Press(window, Key.Add);
        Assert.True(view.Chart.Viewport.EndIndex - view.Chart.Viewport.StartIndex < visible);
        Press(window, Key.NumPad5);
        Assert.Equal(100, visible = view.Chart.Viewport.EndIndex - view.Chart.Viewport.StartIndex); // the default zoom
        var end = view.Chart.Viewport.EndIndex;
        // Example: with 100 candles in view and end 500, Left moves EndIndex to 499 and PageUp to
        // 399.
        Press(window, Key.Left);
        Assert.Equal(end - 1, view.Chart.Viewport.EndIndex);
        Press(window, Key.PageUp);
        Assert.Equal(end - 1 - visible, view.Chart.Viewport.EndIndex);
        Press(window, Key.Home);
        Assert.Equal(0, view.Chart.Viewport.StartIndex);
        Press(window, Key.End);
        // End puts EndIndex at Candles.Count, so EndIndex counts one past the last shown candle.
        Assert.Equal(view.Chart.Candles.Count, view.Chart.Viewport.EndIndex);
        Press(window, Key.F8);
        await Until(() => OpenWindows.OfType<GARVARIA.UI.Chart.ChartOptionsWindow>().Any(), "the chart options");
        OpenWindows.OfType<GARVARIA.UI.Chart.ChartOptionsWindow>().Single().Close();
        // Ctrl+W closes the active chart, and since it is the only one, none remain.
        Press(window, Key.W, RawInputModifiers.Control);
        Assert.Empty(MdiChartService.Instance.GetMdiWindows());

        // The Journal: Ctrl+A selects every row, Ctrl+C copies them.
        panel.ActiveTab = TerminalTab.Journal;
        // A local function, so each poll looks the grid up again; it only counts once the Journal
        // tab has made it visible.
        DataGrid? Journal() => window.MainView.GetVisualDescendants().OfType<DataGrid>().FirstOrDefault(g => g.Name == "JournalGrid" && g.IsEffectivelyVisible);
        await Until(() => Rendered(Journal() != null), "the Journal tab");
        Journal()!.Focus();
        Press(window, Key.A, RawInputModifiers.Control);
        Press(window, Key.C, RawInputModifiers.Control);
        var copied = await window.Clipboard!.GetTextAsync();
        // Expects the text of the last entry in Journal.Entries among the copied rows.
        Assert.Contains(GARVARIA.Application.Journal.Journal.Entries.Last().Text, copied);

        // A dialog's Escape presses its cancel button.
        ClickMenu(window, "Risk Disclosure");
        var dialog = OpenWindows.OfType<GARVARIA.UI.TextDisclaimer.DisclaimerWindow>().Single();
        dialog.GetVisualDescendants().OfType<Button>().Single().Focus(); // the window's activation, which headless has not
        // Escape is sent to the dialog itself; the assert expects the window to be gone.
        dialog.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Empty(OpenWindows.OfType<GARVARIA.UI.TextDisclaimer.DisclaimerWindow>());
    }

    [AvaloniaFact]
    public async Task Workspace_SavedAtLogout_ComesBackForThatUserOnly()
    {
        await LoginAsync("demo", "demo123");
        // The demo user's id, kept for the cleanup in finally.
        var demoId = AuthenticationService.Instance.UserId!;
        var main = await ShowMainAsync();
        try
        {
            // The hot-key method toggles, so it is called only while Market Watch is shown.
            if (main.MainView.IsToolVisible("MarketWatch")) main.MainView.ToggleDockToolFromHotKey("MarketWatch");
            SavedAccountsNode(main).IsExpanded = true;
            ChartHelper.OpenChart("GBPUSD", new(2));
            await Until(() => MdiChartService.Instance.GetMdiWindows().Any(w => w.SymbolName == "GBPUSD"), "the GBPUSD chart");

            // Another user logs in after a logout: the default layout, no chart.
            App.SaveWorkspace();
            await BriveTraClientService.Instance.LogoutAsync();
            // Reset so ShowMainAsync waits for the next user's restore instead of passing straight
            // through on the old flag.
            App.WorkspaceRestoreCompleted = false;
            await LoginAsync("trader", "trader123");
            await ShowMainAsync();
            // The other user gets the default state: Market Watch shown, the node collapsed and no
            // charts.
            Assert.True(main.MainView.IsToolVisible("MarketWatch"));
            Assert.False(SavedAccountsNode(main).IsExpanded);
            Assert.Empty(MdiChartService.Instance.GetMdiWindows());

            // The first user again: the hidden tool, the expanded node and the chart come back.
            await BriveTraClientService.Instance.LogoutAsync();
            App.WorkspaceRestoreCompleted = false;
            await LoginAsync("demo", "demo123");
            await ShowMainAsync();
            Assert.False(main.MainView.IsToolVisible("MarketWatch"));
            Assert.True(main.MainView.IsToolVisible("Navigator"));
            // The node's expansion and the chart come back after the restore flag, so both are
            // polled.
            await Until(() => SavedAccountsNode(main).IsExpanded, "the Navigator's expanded node");
            await Until(() => Rendered(MdiChartService.Instance.GetMdiWindows().Any(w => w.SymbolName == "GBPUSD")), "the GBPUSD chart back");
            ClickMenu(main, "Reset Layout");
            // Reset Layout brings the left column back to its default three children, in this
            // order.
            Assert.Equal(["MarketWatchDock", "LeftTopSplitter", "NavigatorBottomDock"], Children(main, "LeftColumnDock"));
        }
        finally
        {
            // Runs even when an assert fails, so later demo logins start with no saved dock or
            // workspace state.
            var dockState = App.Services!.GetRequiredService<DockStatePersistenceService>();
            dockState.SetClientId(demoId);
            dockState.Delete();
            var workspace = App.Services!.GetRequiredService<WorkspacePersistenceService>();
            workspace.SetClientId(demoId);
            workspace.Delete();
        }
    }

    [AvaloniaFact]
    public async Task ResetLayout_RestoresTheDefaultDocksAndSizes()
    {
        await LoginAsync("demo", "demo123");
        var window = await ShowMainAsync();
        // This local Rendered hides the static helper inside the test. It returns the
        // ToolDockControl whose data context is the dock with the given id, so its Bounds can be
        // read.
        Control Rendered(string dockId) => window.MainView.GetVisualDescendants().OfType<ToolDockControl>().First(c => c.DataContext is IDock d && d.Id == dockId);
        (double Charts, double Bottom, double MarketWatch, double Navigator) Sizes()
        {
            // Tick and drain so the heights reflect the current layout.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return (Rendered("MdiDock").Bounds.Height, Rendered("BottomPane").Bounds.Height, Rendered("MarketWatchDock").Bounds.Height, Rendered("NavigatorBottomDock").Bounds.Height);
        }
        var initial = Sizes();

        // The split between the Charts row and the Trade Panel dragged up.
        var splitter = window.MainView.GetVisualDescendants().OfType<global::Dock.Controls.ProportionalStackPanel.ProportionalStackPanelSplitter>()
            .First(s => s.DataContext is IDockable { Id: "CenterBottomSplitter" });
        var from = splitter.TranslatePoint(new Point(splitter.Bounds.Width / 2, splitter.Bounds.Height / 2), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // Dragging up 170 px should grow the bottom pane by more than 100 px.
        window.MouseMove(from - new Point(0, 170));
        window.MouseUp(from - new Point(0, 170), MouseButton.Left);
        Assert.True(Sizes().Bottom > initial.Bottom + 100);
        // Toggles three tools away from their default visibility, so the reset has something to
        // put back.
        window.MainView.ToggleDockToolFromHotKey("Navigator");
        window.MainView.ToggleDockToolFromHotKey("MarketWatch");
        window.MainView.ToggleDockToolFromHotKey("JournalTool");

        ClickMenu(window, "Reset Layout");

        Assert.Equal(["MarketWatchDock", "LeftTopSplitter", "NavigatorBottomDock"], Children(window, "LeftColumnDock"));
        // The bottom pane's default tabs, in order.
        Assert.Equal(["Terminal", "HistoryTool", "JournalTool", "AlertsTool", "NewsTool", "MailboxTool"], Children(window, "BottomPane"));
        Assert.True(window.MainView.IsToolVisible("Navigator"));
        Assert.False(Find(Layout(window), "MarketWatchDock")!.IsEmpty);
        var reset = Sizes();
        // Heights must match the first measurement within one pixel, and the Market Watch and
        // Navigator docks must be equal to each other.
        Assert.Equal(initial.Charts, reset.Charts, 1.0);
        Assert.Equal(initial.Bottom, reset.Bottom, 1.0);
        Assert.Equal(reset.MarketWatch, reset.Navigator, 1.0);
    }

    [AvaloniaFact]
    public async Task TaskManager_ShowsTheSessionsAccountAndServer()
    {
        await LoginAsync("trader", "trader123");
        var window = await ShowMainAsync();

        ClickMenu(window, "TaskManager");
        await Until(() => OpenWindows.OfType<TaskManagerWindow>().Any(), "the task manager");
        var taskManager = OpenWindows.OfType<TaskManagerWindow>().Single();
        // Polled because the task manager fills in its fields after it opens.
        await Until(() => taskManager.FindControl<TextBlock>("DevAccountIdText")!.Text == "2001", "the account");
        Assert.StartsWith(Company, taskManager.FindControl<TextBlock>("DevServerText")!.Text);
        var grid = taskManager.FindControl<DataGrid>("DevAccountDeviceGrid")!;
        // Expects two rows for the trader login.
        await Until(() => grid.ItemsSource is IEnumerable<AccountDeviceInfo> rows && rows.Count() == 2, "the login's accounts");
    }
}
