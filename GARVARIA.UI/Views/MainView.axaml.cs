using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Views;

public partial class MainView : UserControl
{
    // When false, the full-screen restore overlay is skipped and workspace
    // restore happens silently in the background.
    private const bool SHOW_WORKSPACE_LOADING_OVERLAY = true;

    // AI panel column sizing tracked across visibility toggles:
    // - When collapsing, save the last user width so re-showing restores exactly.
    // - On first show, fall back to a comfortable default width.
    private const double AiPanelDefaultWidth = 380.0;
    public const double AiPanelMinWidth = 280.0;
    public const double AiPanelMaxWidth = 900.0;

    /// <summary>
    /// Shrinks + grows the AI panel column in lockstep with AiPanel.IsVisible.
    /// Column 2 of the host grid holds the panel.
    /// </summary>
    private void WireAiPanelColumnSizing(GARVARIA.UI.Views.ToolWindow.AiChatPanel aiPanel)
    {
        var host = this.FindControl<Grid>("AiPanelHostGrid");
        // Sizing needs the panel in column index 2. With fewer than three columns the column is
        // never resized.
        if (host == null || host.ColumnDefinitions.Count < 3) return;
        var col = host.ColumnDefinitions[2];

        // GetObservable also pushes the current IsVisible value when subscribed, so the column is
        // sized to match the panel straight away and not only on the next toggle.
        aiPanel.GetObservable(Visual.IsVisibleProperty).Subscribe(visible =>
        {
            if (visible)
            {
                // Min and Max are set before Width, so layout holds the restored width within
                // 280–900 px even if the remembered value lies outside that range.
                col.MinWidth = AiPanelMinWidth;
                col.MaxWidth = AiPanelMaxWidth;
                // _aiPanelLastWidth defaults to 0;
                // first show falls back to AiPanelDefaultWidth.
                var restored = _aiPanelLastWidth <= 0 ? AiPanelDefaultWidth : _aiPanelLastWidth;
                col.Width = new GridLength(restored, GridUnitType.Pixel);
            }
            else
            {
                // Capture the user's current width before collapsing so the
                // panel can be restored to exactly where they left it.
                if (col.Width.IsAbsolute && col.Width.Value > 0)
                {
                    _aiPanelLastWidth = col.Width.Value;
                }
                // Min and Max are cleared before the width is zeroed. Otherwise MinWidth 280 would
                // keep the column 280 px wide while the panel is hidden.
                col.MinWidth = 0;
                col.MaxWidth = double.PositiveInfinity;
                col.Width = new GridLength(0, GridUnitType.Pixel);
            }
        });
    }
    /// <summary>
    /// These caches are all keyed by the canonical Dock id from the switch in ToggleTool and
    /// ShowTool, not by the menu or hot-key id.
    /// </summary>
    private readonly Dictionary<string, Dock.Model.Core.IDockable> _toolCache;
    private readonly Dictionary<string, int> _toolIndexCache;
    private readonly Dictionary<string, Dock.Model.Core.IDock> _toolOwnerCache;
    private readonly Dictionary<string, Dock.Model.Core.IDockable> _toolSplitterCache;

    private readonly Dictionary<string, Dock.Model.Core.IDockable> _defaultDockableCache;
    private readonly Dictionary<string, Dock.Model.Core.IDock> _defaultDockOwnerCache;
    private readonly Dictionary<string, int> _defaultDockIndexCache;
    private readonly Dictionary<string, Dock.Model.Core.IDockable> _defaultDockSplitterCache;
    private readonly Dictionary<string, double> _defaultDockProportionCache;
    private bool _defaultDockLayoutCaptured;
    private bool _suppressTabActivation;

    private bool _symbolTabBarInitialized;
    private readonly Dictionary<string, Action> _symbolTabVmSubscriptions = new();

    private double _aiPanelLastWidth;

    private DockControl? _dockControlRef;
    private IDockState? _dockState;
    private IDockSerializer? _serializer;

