using Avalonia.Controls;
using Avalonia.Controls.Recycling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.DTOs;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

public partial class MainView
{
    /// <summary>Folder of the saved dock layouts.</summary>
    private static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.AppDataFolder, "Layout");

    /// <summary>The layout as the program first built it.</summary>
    private static string InitialLayoutPath => Path.Combine(ConfigDirectory, "initial-layout.json");

    /// <summary>The user's own layout; a reset deletes it.</summary>
    private static string UserLayoutPath => Path.Combine(ConfigDirectory, "user-layout.json");

    /// <summary>Tools that can't be closed and always count as visible.</summary>
    private static readonly HashSet<string> AlwaysPinnedPanelIds = new() { "TradeWindow", "Terminal" };

    /// <summary>The order a layout reset puts the docks and tools back in.</summary>
    private static readonly string[] DefaultDockableRestoreOrder =
    {
        "LeftColumnDock", "MarketWatchDock", "MarketWatch", "NavigatorBottomDock", "Navigator",
        "MdiDock", "TradeWindow", "BottomPane", "Terminal", "HistoryTool", "JournalTool", "AlertsTool", "NewsTool", "MailboxTool"
    };

    /// <summary>The proportions of the default layout (MainView.axaml).</summary>
    private static readonly Dictionary<string, double> DefaultDockProportions = new()
    {
        ["ChartsRowDock"] = .7,
        ["LeftColumnDock"] = .05,
        ["MarketWatchDock"] = .2,
        ["NavigatorBottomDock"] = .2,
        ["MdiDock"] = .3,
        ["BottomPane"] = .3
    };

    public MainView()
    {
        InitializeComponent();
        _toolCache = new();
        _toolIndexCache = new();
        _toolOwnerCache = new();
        _toolSplitterCache = new();
        _defaultDockableCache = new();
        _defaultDockOwnerCache = new();
        _defaultDockIndexCache = new();
        _defaultDockSplitterCache = new();
        _defaultDockProportionCache = new();

        // Each tool keeps its view: a hidden tool shown again (or a tab shown again) gets the same control back,
        // not a new one built from its content template beside the old one still bound to the view models.
        var recycling = new ToolViewRecycling();
        foreach (var tool in Tools(Root))
            ControlRecyclingDataTemplate.SetControlRecycling(tool, recycling);
        InitTrace();
        WireAiPanelColumnSizing(AiChatPanel);
        AiChatPanelService.Instance.Register(AiChatPanel);
        // The default layout is captured before the workspace restore (posted by MainView_Loaded) changes it.
        Loaded += (_, _) => Dispatcher.UIThread.Post(InitializeDockState, DispatcherPriority.Background);
        Loaded += MainView_Loaded;
    }

    private static IEnumerable<Dock.Model.Avalonia.Controls.Tool> Tools(Dock.Model.Core.IDockable? dockable)
        => dockable switch
        {
            Dock.Model.Avalonia.Controls.Tool tool => new[] { tool },
            Dock.Model.Core.IDock { VisibleDockables: { } children } => children.SelectMany(Tools),
            _ => Enumerable.Empty<Dock.Model.Avalonia.Controls.Tool>()
        };

    /// <summary>
    /// Closes every chart, collapses the Navigator's nodes and puts the default layout back (a logout: the next login
    /// restores its own workspace).
    /// </summary>
    public void ClearWorkspace()
    {
        var navigator = this.GetVisualDescendants().OfType<Navigator>().FirstOrDefault();
        Collapse(navigator?.NavigatorTreeView.Items.OfType<TreeViewItem>());
        CloseAllChartsForInterfaceReset();
        ClearSymbolTabBar();
        ResetDockLayout();

        static void Collapse(IEnumerable<TreeViewItem>? items)
        {
            foreach (var item in items ?? Enumerable.Empty<TreeViewItem>())
            {
                item.IsExpanded = false;
                Collapse(item.Items.OfType<TreeViewItem>());
            }
        }
    }

    private void DumpVisualTreeFull(Control? control, int depth, int maxDepth)
    {
        if (control == null || depth > maxDepth) return;
        Console.WriteLine($"{new string(' ', depth * 2)}{control.GetType().Name} {control.Name}");
        foreach (var child in control.GetVisualChildren().OfType<Control>())
            DumpVisualTreeFull(child, depth + 1, maxDepth);
    }

    private static void InitializeWelcomeView(MdiHost mdiHost) => WelcomeViewService.Instance.Attach(mdiHost);

    /// <summary>One tab per open chart window, in the host's order.</summary>
    private static List<SymbolTabItem> BuildSymbolTabSnapshot()
        => MdiChartService.Instance.GetMdiWindows()
            .Select(w => new SymbolTabItem { ChartId = w.ChartId, DisplayName = w.SymbolName, Timeframe = w.Timeframe })
            .ToList();

    private void OnSymbolTabSelected(object? sender, SymbolTabItem tab)
    {
        if (_suppressTabActivation) return;
        MdiChartService.Instance.FindWindowByChartId(tab.ChartId)?.BringToFront();
    }

    private void OnSymbolTabCloseRequested(object? sender, SymbolTabItem tab)
        => MdiChartService.Instance.FindWindowByChartId(tab.ChartId)?.RequestClose();

    /// <summary>
    /// Saves the open chart windows (MDI, in their z-order, and the active one; the detached ones) for the user
    /// logged in now, through the workspace service, for the restore after that user's next login.
    /// </summary>
    private static void SaveChartWorkspace(string? clientId)
    {
        var workspaceService = App.Services?.GetService<WorkspacePersistenceService>();
        if (workspaceService == null || string.IsNullOrEmpty(clientId)) return;
        workspaceService.SetClientId(clientId);

        var charts = MdiChartService.Instance;
        var state = new WorkspaceStateDto
        {
            MdiWindows = charts.GetMdiWindows().OrderBy(w => w.ZIndex).Select((w, order) => new MdiWindowStateDto
            {
                ChartId = w.ChartId, SymbolName = w.SymbolName, SymbolId = w.SymbolId.Value, Timeframe = w.Timeframe, DisplayOrder = order
            }).ToList(),
            DetachedWindows = charts.GetDetachedWindows().Select(w => new DetachedWindowStateDto
            {
                ChartId = w.ChartId, SymbolName = w.SymbolName, SymbolId = w.SymbolId.Value, Timeframe = w.Timeframe
            }).ToList(),
            ActiveMdiWindowId = charts.GetActiveWindow()?.ChartId
        };
        workspaceService.SaveWorkspaceAsync(state);
    }

    private static Action? AttachChartTabVmListener(SymbolTabItem tab, ChartTabViewModel chartTabVm)
    {
        Action<int> handler = newPeriod => Dispatcher.UIThread.Post(() => tab.Timeframe = newPeriod);
        chartTabVm.OnTimeframeChanged += handler;
        return () => chartTabVm.OnTimeframeChanged -= handler;
    }
}
