/*
 * Resets the main window's dock layout, toolbar, symbol list and open charts to their defaults. It
 * also connects the chart MDI host and the symbol tab bar once they appear in the visual tree.
 * ResetInterfaceAsync drives the full reset and ends by calling ResetDockLayout on the UI thread.
 * ResetDockLayout depends on the per-Id snapshots taken by CaptureDefaultDockLayout (owner, index,
 * preceding splitter, proportion) to put each dockable back where it started.
 * InitializeMdiChartService keeps retrying until an MdiHost exists, then CompleteMdiInitialization
 * subscribes the tab bar to ChartTabService and MdiChartService events. From then on, tabs,
 * selection and timeframe labels follow the open charts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.Application.Journal;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Journal;
using Avalonia.VisualTree;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Avalonia;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Steps run in a fixed order: cache tools, close floating windows, move default dockables
        /// back, apply proportions, InitLayout, resync the registry, drop saved hidden state and
        /// session caches, re-cache, save, then delete the user layout file. Every exception is
        /// swallowed, so a failure partway leaves the tree as far as it got, with no error
        /// reported.
        /// </summary>
        public void ResetDockLayout()
        {
            try
            {
                var dockControl = GetDockControl();
                // With no factory or no layout there is nothing to rebuild, so the reset is a
                // no-op.
                if (dockControl?.Factory == null || dockControl.Layout == null)
                {
                    return;
                }

                var root = dockControl.Layout as IDock;
                if (root == null)
                {
                    return;
                }

                // Runs while floating windows are still open, so the caches consulted by
                // ResolveDockableForReset are filled from the whole tree before those windows are
                // closed.
                CacheAllTools(root);
                if (root is IRootDock rootDock && rootDock.Windows != null)
                {
                    // ToList copies the window list first, so closing a window's layout does not
                    // disturb the enumeration even if it changes rootDock.Windows.
                    foreach (var window in rootDock.Windows.ToList())
                    {
                        var windowLayout = window.Layout;
                        if (windowLayout != null)
                        {
                            dockControl.Factory.CloseDockable(windowLayout);
                        }
                    }
                }

                // Proportions are set only after the dockables are back in their owners.
                // InitLayout runs after both, so the factory initialises the rebuilt tree rather
                // than the old one.
                RestoreDefaultDockables(root, dockControl.Factory);
                ApplyDefaultDockProportions(root);
                dockControl.Factory.InitLayout(root);

                // The registry is resynced and the four tool caches are emptied and rebuilt from
                // the reset tree. Later lookups then see default positions instead of the ones
                // held before the reset.
                GARVARIA.UI.Helpers.DockPositionRegistry.Instance.Resync(root);
                HidingDockFactory.ClearSavedState();
                _toolCache.Clear();
                _toolOwnerCache.Clear();
                _toolIndexCache.Clear();
                _toolSplitterCache.Clear();
                CacheAllTools(root);

                // The reset tree is saved through _dockState when one exists, and the file at
                // UserLayoutPath is removed, so no earlier user layout remains on disk.
                if (_dockState != null)
                {
                    _dockState.Save(root);
                }

                if (File.Exists(UserLayoutPath))
                {
                    File.Delete(UserLayoutPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every move and activation here happens inside the registry's Suspend scope, which ends
        /// when the using block disposes it. Each id in DefaultDockableRestoreOrder is resolved and
        /// reinserted in list order, and a visible ToolDock also gets a child activated. Ids that
        /// resolve to nothing are skipped.
        /// </summary>
        private void RestoreDefaultDockables(IDockable root, IFactory factory)
        {
            using (GARVARIA.UI.Helpers.DockPositionRegistry.Instance.Suspend())
            {
                foreach (var id in DefaultDockableRestoreOrder)
                {
                    var dockable = ResolveDockableForReset(root, id);
                    if (dockable != null)
                    {
                        RestoreDockableToDefaultOwner(id, dockable);
                        if (dockable is ToolDock defaultToolDock && IsDockableVisible(defaultToolDock))
                        {
                            ActivateToolDockChild(factory, defaultToolDock);
                        }
                    }
                }

                // These three dockables are activated after all moves are done, in this order.
                // Each one is activated only if it resolves and is visible.
                ActivateDefaultDockable(root, factory, "MarketWatch");
                ActivateDefaultDockable(root, factory, "Navigator");
                ActivateDefaultDockable(root, factory, "Terminal");
            }
        }

        /// <summary>
        /// Lookup order is the live tree, then _toolCache, then the default snapshot taken by
        /// CaptureDefaultDockLayout, then the registry. This lets a dockable that was closed or
        /// hidden still be found. The result is null only when all four miss.
        /// </summary>
        private IDockable ResolveDockableForReset(IDockable root, string id)
        {
            return FindDockableById(root, id)
                ?? (_toolCache.TryGetValue(id, out var cachedTool) ? cachedTool : null)
                ?? (_defaultDockableCache.TryGetValue(id, out var cachedDefault) ? cachedDefault : null)
                ?? GARVARIA.UI.Helpers.DockPositionRegistry.Instance.GetDockable(id);
        }

        /// <summary>
        /// A dockable that is missing or hidden is skipped silently, so the reset never forces it
        /// into view.
        /// </summary>
        private void ActivateDefaultDockable(IDockable root, IFactory factory, string id)
        {
            var dockable = ResolveDockableForReset(root, id);
            if (dockable != null && IsDockableVisible(dockable))
            {
                factory.SetActiveDockable(dockable);
            }
        }

        /// <summary>
        /// Two passes run. The first sets Proportion on each resolved IDock listed in
        /// DefaultDockProportions; ids that don't resolve to an IDock are skipped. The second
        /// pushes the same values onto the rendered panes.
        /// </summary>
        private void ApplyDefaultDockProportions(IDockable root)
        {
            foreach (var (id, proportion) in DefaultDockProportions)
            {
                if (ResolveDockableForReset(root, id) is IDock dock)
                {
                    dock.Proportion = proportion;
                }
            }

            // A splitter drag unbinds the rendered panes' proportions from their docks, so the panes get them too,
            // once the layout has put the restored docks' panes back in the tree.
            var dockControl = GetDockControl();
            dockControl?.UpdateLayout();
            // If no dock control is found, the empty collection skips the pane pass.
            foreach (var pane in dockControl?.GetVisualDescendants().OfType<Control>() ?? [])
            {
                // Only direct children of a ProportionalStackPanel are changed, and only when
                // their DataContext is an IDock with a non-null Id that has an entry in
                // DefaultDockProportions. For example, a pane bound to a dock whose entry is 0.3
                // gets an attached proportion of 0.3, even if an earlier splitter drag moved it.
                if (pane.GetVisualParent() is Dock.Controls.ProportionalStackPanel.ProportionalStackPanel
                    && pane.DataContext is IDock { Id: { } paneId } && DefaultDockProportions.TryGetValue(paneId, out var paneProportion))
                {
                    Dock.Controls.ProportionalStackPanel.ProportionalStackPanel.SetProportion(pane, paneProportion);
                }
            }
        }

        /// <summary>
        /// Captures at most once per view. A null root returns without setting the flag, so a later
        /// call with a real root still captures.
        /// </summary>
        private void CaptureDefaultDockLayout(IDockable root)
        {
            if (_defaultDockLayoutCaptured || root == null)
            {
                return;
            }

            CaptureDefaultDockLayoutRecursive(root);
            _defaultDockLayoutCaptured = true;
        }

        /// <summary>
        /// Walks the tree depth-first and records, per Id, the dockable, its proportion, its owner,
        /// its index in the owner's VisibleDockables and the splitter just before it. For owner [A,
        /// S, B], where S is a splitter, B gets index 2 and splitter S, while A gets index 0 and
        /// splitter null. A dockable without an Id is not recorded, but its children still are. A
        /// repeated Id keeps the last one visited.
        /// </summary>
        private void CaptureDefaultDockLayoutRecursive(IDockable dockable)
        {
            if (!string.IsNullOrEmpty(dockable.Id))
            {
                _defaultDockableCache[dockable.Id] = dockable;
                _defaultDockProportionCache[dockable.Id] = dockable.Proportion;
                // Owner, index and splitter are stored only when the owner actually lists the
                // dockable. Otherwise only the dockable and its proportion are kept, and a restore
                // later uses the fallback path.
                if (dockable.Owner is IDock owner && owner.VisibleDockables != null)
                {
                    var index = owner.VisibleDockables.IndexOf(dockable);
                    if (index >= 0)
                    {
                        _defaultDockOwnerCache[dockable.Id] = owner;
                        _defaultDockIndexCache[dockable.Id] = index;
                        _defaultDockSplitterCache[dockable.Id] = index > 0 && owner.VisibleDockables[index - 1] is IProportionalDockSplitter
                            ? owner.VisibleDockables[index - 1]
                            : null;
                    }
                }
            }

            if (dockable is IDock dock && dock.VisibleDockables != null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    CaptureDefaultDockLayoutRecursive(child);
                }
            }

            // Floating window layouts are walked too, so dockables that start out in a window also
            // get default entries.
            if (dockable is IRootDock rootDock && rootDock.Windows != null)
            {
                foreach (var window in rootDock.Windows)
                {
                    if (window is IDock windowLayout)
                    {
                        CaptureDefaultDockLayoutRecursive(windowLayout);
                    }
                }
            }
        }

        /// <summary>
        /// Without a captured owner, this falls back to RestoreDockableToOwner. Otherwise it makes
        /// the owner's ancestors visible and detaches the dockable and its captured splitter from
        /// wherever they are now. It then restores the proportion and reinserts both at the
        /// captured position, clamped to the owner's current size.
        /// </summary>
        private void RestoreDockableToDefaultOwner(string id, IDockable dockable)
        {
            if (!_defaultDockOwnerCache.TryGetValue(id, out var defaultOwner) || defaultOwner.VisibleDockables == null)
            {
                RestoreDockableToOwner(id, dockable);
                return;
            }

            HidingDockFactory.EnsureAncestorVisible(defaultOwner);
            // If no index was captured, the dockable is appended at the end of the owner's list.
            var defaultIndex = _defaultDockIndexCache.TryGetValue(id, out var cachedIndex)
                ? cachedIndex
                : defaultOwner.VisibleDockables.Count;
            var defaultSplitter = _defaultDockSplitterCache.TryGetValue(id, out var cachedSplitter)
                ? cachedSplitter
                : null;

            // The captured splitter is passed as preserved, so the first removal does not drop it
            // as a neighbour. It is then removed from its own current owner separately, so it can
            // be reinserted next to the dockable.
            RemoveDockableFromVisibleOwner(dockable, defaultSplitter);
            if (defaultSplitter != null)
            {
                RemoveDockableFromVisibleOwner(defaultSplitter, null);
            }

            // A cached proportion of zero or less is ignored, and the dockable keeps its current
            // value.
            if (_defaultDockProportionCache.TryGetValue(id, out var proportion) && proportion > 0)
            {
                dockable.Proportion = proportion;
            }

            if (defaultSplitter != null)
            {
                // The splitter goes one slot before the captured index and the dockable directly
                // after it, both clamped to the list. For a captured index of 2 with the owner now
                // holding [A], the splitter lands at min(1, 1) = 1 and the dockable at min(2, 2) =
                // 2, giving [A, S, B]. The Contains checks leave any entry already present where
                // it is.
                var splitterIndex = Math.Max(0, Math.Min(defaultIndex - 1, defaultOwner.VisibleDockables.Count));
                if (!defaultOwner.VisibleDockables.Contains(defaultSplitter))
                {
                    defaultOwner.VisibleDockables.Insert(splitterIndex, defaultSplitter);
                }

                var dockableIndex = Math.Min(splitterIndex + 1, defaultOwner.VisibleDockables.Count);
                if (!defaultOwner.VisibleDockables.Contains(dockable))
                {
                    defaultOwner.VisibleDockables.Insert(dockableIndex, dockable);
                }
            }
            else
            {
                // For a captured index of 0, the dockable is inserted first. An index beyond the
                // list is clamped to the end.
                var dockableIndex = Math.Max(0, Math.Min(defaultIndex, defaultOwner.VisibleDockables.Count));
                if (!defaultOwner.VisibleDockables.Contains(dockable))
                {
                    defaultOwner.VisibleDockables.Insert(dockableIndex, dockable);
                }
            }
        }

        /// <summary>
        /// Removes the dockable plus one adjacent splitter, preferring the one before it, so no two
        /// splitters end up side by side. From [A, S1, B, S2, C], removing B leaves [A, S2, C]. If
        /// S1 is preserved, the next splitter goes instead, leaving [A, S1, C]. It does nothing
        /// when the owner is not an IDock or does not list the dockable.
        /// </summary>
        private static void RemoveDockableFromVisibleOwner(IDockable dockable, IDockable? preservedSplitter)
        {
            if (dockable.Owner is not IDock owner || owner.VisibleDockables == null)
            {
                return;
            }

            var index = owner.VisibleDockables.IndexOf(dockable);
            if (index < 0)
            {
                return;
            }

            owner.VisibleDockables.RemoveAt(index);
            if (index > 0
                && index - 1 < owner.VisibleDockables.Count
                && owner.VisibleDockables[index - 1] is IProportionalDockSplitter previousSplitter
                && previousSplitter != preservedSplitter)
            {
                owner.VisibleDockables.RemoveAt(index - 1);
            }
            else if (index < owner.VisibleDockables.Count
                && owner.VisibleDockables[index] is IProportionalDockSplitter nextSplitter
                && nextSplitter != preservedSplitter)
            {
                owner.VisibleDockables.RemoveAt(index);
            }
        }

        /// <summary>
        /// App.SuppressShutdownPersistence stays true for the whole reset and is put back to its
        /// earlier value in finally, even if a step throws.
        /// </summary>
        public async Task ResetInterfaceAsync()
        {
            var previousSuppressShutdownPersistence = App.SuppressShutdownPersistence;
            App.SuppressShutdownPersistence = true;
            try
            {
                // Charts are closed and the tab bar cleared on the UI thread before persisted
                // state is deleted.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    CloseAllChartsForInterfaceReset();
                    ClearSymbolTabBar();
                });

                InterfaceResetService.DeletePersistedState();

                if (DataContext is MainViewModel mainVm)
                {
                    // The symbol list reset runs only when DataContext is a MainViewModel.
                    // Otherwise this step is skipped and the reset carries on.
                    await mainVm.SymbolsViewModel.ResetDisplayListAsync();
                }

                // Throws if the toolbar view model cannot be resolved. In that case the dock reset
                // and the journal entry below do not run, but the shutdown flag is still restored.
                await ResetToolbarToDefaultAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // ResetDockLayout swallows its own exceptions, so the welcome view and the
                    // journal entry still follow even if the layout reset stopped partway.
                    ResetDockLayout();
                    WelcomeViewService.Instance.ShowWelcome();
                    ToolsMenu.MainMenuView.NotifyActiveWindowChanged(null);
                });

                Journal.Add(JournalSource.Info, "Interface reset to default layout");
            }
            finally
            {
                App.SuppressShutdownPersistence = previousSuppressShutdownPersistence;
            }
        }

        /// <summary>
        /// External chart windows are closed first. Each MDI window is then asked to close,
        /// iterating over a copied list. Finally the chart tabs are cleared and the menu is told
        /// there is no active window.
        /// </summary>
        private static void CloseAllChartsForInterfaceReset()
        {
            var mdiService = MdiChartService.Instance;
            mdiService.CloseAllExternalWindows();

            foreach (var window in mdiService.GetMdiWindows().ToList())
            {
                window.RequestClose();
            }

            ChartTabService.Instance.ClearAllTabs();
            ToolsMenu.MainMenuView.NotifyActiveWindowChanged(null);
        }

        private void ClearSymbolTabBar()
        {
            // Only the first SymbolTabBar in the visual tree is cleared. If there is none, nothing
            // happens.
            var tabBar = this.GetVisualDescendants().OfType<SymbolTabBar>().FirstOrDefault();
            if (tabBar == null)
            {
                return;
            }

            // The selection is cleared before the tabs are removed, and the chart info and OHLC
            // labels are blanked with empty strings.
            tabBar.SelectedTab = null;
            tabBar.ClearTabs();
            tabBar.UpdateChartInfo(string.Empty, string.Empty, string.Empty);
            tabBar.UpdateOHLC(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        private static async Task ResetToolbarToDefaultAsync()
        {
            // A missing service provider and a missing registration both end in
            // InvalidOperationException, which ResetInterfaceAsync does not catch.
            var toolbarViewModel = App.Services?.GetService<ToolbarConfigurationViewModel>()
                ?? throw new InvalidOperationException("Toolbar view model is not available.");
            await toolbarViewModel.ResetToDefaultAsync();
        }

        /// <summary>
        /// Does nothing unless DataContext is a MainViewModel. Each call adds a double-click
        /// handler on the symbols view model. The handler brings the TradeWindow dockable forward
        /// when the layout has one, passes the symbol to its view model when its context is a
        /// TradeWindowToolViewModel, and then opens a chart.
        /// </summary>
        private void SubscribeToSymbolEvents()
        {
            if (DataContext is not MainViewModel mainVm)
                return;

            mainVm.SymbolsViewModel.OnSymbolDoubleClicked += (symbolName, symbolId) =>
            {
                var dockControl = GetDockControl();
                // Without a layout the handler returns before ChartHelper.OpenChart, so no chart
                // is opened either.
                if (dockControl?.Layout == null)
                    return;

                var tradeWindowTool = FindDockableById(dockControl.Layout, "TradeWindow");
                if (tradeWindowTool != null)
                {
                    var symbolsViewModel = mainVm.SymbolsViewModel;
                    if (tradeWindowTool is ToolDock tradeWindowToolDock)
                    {
                        ActivateToolDockChild(dockControl.Factory, tradeWindowToolDock);
                    }
                    else
                    {
                        dockControl.Factory?.SetActiveDockable(tradeWindowTool);
                    }
                    if (tradeWindowTool is Tool tool && tool.Context is TradeWindowToolViewModel toolVm)
                    {
                        toolVm.AddSymbolToSeries(symbolName, symbolId);
                    }
                    else
                    {
                        symbolsViewModel.AddCallback = (_, _) => { };
                    }
                }

                // Reached whether or not a TradeWindow dockable was found.
                ChartHelper.OpenChart(symbolName, symbolId);
            };
        }

        /// <summary>
        /// Looks up the host by name first, then by visual search. While none is found, it waits
        /// 300 ms and tries again, up to three more times, so about 900 ms in total. After that the
        /// chart is dropped without notice. Initialize failures are ignored, and AddChart is still
        /// called.
        /// </summary>
        private async Task AddChartToMdiWithRetry(Control chartView, string symbolName, int timeframe, string chartId, int retryCount = 0)
        {
            var mdiHost = this.Find<MdiHost>("MdiHost");

            if (mdiHost == null)
            {
                mdiHost = this.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();
            }

            if (mdiHost == null && retryCount < 3)
            {
                await Task.Delay(300);
                await AddChartToMdiWithRetry(chartView, symbolName, timeframe, chartId, retryCount + 1);
                return;
            }

            if (mdiHost == null)
            {
                return;
            }

            try
            {
                MdiChartService.Instance.Initialize(mdiHost);
            }
            catch (Exception) { }

            MdiChartService.Instance.AddChart(chartView, symbolName, timeframe, chartId);
        }

        /// <summary>
        /// Depth-first search through Panel children, ContentControl content, Decorator children
        /// and ItemsControl items that are themselves controls. The first MdiHost found is
        /// returned. Depth is capped at 30, and items that are plain data are not descended into.
        /// </summary>
        private MdiHost? FindMdiHostRecursive(Control? control, int depth = 0)
        {
            if (control == null || depth > 30) return null;

            if (control is MdiHost host)
            {
                return host;
            }
            
            if (control is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    var result = FindMdiHostRecursive(child, depth + 1);
                    if (result != null) return result;
                }
            }
            else if (control is ContentControl contentControl && contentControl.Content is Control contentChild)
            {
                var result = FindMdiHostRecursive(contentChild, depth + 1);
                if (result != null) return result;
            }
            else if (control is Decorator decorator && decorator.Child is Control decoratorChild)
            {
                var result = FindMdiHostRecursive(decoratorChild, depth + 1);
                if (result != null) return result;
            }
            else if (control is ItemsControl itemsControl)
            {
                foreach (var item in itemsControl.Items)
                {
                    if (item is Control childControl)
                    {
                        var result = FindMdiHostRecursive(childControl, depth + 1);
                        if (result != null) return result;
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Follows Panel children, ContentControl content and Decorator children down to maxDepth.
        /// ItemsControl items are not followed.
        /// </summary>
        private void DumpVisualTree(Control? control, int depth, int maxDepth)
        {
            if (control == null || depth > maxDepth) return;

            if (control is Panel panel)
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    DumpVisualTree(child, depth + 1, maxDepth);
                }
            }
            else if (control is ContentControl contentControl && contentControl.Content is Control contentChild)
            {
                DumpVisualTree(contentChild, depth + 1, maxDepth);
            }
            else if (control is Decorator decorator && decorator.Child is Control decoratorChild)
            {
                DumpVisualTree(decoratorChild, depth + 1, maxDepth);
            }
        }
        
        /// <summary>
        /// Looks for the MdiHost in this view, then inside the dock control. If there is still
        /// none, it activates the TradeWindow tool when one is found and searches again at
        /// Background priority. Otherwise it retries after a growing delay: retry 0 waits 300 ms
        /// and retry 4 waits 1500 ms. After five retries it dumps the tree to depth 20 and gives
        /// up.
        /// </summary>
        private void InitializeMdiChartService(int retryCount = 0)
        {
            MdiHost? mdiHost = this.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();

            if (mdiHost == null)
            {
                var dockControl = GetDockControl();
                if (dockControl != null)
                {
                    mdiHost = dockControl.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();
                }
            }
            
            if (mdiHost == null)
            {
                var dockControl = GetDockControl();
                var tradeWindowTool = this.GetVisualDescendants().OfType<Tool>().FirstOrDefault(t => t.Id == "TradeWindow");
                
                if (dockControl?.Factory != null && tradeWindowTool != null)
                {
                    dockControl.Factory.SetActiveDockable(tradeWindowTool);
                    
                    // Background priority runs after layout work queued at higher priority, so the
                    // content created by the activation can be in the tree before the search. This
                    // path stops after five retries without dumping the tree.
                    Dispatcher.UIThread.Post(() =>
                    {
                                var foundMdiHost = this.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();
                        if (foundMdiHost != null)
                        {
                            CompleteMdiInitialization(foundMdiHost);
                        }
                        else if (retryCount < 5)
                        {
                            InitializeMdiChartService(retryCount + 1);
                        }
                    }, DispatcherPriority.Background);
                    
                    return;
                }
            }
            
            if (mdiHost == null)
            {
                if (retryCount < 5)
                {
                    Dispatcher.UIThread.Post(async () =>
                    {
                        await Task.Delay((retryCount + 1) * 300);
                        InitializeMdiChartService(retryCount + 1);
                    }, DispatcherPriority.Background);
                    return;
                }
                
                DumpVisualTreeFull(this, 0, 20);
                return;
            }

            CompleteMdiInitialization(mdiHost);
        }

        /// <summary>
        /// A failure in Initialize is ignored, so the tab bar and welcome view are still set up.
        /// </summary>
        private void CompleteMdiInitialization(MdiHost mdiHost)
        {
            try
            {
                MdiChartService.Instance.Initialize(mdiHost);
            }
            catch (Exception) { }

            InitializeSymbolTabBar();
            InitializeWelcomeView(mdiHost);
        }

        /// <summary>
        /// Every call refreshes the tab bar. The service and tab bar events are subscribed only on
        /// the first call that finds a tab bar, and those handlers keep that tab bar instance. Any
        /// exception is swallowed.
        /// </summary>
        private void InitializeSymbolTabBar()
        {
            try
            {
                var tabBar = this.GetVisualDescendants().OfType<SymbolTabBar>().FirstOrDefault();
                if (tabBar == null)
                {
                    return;
                }

                RefreshSymbolTabBar(tabBar);

                if (_symbolTabBarInitialized)
                {
                    return;
                }

                _symbolTabBarInitialized = true;

                // Refreshing with the new tabId makes the opened chart the selected tab. The close
                // handler refreshes with the normal active-chart lookup instead.
                ChartTabService.Instance.OnTabOpened += (displayName, symbolId, tabId) =>
                {
                    Journal.Add(JournalSource.Info,
                        $"Chart opened: {displayName} (ChartId: {tabId})");
                    Dispatcher.UIThread.Post(() =>
                    {
                        RefreshSymbolTabBar(tabBar, tabId);
                    });
                };

                ChartTabService.Instance.OnTabClosed += (displayName) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        RefreshSymbolTabBar(tabBar);
                    });
                };

                // Shared by the ActiveWindowChanged handler across events. Repeated events for the
                // same chart are posted only once, and empty ids are ignored without clearing the
                // stored value.
                string? lastPostedChartId = null;
                MdiChartService.Instance.ActiveWindowChanged += (sender, activeWindow) =>
                {
                    var windowChartId = activeWindow?.ChartId;
                    if (string.IsNullOrEmpty(windowChartId))
                    {
                        return;
                    }

                    if (string.Equals(windowChartId, lastPostedChartId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    lastPostedChartId = windowChartId;
                    Dispatcher.UIThread.Post(() =>
                    {
                        var tabMatch = tabBar.Tabs?.FirstOrDefault(t => t.ChartId == windowChartId);
                        if (tabMatch != null && !ReferenceEquals(tabBar.SelectedTab, tabMatch))
                        {
                            // The flag is true only while SelectedTab is set here and is reset in
                            // finally. This marks the assignment as following the active MDI
                            // window.
                            _suppressTabActivation = true;
                            try { tabBar.SelectedTab = tabMatch; }
                            finally { _suppressTabActivation = false; }
                        }
                    });
                };

                // Only windows with a ChartId cause a refresh. The tab is looked up for the
                // journal entry before the refresh rebuilds the tab list.
                MdiChartService.Instance.WindowClosed += (sender, closedWindow) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!string.IsNullOrEmpty(closedWindow.ChartId))
                        {
                            var closedTab = tabBar.Tabs?.FirstOrDefault(t => t.ChartId == closedWindow.ChartId);
                            if (closedTab != null)
                            {
                                Journal.Add(JournalSource.Info,
                                    $"Chart closed: {closedTab.DisplayName} (ChartId: {closedWindow.ChartId})");
                            }
                            RefreshSymbolTabBar(tabBar);
                        }
                    });
                };

                tabBar.TabSelected += OnSymbolTabSelected;
                tabBar.TabCloseRequested += OnSymbolTabCloseRequested;
            }
            catch (Exception) { }
        }

        private void RefreshSymbolTabBar(GARVARIA.UI.Controls.SymbolTabBar symbolTabBar, string? preferredChartId = null)
        {
            try
            {
                var tabs = BuildSymbolTabSnapshot();
                // The active chart is taken from the first non-null of: the id passed in, the
                // active MDI window, the active chart tab, or the tab bar's current selection.
                var activeChartId = preferredChartId
                    ?? MdiChartService.Instance.GetActiveWindow()?.ChartId
                    ?? ChartTabService.Instance.GetActiveChartTab()?.TabId
                    ?? symbolTabBar.SelectedTab?.ChartId;
                symbolTabBar.SetTabs(tabs, activeChartId);
                WireSymbolTabTimeframeListeners(symbolTabBar);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps _symbolTabVmSubscriptions in step with the tabs. With subscriptions {c1, c2} and
        /// tabs {c2, c3}, c1 is unsubscribed and removed, c2 is kept as is, and c3 is attached. A
        /// tab whose listener could not be attached is not recorded, so the next refresh tries
        /// again.
        /// </summary>
        private void WireSymbolTabTimeframeListeners(GARVARIA.UI.Controls.SymbolTabBar symbolTabBar)
        {
            if (symbolTabBar.Tabs == null) return;

            var activeChartIds = new System.Collections.Generic.HashSet<string>(
                symbolTabBar.Tabs.Where(t => !string.IsNullOrEmpty(t.ChartId)).Select(t => t.ChartId),
                StringComparer.Ordinal);

            foreach (var staleChartId in _symbolTabVmSubscriptions.Keys.ToList())
            {
                if (activeChartIds.Contains(staleChartId)) continue;
                // A failing unsubscribe is ignored, and the entry is still removed.
                try { _symbolTabVmSubscriptions[staleChartId]?.Invoke(); }
                catch (Exception) { }
                _symbolTabVmSubscriptions.Remove(staleChartId);
            }

            foreach (var tab in symbolTabBar.Tabs)
            {
                if (string.IsNullOrEmpty(tab.ChartId)) continue;
                if (_symbolTabVmSubscriptions.ContainsKey(tab.ChartId)) continue;

                var unsubscribe = AttachTabVmListener(tab);
                if (unsubscribe != null)
                {
                    _symbolTabVmSubscriptions[tab.ChartId] = unsubscribe;
                }
            }
        }

        /// <summary>
        /// Tries an MDI window with that chart id first: a StockChartView is subscribed directly,
        /// and a ChartView goes through AttachChartTabVmListener. If neither matches, it tries a
        /// docked chart tab from ChartTabService's open tabs. It returns the matching unsubscribe
        /// action, or null when no view model is found.
        /// </summary>
        private static Action? AttachTabVmListener(GARVARIA.UI.Controls.SymbolTabItem tab)
        {
            var mdiWindow = GARVARIA.UI.Services.MdiChartService.Instance.FindWindowByChartId(tab.ChartId);
            if (mdiWindow != null)
            {
                if (mdiWindow.Content is GARVARIA.UI.Chart.StockChartView stockView
                    && stockView.DataContext is GARVARIA.UI.Chart.StockChartViewModel stockVm)
                {
                    Action<int> handler = newPeriod =>
                    {
                        // The timeframe is written to the tab on the UI thread, whatever thread
                        // raised the event.
                        Dispatcher.UIThread.Post(() => { tab.Timeframe = newPeriod; });
                    };
                    stockVm.OnTimeframeChanged += handler;
                    return () => stockVm.OnTimeframeChanged -= handler;
                }

                if (mdiWindow.Content is GARVARIA.UI.Views.ToolWindow.ChartView chartView
                    && chartView.DataContext is GARVARIA.UI.ViewModels.ChartTabViewModel chartTabVm)
                {
                    return AttachChartTabVmListener(tab, chartTabVm);
                }
            }

            // Item1 of the open-tab entry holds the dockable whose Content is checked for a
            // ChartView.
            if (GARVARIA.UI.Services.ChartTabService.Instance.GetOpenTabs().TryGetValue(tab.ChartId, out var tabDock)
                && tabDock.Item1.Content is GARVARIA.UI.Views.ToolWindow.ChartView dockChartView
                && dockChartView.DataContext is GARVARIA.UI.ViewModels.ChartTabViewModel dockChartVm)
            {
                return AttachChartTabVmListener(tab, dockChartVm);
            }

            return null;
        }
    }
}