    public MainView(
        ChartDataService chartdataService,
        SymbolsViewModel symbolsViewModel,
        DetailsViewModel detailsViewModel,
        TicksViewModel ticksViewModel,
        DataViewModel dataViewModel,
        StatusBarViewModel statusBarViewModel,
        JournalViewModel journalViewModel,
        ChartViewModel chartViewModel,
        ToolbarConfigurationViewModel toolbarViewModel,
        TradePanelViewModel tradePanelViewModel) : this()
    {
        // The parameterless constructor runs first through this(), then the view model built from
        // the injected services replaces any DataContext it set.
        DataContext = new MainViewModel(
            chartdataService,
            symbolsViewModel,
            detailsViewModel,
            ticksViewModel,
            dataViewModel,
            statusBarViewModel,
            journalViewModel,
            chartViewModel,
            toolbarViewModel,
            tradePanelViewModel);
    }

    private DockControl? GetDockControl()
    {
        if (_dockControlRef != null)
            return _dockControlRef;
        
        // Get DockControl from visual tree
        _dockControlRef = this.FindControl<DockControl>("DockControl");
        
        return _dockControlRef;
    }

    private void MainView_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            OnMainViewLoaded();

            SubscribeToSymbolEvents();

            // Loaded-priority work runs before the Background posts below. Those Background posts
            // run in the order they were queued, after the dock layout has been built.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                InitializeMdiChartService(0);
            }, Avalonia.Threading.DispatcherPriority.Loaded);

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                HideMdiDockHeader(0);
            }, Avalonia.Threading.DispatcherPriority.Background);

            SubscribeToAuthenticationEvent();

            SubscribeToViewMenuEvents();

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                InitializeToolCache();
            }, Avalonia.Threading.DispatcherPriority.Background);

            // Seed the DockPositionRegistry from the live layout so the show/toggle
            // actions can consult recorded panel positions.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var dockControlForRegistry = GetDockControl();
                if (dockControlForRegistry?.Layout != null)
                {
                    GARVARIA.UI.Helpers.DockPositionRegistry.Instance.InitializeFrom(dockControlForRegistry.Layout);
                }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
        }
    }

    private void InitializeToolCache()
    {
        try
        {
            var dockControl = GetDockControl();
            if (dockControl?.Layout != null)
            {
                CacheAllTools(dockControl.Layout);
            }
        }
        catch (Exception ex)
        {
        }
    }

    private void SubscribeToAuthenticationEvent()
    {
        // The user may already be authenticated before this view subscribes, in which
        // case OnLoginSucceeded has already fired. A plain event has no replay, so check
        // the current auth state first and restore immediately if already logged in.
        if (AuthenticationService.Instance.IsAuthenticated)
        {
            Console.WriteLine("[Restore] User already authenticated at MainView load - scheduling restore.");
            // This Background post is queued after HideMdiDockHeader but ahead of the tool-cache
            // and registry posts made later in MainView_Loaded. Same-priority posts run in order,
            // so the restore runs before those two.
            Dispatcher.UIThread.Post(async () => await RestoreWorkspaceAfterUIReady(),
                DispatcherPriority.Background);
        }

        Console.WriteLine("[Restore] Subscribing to AuthenticationService.OnLoginSucceeded.");
        AuthenticationService.Instance.OnLoginSucceeded += async _ =>
        {
            try
            {
                // An automated re-login keeps the current workspace, so restoring here would
                // overwrite the live layout.
                if (AuthenticationService.Instance.IsReLogging)
                {
                    Console.WriteLine(
                        "[Restore] Skipping restore — automated re-login, workspace already in memory.");
                    return;
                }
                Console.WriteLine("[Restore] OnLoginSucceeded fired - dispatching restore on UI thread.");
                // The event may be raised off the UI thread, and the restore touches the dock
                // layout, so it is marshalled and awaited there. Failures are caught and logged so
                // they don't escape the async void handler.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await RestoreWorkspaceAfterUIReady();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Restore] ❌ OnLoginSucceeded handler crashed: " + ex.Message);
                Console.WriteLine("   Stack: " + ex.StackTrace);
            }
        };
    }

    private void SubscribeToViewMenuEvents()
    {
        try
        {
            var mainMenu = this.GetVisualDescendants()
                .OfType<MainMenuView>()
                .FirstOrDefault();

            // If the menu is not in the visual tree yet, no menu events are wired. The hot-key
            // entry points below still reach ShowTool and ToggleTool directly.
            if (mainMenu == null)
            {
                return;
            }

            mainMenu.ShowToolRequested += (sender, toolId) =>
            {
                ShowTool(toolId);
            };

            mainMenu.ToggleToolRequested += (sender, toolId) =>
            {
                ToggleTool(toolId);
            };

        }
        catch (Exception ex)
        {
        }
    }

    public void ToggleDockToolFromHotKey(string toolId)
    {
        ToggleTool(toolId);
    }

    public void ShowDockToolFromHotKey(string toolId)
    {
        ShowTool(toolId);
    }

    /// <summary>
    /// Show the dock Trade tool, then switch the Trade panel to its own Trade tab.
    /// </summary>
    public void FocusTradePanelFromHotKey()
    {
        // The dock tool is shown before the tab is switched, so the Trade tab becomes active in a
        // panel that is already visible.
        ShowTool("Trade");
        if (DataContext is MainViewModel vm)
        {
            vm.TradePanelViewModel.ActiveTab = TerminalTab.Trade;
        }
    }

    private void ToggleTool(string toolId)
    {
        try
        {
            // "DataWindow" routes into the navigator's Telegram tab.
            if (toolId == "DataWindow")
            {
                ShowNavigatorTelegramTab();
                return;
            }

            var dockControl = GetDockControl();
            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                return;
            }

            // Map view-menu / hot-key tool id onto the canonical Dock.Id so the
            // lookup + cache keys + restore factory all agree. "News" and
            // "NewsTool" both resolve to NewsTool. Unknown ids fall through
            // to the caller-supplied id.
            string id = toolId switch
            {
                "Navigator"       => "Navigator",
                "MarketWatch"     => "MarketWatch",
                "MarketWatchDock" => "MarketWatchDock",
                "NavigatorDock"   => "NavigatorBottomDock",
                "TerminalPanel"   => "BottomPane",
                "Ticks"           => "Ticks",
                "Trade"           => "Terminal",
                "News"            => "NewsTool",
                "NewsTool"        => "NewsTool",
                "HistoryTool"     => "HistoryTool",
                "JournalTool"     => "JournalTool",
                "MailboxTool"     => "MailboxTool",
                "AlertsTool"      => "AlertsTool",
                _                 => toolId
            };

            // Find tool in layout by its real Dock.Id; the cache is only a
            // last-resort lookup fallback.
            var tool = FindDockableById(dockControl.Layout, id);

            // The cache is only used when the live layout no longer holds the tool, for example
            // after it was taken out of every dock.
            if (tool == null && _toolCache.TryGetValue(id, out var cachedTool))
            {
                tool = cachedTool;
            }

            if (tool != null)
            {
                // Also update cache with real Dock.Id
                if (!_toolCache.ContainsKey(id))
                {
                    _toolCache[id] = tool;
                }

                // Track owner
                var currentOwner = tool.Owner as IDock;
                // The owner is recorded only if missing. A hide always overwrites it with the
                // owner the tool is actually taken from.
                if (currentOwner != null && !_toolOwnerCache.ContainsKey(id))
                {
                    _toolOwnerCache[id] = currentOwner;
                }

                // Check if tool is visible
                if (IsDockableVisible(tool))
                {
                    // HIDE
                    var toolOwner = tool.Owner as IDock;
                    if (toolOwner != null && toolOwner.VisibleDockables != null)
                    {
                        var currentIndex = toolOwner.VisibleDockables.IndexOf(tool);
                        _toolIndexCache[id] = currentIndex;
                        _toolOwnerCache[id] = toolOwner;

                        IDockable? splitter = null;
                        if (currentIndex > 0 && toolOwner.VisibleDockables[currentIndex - 1] is ProportionalDockSplitter)
                        {
                            splitter = toolOwner.VisibleDockables[currentIndex - 1];
                            // Removing the tool before its splitter keeps currentIndex - 1 valid.
                            // If the splitter at 2 went first, the tool would slide from 3 to 2,
                            // and RemoveAt(3) would hit the wrong item or run past the end.
                            toolOwner.VisibleDockables.RemoveAt(currentIndex); // Remove tool first (higher index)
                            toolOwner.VisibleDockables.RemoveAt(currentIndex - 1); // Remove splitter
                        }
                        else
                        {
                            toolOwner.VisibleDockables.RemoveAt(currentIndex);
                        }

                        // Null is stored on purpose when no splitter came before the tool. On
                        // show, a null entry lets a fresh splitter be made if the owner still has
                        // other children.
                        _toolSplitterCache[id] = splitter;

                        // Collapse the emptied zone(s) beneath the hidden tool so no
                        // empty dock host remains in the layout.
                        if (dockControl.Factory is HidingDockFactory hidingFactory)
                        {
                            // The emptied owner is passed up so docks left empty by this removal
                            // are collapsed rather than shown as blank zones.
                            hidingFactory.CollapseEmptyAncestors(toolOwner);
                        }

                        // Hiding a bottom-pane tool also pulls the Trade panel back to its
                        // Trade tab if that tool's tab was the active one.
                        SyncTradePanelTabOnHide(id);
                    }
                }

                // SHOW the tool - try to restore to its original position first
                else
                {
                    // Priority 1: Restore from the factory's saved state.
                    if (HidingDockFactory.HasSavedState(id)
                        && HidingDockFactory.RestoreFromSavedState(id, tool))
                    {
                        dockControl.Factory.SetActiveDockable(tool);
                        if (tool is ToolDock savedToolDock)
                        {
                            ActivateToolDockChild(dockControl.Factory, savedToolDock);
                        }
                        return;
                    }

                    bool restored = false;

                    try
                    {
                        // Priority 2: Try DockFactory.RestoreDockable (uses Owner or Placeholders)
                        dockControl.Factory.RestoreDockable(tool);
                        // RestoreDockable can finish without the tool showing, so success is
                        // judged by visibility and not by the call returning.
                        if (IsDockableVisible(tool))
                        {
                            dockControl.Factory.SetActiveDockable(tool);
                            if (tool is ToolDock toolDock) ActivateToolDockChild(dockControl.Factory, toolDock);
                            restored = true;
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Priority 3: If restore failed, insert at cached position
                    if (!restored)
                    {
                        if (_toolOwnerCache.TryGetValue(id, out var cachedOwner) && cachedOwner.VisibleDockables != null)
                        {
                            var dock = cachedOwner as IDockable;
                            // If an ancestor of the cached owner can't be made visible, the whole
                            // show is dropped here, and Priority 4 (PinDockable) is skipped too.
                            if (dock != null && !HidingDockFactory.EnsureAncestorVisible(dock))
                            {
                                return;
                            }

                            if (!cachedOwner.VisibleDockables.Contains(tool))
                            {
                                // With no recorded index the tool is appended at the end of the
                                // owner.
                                var insertIndex = _toolIndexCache.TryGetValue(id, out var idx)
                                    ? idx
                                    : cachedOwner.VisibleDockables.Count;

                                IDockable? splitter;
                                _toolSplitterCache.TryGetValue(id, out splitter);
                                bool splitterInOwner = splitter != null
                                    && cachedOwner.VisibleDockables.Contains(splitter);

                                if (splitter != null && !splitterInOwner)
                                {
                                    // The saved splitter goes back just before the tool's old
                                    // slot, clamped to the current count. Example: the tool was at
                                    // 3 with its splitter at 2, and the owner now holds 2 items,
                                    // so the splitter goes to Min(2, 2) = 2 and the tool to 3.
                                    int splitterIndex = Math.Min(
                                        Math.Max(0, insertIndex - 1),
                                        cachedOwner.VisibleDockables.Count);
                                    cachedOwner.VisibleDockables.Insert(splitterIndex, splitter);
                                    cachedOwner.VisibleDockables.Insert(
                                        Math.Min(splitterIndex + 1, cachedOwner.VisibleDockables.Count),
                                        tool);
                                }
                                else if (cachedOwner is Dock.Model.Controls.IProportionalDock && cachedOwner.VisibleDockables.Count > 0 && !splitterInOwner)
                                {
                                    // Without a saved splitter, a new one is placed at insertIndex
                                    // with the tool right after it (in a proportional dock only: a
                                    // tool dock's tabs take no splitter). It is cached so the next hide
                                    // takes it out with the tool. Example: an owner with 1 child
                                    // and no saved index gives insertIndex 1, the splitter at 1
                                    // and the tool at 2.
                                    var newSplitter = new ProportionalDockSplitter();
                                    int sIndex = Math.Min(insertIndex, cachedOwner.VisibleDockables.Count);
                                    cachedOwner.VisibleDockables.Insert(sIndex, newSplitter);
                                    cachedOwner.VisibleDockables.Insert(sIndex + 1, tool);
                                    _toolSplitterCache[id] = newSplitter;
                                }
                                else
                                {
                                    // This covers an owner that is empty or already holds the
                                    // saved splitter: only the tool goes in, so two splitters
                                    // never sit side by side.
                                    cachedOwner.VisibleDockables.Insert(
                                        Math.Min(insertIndex, cachedOwner.VisibleDockables.Count),
                                        tool);
                                }
                            }

                            dockControl.Factory.SetActiveDockable(tool);
                            if (tool is ToolDock toolDock) ActivateToolDockChild(dockControl.Factory, toolDock);
                            restored = true;
                        }
                    }

                    // Priority 4: Last resort - try PinDockable
                    if (!restored)
                    {
                        dockControl.Factory.PinDockable(tool);
                        dockControl.Factory.SetActiveDockable(tool);
                        if (tool is ToolDock toolDock) ActivateToolDockChild(dockControl.Factory, toolDock);
                    }
                }
            }
            else
            {
                // Fallback: Tool not found in layout, try PinDockable
                CacheAllTools(dockControl.Layout);
                
                // After caching, try to find the tool again
                if (_toolCache.TryGetValue(id, out var foundTool))
                {
                    // Try to restore using cached owner/position
                    if (_toolOwnerCache.TryGetValue(id, out var cachedOwner))
                    {
                        if (cachedOwner.VisibleDockables != null)
                        {
                            if (!cachedOwner.VisibleDockables.Contains(foundTool))
                            {
                                // This path appends at the end without a splitter, because no
                                // index or splitter is known for a tool only just found by the
                                // cache rebuild.
                                cachedOwner.VisibleDockables.Add(foundTool);
                            }
                            dockControl.Factory.SetActiveDockable(foundTool);
                        }
                        else
                        {
                            dockControl.Factory.PinDockable(foundTool);
                            dockControl.Factory.SetActiveDockable(foundTool);
                        }
                    }
                    else
                    {
                        dockControl.Factory.PinDockable(foundTool);
                        dockControl.Factory.SetActiveDockable(foundTool);
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// When a bottom-pane tool is hidden, check whether the Trade panel's active tab is bound
    /// to the same tool — if so reset it to Trade itself, so the next open doesn't land on a
    /// tab whose tool is no longer visible.
    /// </summary>
    private void SyncTradePanelTabOnHide(string dockToolId)
    {
        try
        {
            // Only these bottom-pane tools have a Trade panel tab. Any other id leaves the active
            // tab alone.
            TerminalTab? hiddenTabId = dockToolId switch
            {
                "HistoryTool" => TerminalTab.History,
                "JournalTool" => TerminalTab.Journal,
                "NewsTool" => TerminalTab.News,
                "AlertsTool" => TerminalTab.Alerts,
                "MailboxTool" => TerminalTab.Mailbox,
                _ => null
            };
            if (hiddenTabId is null) return;

            if (DataContext is not MainViewModel vm) return;
            var trade = vm.TradePanelViewModel;
            if (trade.ActiveTab == hiddenTabId.Value)
            {
                trade.ActiveTab = TerminalTab.Trade;
            }
        }
        catch (Exception ex)
        {
        }
    }

    private void ShowTool(string toolId)
    {
        try
        {
            // "Chats" routes into the navigator's Chat Support tab.
            if (toolId == "Chats")
            {
                ShowNavigatorChatSupportTab();
                return;
            }

            // "DataWindow" routes into the navigator's Telegram tab.
            if (toolId == "DataWindow")
            {
                ShowNavigatorTelegramTab();
                return;
            }

            var dockControl = GetDockControl();
            if (dockControl?.Factory == null || dockControl.Layout == null)
            {
                return;
            }

            // Map view-menu tool id onto the canonical tool Id.
            string id = toolId switch
            {
                "Navigator"       => "Navigator",
                "MarketWatch"     => "MarketWatch",
                "MarketWatchDock" => "MarketWatchDock",
                "NavigatorDock"   => "NavigatorBottomDock",
                "TerminalPanel"   => "BottomPane",
                "Ticks"           => "Ticks",
                "Trade"           => "Terminal",
                "News"            => "NewsTool",
                "NewsTool"        => "NewsTool",
                "HistoryTool"     => "HistoryTool",
                "JournalTool"     => "JournalTool",
                "MailboxTool"     => "MailboxTool",
                "AlertsTool"      => "AlertsTool",
                _                 => toolId
            };

            var tool = FindDockableById(dockControl.Layout, id);

            // FALLBACK: Try to find in cache
            if (tool == null && _toolCache.TryGetValue(id, out var cachedTool))
            {
                tool = cachedTool;
            }

            // If still not found, rebuild the cache from the layout
            if (tool == null)
            {
                // This is a last attempt before giving up: rescanning the layout can pick up tools
                // added since the cache was last built.
                CacheAllTools(dockControl.Layout);
                _toolCache.TryGetValue(id, out tool);
            }

            // If still not found, do nothing (caller intended to show an existing tool)
            if (tool == null)
            {
                return;
            }

            // Update cache with real Dock.Id
            if (!_toolCache.ContainsKey(id))
            {
                _toolCache[id] = tool;
            }

            // Track current owner
            var currentOwner = tool.Owner as IDock;
            if (currentOwner != null && !_toolOwnerCache.ContainsKey(id))
            {
                _toolOwnerCache[id] = currentOwner;
            }

            // If tool is already visible, just activate it
            if (IsDockableVisible(tool))
            {
                dockControl.Factory.SetActiveDockable(tool);
                if (tool is ToolDock showFastToolDock) ActivateToolDockChild(dockControl.Factory, showFastToolDock);
                return;
            }

            // Make sure the tool's owner is visible before restoring the tool itself.
            if (tool is not ToolDock)
            {
                var owner = tool.Owner;
                if (owner != null && !IsDockableVisible(owner))
                {
                    // An owner without an Id is restored under an empty key.
                    string ownerTitle = owner.Id ?? string.Empty;
                    RestoreDockableToOwner(ownerTitle, owner);
                }
            }

            // Restore the tool into its owner and activate it.
            RestoreDockableToOwner(id, tool);
            dockControl.Factory.SetActiveDockable(tool);
            if (tool is ToolDock showToolToolDock) ActivateToolDockChild(dockControl.Factory, showToolToolDock);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Activates the ToolDock's active child, or else its first non-splitter child, so focus
    /// lands on the tool inside the zone rather than on the zone itself.
    /// </summary>
    private static void ActivateToolDockChild(Dock.Model.Core.IFactory factory, Dock.Model.Avalonia.Controls.ToolDock toolDock)
    {
        // The zone's current active child wins. Otherwise the first real tool is chosen, and
        // splitters are skipped because they can't take focus.
        var child = toolDock.ActiveDockable
                    ?? toolDock.VisibleDockables?.FirstOrDefault(d => d is not ProportionalDockSplitter);
        if (child is not null) factory.SetActiveDockable(child);
    }

    /// <summary>
    /// Show the Navigator dock and switch to its Chat Support tab
    /// </summary>
    private void ShowNavigatorChatSupportTab()
    {
        try
        {
            // First show the Navigator dock (auto-activates via ShowTool)
            ShowTool("NavigatorDock");
            ShowTool("Navigator");
            
            // Then switch to Chat Support tab via Navigator
            Avalonia.Threading.Dispatcher.UIThread.Post(() => 
            {
                ActivateNavigatorChatSupportTab();
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Switch the Navigator to its Chat Support tab.
    /// </summary>
    private void ActivateNavigatorChatSupportTab()
    {
        try
        {
            // The first Navigator in the tree is used. If none is attached yet, nothing happens.
            var nav = this.GetVisualDescendants().OfType<Navigator>().FirstOrDefault();
            nav?.ActivateChatSupportTab();
        }
        catch (Exception ex)
        {
        }
    }
    
    /// <summary>
    /// Show the Navigator dock and switch it to its Telegram tab
    /// </summary>
    private void ShowNavigatorTelegramTab()
    {
        try
        {
            ShowTool("NavigatorDock");
            ShowTool("Navigator");
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ActivateNavigatorTelegramTab();
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
        }
    }

    private void ActivateNavigatorTelegramTab()
    {
        try
        {
            var nav = this.GetVisualDescendants().OfType<Navigator>().FirstOrDefault();
            nav?.ActivateTelegramTab();
        }
        catch (Exception ex)
        {
        }
    }

}
