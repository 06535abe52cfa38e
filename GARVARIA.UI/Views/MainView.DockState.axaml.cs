/*
 * Hides, restores and persists the dock panels of the main view, and restores the saved chart
 * workspace once the UI is ready. CacheAllTools walks the live layout and fills four caches: the
 * dockable by Id or Title, its owner dock, its first-seen index in that owner, and the splitter
 * before a ToolDock. RestoreDockableToOwner and RestoreDockPanelStateAsync use these caches to put
 * dockables back after they have been removed from VisibleDockables. CollectDockPanelState and
 * SaveUserLayout write per-panel visibility, active state, orientation and Navigator expansion,
 * and RestoreDockPanelStateAsync reads them back. RestoreWorkspaceAfterUIReady sets the client id,
 * restores panel state, then reopens MDI and detached chart windows behind a progress overlay.
 * Visual-tree lookups are retried through the dispatcher because dock content appears after load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriveTra.Client;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Utilities;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using Microsoft.Extensions.DependencyInjection;
using MdiWindow = GARVARIA.UI.Controls.MdiWindow;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Dock.Model;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Dock.Avalonia.Controls;
using Dock.Avalonia.Diagnostics;
using Dock.Avalonia.Themes.Fluent;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Serializer;
using Dock.Settings;
using GARVARIA.Domain.DTOs;
using GARVARIA.Application.Services;
using TabControl = Avalonia.Controls.TabControl;
using TabItem = Avalonia.Controls.TabItem;
using TextBox = Avalonia.Controls.TextBox;
using BriveTra.Core.Models;

namespace GARVARIA.UI.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Restores a dockable to its owner. Priority: saved snapshot (exact slot) > cached owner+index > PinDockable.
    /// </summary>
    private void RestoreDockableToOwner(string toolId, Dock.Model.Core.IDockable dockable)
    {
        // Any exception from the steps below is discarded, so a failed restore leaves the dockable
        // wherever it currently is, possibly still detached.
        try
        {
            // 1) Saved state
            if (HidingDockFactory.HasSavedState(toolId))
            {
                // When the saved-state restore reports failure, control falls through to the
                // cached-owner path below instead of returning.
                if (HidingDockFactory.RestoreFromSavedState(toolId, dockable))
                    return;
            }

            // The owner comes from CacheAllTools or from the hide branch of
            // RestoreDockPanelStateAsync; with no cached owner the factory's PinDockable is the
            // only fallback.
            if (_toolOwnerCache.TryGetValue(toolId, out var owner) && owner.VisibleDockables != null)
            {
                // Ensure ancestors (e.g. BottomPane) are visible so tool shows when hosted in that dock
                var parentDockable = owner as Dock.Model.Core.IDockable;
                // If an ancestor cannot be made visible, the method stops here without inserting
                // or pinning, so the tool stays hidden.
                if (parentDockable != null && !HidingDockFactory.EnsureAncestorVisible(parentDockable))
                    return;

                // Returning when the dockable is already listed keeps it from being inserted twice
                // into the same owner.
                if (owner.VisibleDockables.Contains(dockable))
                    return;

                // 2) Insert at cached index, and restore splitter if known
                int insertIndex, _;
                // The local named _ receives the cached index, which is clamped to the current
                // count: a cached index of 3 in an owner that now holds 2 items inserts at 2, the
                // end. With no cached index the dockable is appended.
                insertIndex = _toolIndexCache.TryGetValue(toolId, out _) ? Math.Min(_, owner.VisibleDockables.Count) : owner.VisibleDockables.Count;

                // The splitter goes just before the dockable: with a cached index of 4 and 5
                // items, minInsert is 3, the splitter is inserted at 3 and the dockable at 4. A
                // cached index of 0 gives minInsert 0, so the splitter goes first.
                if (_toolSplitterCache.TryGetValue(toolId, out var splitterObj) && splitterObj != null)
                {
                    int minInsert = Math.Max(0, Math.Min(insertIndex - 1, owner.VisibleDockables.Count));
                    if (!owner.VisibleDockables.Contains(splitterObj))
                        owner.VisibleDockables.Insert(minInsert, splitterObj);
                    // Clamping to the count keeps Insert within range; an already-listed splitter
                    // is left in place and not inserted again.
                    int dockablePos = Math.Min(minInsert + 1, owner.VisibleDockables.Count);
                    owner.VisibleDockables.Insert(dockablePos, dockable);
                }
                else
                {
                    owner.VisibleDockables.Insert(insertIndex, dockable);
                }
            }
            else
            {
                // Without a cached owner, PinDockable lets the dock factory decide where the
                // dockable goes.
                var dc = GetDockControl();
                dc?.Factory?.PinDockable(dockable);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Recursively caches all tools found in the dock layout for persistence
    /// </summary>
    private void CacheAllTools(Dock.Model.Core.IDockable dockable)
    {
        // The null guard covers null children met during the recursion below.
        if (dockable == null)
            return;

        // Cache Tool objects
        if (dockable is Dock.Model.Avalonia.Controls.Tool tool)
        {
            // A Tool with an empty Id is not cached at all, not even under its Title.
            if (!string.IsNullOrEmpty(tool.Id))
            {
                // Later calls overwrite the dockable and owner entries, so they always refer to
                // the latest instance seen.
                _toolCache[tool.Id] = tool;
                // Also cache the owner
                if (tool.Owner is Dock.Model.Core.IDock owner)
                {
                    _toolOwnerCache[tool.Id] = owner;
                    // Cache tool's index in owner's VisibleDockables
                    if (owner.VisibleDockables != null && !_toolIndexCache.ContainsKey(tool.Id))
                    {
                        // IndexOf returns -1 when the owner does not list the tool, and nothing is
                        // cached in that case.
                        int index = owner.VisibleDockables.IndexOf(tool);
                        if (index >= 0)
                        {
                            _toolIndexCache[tool.Id] = index;
                        }
                    }
                    // Also cache by title if different from ID
                    if (!string.IsNullOrEmpty(tool.Title) && tool.Title != tool.Id)
                    {
                        // The Title is stored as an alias key, so lookups by either Id or Title
                        // find the same owner.
                        _toolOwnerCache[tool.Title] = owner;
                    }
                }
                // Also cache by title if different from ID
                if (!string.IsNullOrEmpty(tool.Title) && tool.Title != tool.Id)
                {
                    // Title aliases let menu commands and saved panel ids that use titles find the
                    // same Tool.
                    _toolCache[tool.Title] = tool;
                }
                
            }
        }

        // Cache ToolDock objects
        if (dockable is Dock.Model.Avalonia.Controls.ToolDock toolDock)
        {
            // ToolDock containers are cached like tools, plus the splitter just before them so the
            // pair can be reinserted together.
            if (!string.IsNullOrEmpty(toolDock.Id))
            {
                _toolCache[toolDock.Id] = toolDock;
                if (toolDock.Owner is Dock.Model.Core.IDock toolDockOwner)
                {
                    _toolOwnerCache[toolDock.Id] = toolDockOwner;
                    if (toolDockOwner.VisibleDockables != null && !_toolIndexCache.ContainsKey(toolDock.Id))
                    {
                        int index = toolDockOwner.VisibleDockables.IndexOf(toolDock);
                        // As for tools, the index and splitter are recorded only on the first scan
                        // that finds this ToolDock.
                        if (index >= 0)
                        {
                            _toolIndexCache[toolDock.Id] = index;
                            // Cache splitter reference for restore (splitter is typically at index-1)
                            if (index > 0)
                            {
                                var beforeDockable = toolDockOwner.VisibleDockables[index - 1];
                                if (beforeDockable is Dock.Model.Avalonia.Controls.ProportionalDockSplitter splitter)
                                    _toolSplitterCache[toolDock.Id] = splitter;
                            }
                        }
                    }
                }
            }
        }

        // Recursively search in IDock containers
        if (dockable is Dock.Model.Core.IDock dock)
        {
            // Recursion follows only VisibleDockables, so a dockable already removed from its
            // owner is found only if an earlier scan cached it.
            if (dock.VisibleDockables != null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    CacheAllTools(child);
                }
            }
        }

        // Also search in IRootDock
        if (dockable is Dock.Model.Controls.IRootDock rootDock)
        {
            // Floating windows are scanned too; only window entries that are themselves docks are
            // searched.
            if (rootDock.Windows != null)
            {
                foreach (var window in rootDock.Windows)
                {
                    if (window is Dock.Model.Core.IDock windowDock)
                    {
                        CacheAllTools(windowDock);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Determines if a dockable is attached to the layout: every dock on the way up its owner chain
    /// must list it in VisibleDockables, up to the root dock.
    /// </summary>
    private bool IsDockableVisible(Dock.Model.Core.IDockable dockable)
    {
        // Walk up the parent chain to see if each dock container lists the dockable
        var current = dockable;
        // The counter stops the walk once it has passed 64 levels, guarding against a cyclic owner
        // chain; breaking out this way reports not visible.
        int walk = 0;
        // The loop ends when an owner is null or is not a dock, and then the dockable counts as
        // not visible. For Tool → ToolDock → ProportionalDock → Root, each dock must list the item
        // below it before the root returns true.
        while (current?.Owner is Dock.Model.Core.IDock owner)
        {
            if (walk++ > 64) break;
            // If the owner dock doesn't have VisibleDockables, the dockable is not visible
            if (owner.VisibleDockables == null)
                return false;

            // If the dockable itself is not in the owner's VisibleDockables, it's hidden
            if (!owner.VisibleDockables.Contains(current))
                return false;

            // If we reached the Root of the layout, then the dockable must be visible
            if (owner is Dock.Model.Controls.IRootDock)
                return true;

            // Moving up one level checks that this dock is in turn listed by its own owner.
            current = owner;
        }

        // If we couldn't verify through ownership chain, the dockable is not considered visible
        return false;
    }

    /// <summary>
    /// Answers whether a tool, named by a menu-level id, is attached to the layout. Unknown ids and
    /// exceptions both yield true; only a dockable found and detached, or cached but absent from
    /// the layout, yields false.
    /// </summary>
    public bool IsToolVisible(string toolId)
    {
        try
        {
            var dockControl = GetDockControl();
            if (dockControl?.Layout == null) return false;

            // Map toolId to actual dockable Id - handle known mappings
            var actualDockableId = toolId switch
            {
                "Navigator" => "Navigator",
                "NavigatorDock" => "NavigatorBottomDock",
                "MarketWatch" => "MarketWatch",
                "MarketWatchDock" => "MarketWatchDock",
                "Ticks" => "Ticks",
                "Trade" => "Terminal",
                "News" => "NewsTool",
                "History" => "HistoryTool",
                "Journal" => "JournalTool",
                "Alerts" => "AlertsTool",
                "Mailbox" => "MailboxTool",
                "TerminalPanel" => "BottomPane",
                "Chats" => "Chats",
                _ => toolId
            };

            // First try to find the dockable
            var dockable = FindDockableById(dockControl.Layout, actualDockableId);
            // A match by Id or Title means the answer rests on the owner-chain check.
            if (dockable != null)
            {
                // IsDockableVisible walks the parent chain and returns false if not visible
                return IsDockableVisible(dockable);
            }

            // Not in the layout but known from the cache => hidden
            if (_toolCache.ContainsKey(actualDockableId))
            {
                // A cached but unfound dockable was removed from the layout, so it is reported
                // hidden.
                return false;
            }

            // If we can't find the dockable, assume it's visible (conservative approach)
            return true;
        }
        catch
        {
            // If check fails, assume visible to avoid breaking existing functionality
            return true;
        }
    }

    /// <summary>
    /// Depth-first search matching Id or Title, where the first match wins; visible children are
    /// searched before floating windows, and removed dockables are never found.
    /// </summary>
    private IDockable FindDockableById(IDockable dockable, string id)
    {
        if (dockable == null)
            return null;

        // Check current dockable - match both ID and Title
        if (dockable.Id == id || dockable.Title == id)
        {
            // Because Title is also compared, a dockable whose Title equals the id is returned
            // even if another dockable has that Id deeper in the tree.
            return dockable;
        }

        // Search in IDock containers
        if (dockable is Dock.Model.Core.IDock dock && dock.VisibleDockables != null)
        {
            foreach (var child in dock.VisibleDockables)
            {
                // A child subtree that holds no match returns null, and the search moves on to the
                // next child.
                var found = FindDockableById(child, id);
                if (found != null)
                    return found;
            }
        }

        // Also search in IRootDock
        if (dockable is Dock.Model.Controls.IRootDock rootDock && rootDock.Windows != null)
        {
            foreach (var window in rootDock.Windows)
            {
                if (window is Dock.Model.Core.IDock windowDock)
                {
                    var found = FindDockableById(windowDock, id);
                    if (found != null)
                        return found;
                }
            }
        }

        // Null here means the id is in neither the visible layout nor any floating window dock.
        return null;
    }

    /// <summary>
    /// The order matters: the client id is set before any load, panel state is restored before
    /// charts, and MDI windows come before detached ones.
    /// </summary>
    private async Task RestoreWorkspaceAfterUIReady()
    {
        // Declared outside the try so the catch block can hide the overlay if it was shown.
        WorkspaceRestoreProgressOverlay? progressOverlay = null;
        
        try
        {
            // Returning here leaves App.WorkspaceRestoreCompleted unset.
            if (!AuthenticationService.Instance.IsAuthenticated)
            {
                Console.WriteLine("[Restore] ABORT: not authenticated.");
                return;
            }

            Console.WriteLine("[Restore] Starting workspace restoration on UI thread.");
            var workspaceService = App.Services?.GetService<WorkspacePersistenceService>();
            if (workspaceService == null)
            {
                Console.WriteLine("[Restore] ABORT: WorkspacePersistenceService not in DI.");
                return;
            }

            // Set clientId on all services before loading
            string? clientId = AuthenticationService.Instance.UserId?.ToString();
            Console.WriteLine($"[Restore] clientId={clientId ?? "<null>"}");
            if (!string.IsNullOrEmpty(clientId))
            {
                workspaceService.SetClientId(clientId);
                App.Services?.GetService<DockStatePersistenceService>()?.SetClientId(clientId);
                App.Services?.GetService<UISettingsPersistenceService>()?.SetClientId(clientId);
            }

            // Restore dock panel visibility state (must run before MDI windows open)
            try
            {
                // A failure here is logged and does not stop chart restoration.
                await RestoreDockPanelStateAsync();
            }
            catch (Exception dockEx)
            {
                Console.WriteLine($"[Restore] early dock panel state restore failed (non-fatal): {dockEx.Message}");
            }

            var workspace = await workspaceService.LoadWorkspaceAsync();
            Console.WriteLine($"[Restore] Loaded workspace: " +
                $"{(workspace != null ? $"mdi={workspace.MdiWindows?.Count ?? 0} detached={workspace.DetachedWindows?.Count ?? 0}" : "<null>")}");
            // The flag is set right after loading, before the empty check, so it is true even when
            // there is nothing to restore; it stays unset if loading throws.
            App.WorkspaceRestoreCompleted = true;
            // An empty workspace returns before the overlay is shown, and
            // WorkspaceRestoreManager.Complete is not called on this path.
            if (workspace == null || (workspace.MdiWindows.Count == 0 && (workspace.DetachedWindows == null || workspace.DetachedWindows.Count == 0)))
            {
                Console.WriteLine("[Restore] Nothing to restore. Done.");
                return;
            }

            // Find and setup progress overlay
            progressOverlay = this.GetVisualDescendants()
                .OfType<WorkspaceRestoreProgressOverlay>()
                .FirstOrDefault();
            
            if (progressOverlay != null)
            {
                // Subscribe to progress events
                WorkspaceRestoreManager.Instance.RestoreProgressChanged += (sender, args) =>
                {
                    progressOverlay.UpdateProgress(
                        args.Message,
                        args.CurrentStep,
                        args.TotalSteps,
                        args.CurrentItem,
                        args.PercentComplete);
                };

                // The handler is an async lambda, so its own try/catch is what keeps overlay
                // errors from escaping.
                WorkspaceRestoreManager.Instance.RestoreCompleted += async (sender, args) =>
                {
                    try
                    {
                        // Set 100% progress
                        progressOverlay.SetComplete("🎉 Workspace restored successfully!");
                        
                        // Brief delay to ensure 100% is visible to user
                        await Task.Delay(200);
                        
                        await progressOverlay.HideAsync();
                    }
                    catch { }
                };
                
                // The overlay is shown before any window is restored so that the first progress
                // events reach a visible overlay.
                await progressOverlay.ShowAsync();
            }

            // Restore MDI windows
            if (workspace.MdiWindows.Count > 0)
            {
                // Wait until the chart window menu has subscribed to MdiChartService.Charts (the MDI host is
                // found by InitializeMdiChartService's retries, 300 ms to 4.5 s after load)
                await MdiChartService.Instance.WaitForMenuSubscriptionAsync(5000);

                await MdiChartService.Instance.RestoreMdiWindowsAsync(workspace.MdiWindows);

                // Yielding lets the dispatcher process pending work from the restore before a
                // window is brought to front.
                await Task.Yield();
                
                // Bring the active chart to front after restore
                if (!string.IsNullOrEmpty(workspace.ActiveMdiWindowId))
                {
                    var activeWindow = MdiChartService.Instance.FindWindowByChartId(workspace.ActiveMdiWindowId);
                    if (activeWindow != null)
                    {
                        activeWindow.BringToFront();
                    }
                }
                else if (workspace.MdiWindows.Count > 0)
                {
                    // Fallback: bring the window with the highest display order to front
                    var firstWindow = workspace.MdiWindows
                        .OrderByDescending(w => w.DisplayOrder)
                        .FirstOrDefault();
                    if (firstWindow != null)
                    {
                        var window = MdiChartService.Instance.FindWindowByChartId(firstWindow.ChartId);
                        if (window != null)
                        {
                            window.BringToFront();
                        }
                    }
                }
            }

            // Restore detached MtWindows
            if (workspace.DetachedWindows != null && workspace.DetachedWindows.Count > 0)
            {
                // Detached windows are restored after the MDI windows and the front-window choice.
                await MdiChartService.Instance.RestoreDetachedWindowsAsync(workspace.DetachedWindows);
            }
            // Reached only when every step succeeds; the catch path skips it and hides the overlay
            // directly.
            WorkspaceRestoreManager.Instance.Complete();
            Console.WriteLine("[Restore] Done.");
        }
        catch (Exception ex)
        {
            // Any exception from loading or restoring ends the whole restore here, with the error
            // and stack trace logged.
            Console.WriteLine($"[Restore] ❌ FAILED: {ex.Message}");
            Console.WriteLine($"   Stack: {ex.StackTrace}");
            
            // Always hide progress overlay on error
            if (progressOverlay != null)
            {
                await progressOverlay.HideAsync();
            }
        }
    }

    /// <summary>
    /// Hides the tab strip of the MDI document dock. Each retry waits (retryCount + 1) × 100 ms,
    /// giving delays of 100 ms up to 1000 ms, about 5.5 s in total over 10 retries, after which it
    /// gives up silently.
    /// </summary>
    private void HideMdiDockHeader(int retryCount = 0)
    {
        try
        {
            // Find MDI dock's TabStrip using visual tree traversal (avoids namespace issues)
            var allTabStrips = this.GetVisualDescendants()
                .OfType<TabStrip>()
                .ToList();

            // No tab strips at all means the dock has not been presented yet.
            if (allTabStrips.Count == 0 && retryCount < 10)
            {
                // Dock might not be loaded yet, retry after a short delay
                Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay((retryCount + 1) * 100);
                    HideMdiDockHeader(retryCount + 1);
                }, DispatcherPriority.Background);
                return;
            }

            // Check each TabStrip to find the one in MDI dock
            foreach (var tabStrip in allTabStrips)
            {
                // Check if this TabStrip is in MDI dock by walking up the visual tree
                var parent = (Visual?)tabStrip;
                bool isInMdiDock = false;

                // Climbs the visual parents until a control named MdiDock, or one whose
                // DataContext is a document dock titled "MDI", is found.
                while (parent != null)
                {
                    if (parent is Avalonia.Controls.Control control && 
                        (control.Name == "MdiDock" || 
                         (control.DataContext is Dock.Model.Controls.IDocumentDock doc && 
                          doc.Title == "MDI")))
                    {
                        isInMdiDock = true;
                        break;
                    }
                    parent = parent.GetVisualParent();
                }

                if (isInMdiDock)
                {
                    // Found MDI dock's TabStrip - hide it
                    tabStrip.IsVisible = false;
                    // Only the first tab strip found inside the MDI dock is hidden.
                    return;
                }
            }

            // If not found and we haven't retried too many times, retry
            if (retryCount < 10)
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay((retryCount + 1) * 100);
                    HideMdiDockHeader(retryCount + 1);
                }, DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error hiding MDI dock header: {ex.Message}");
        }
    }

    /// <summary>
    /// The child view gets its view model from the main one; if DataContext is not a MainViewModel
    /// the child's DataContext is left unchanged.
    /// </summary>
    private void OnDataViewLoaded(DataView dataView)
    {
        // Get the main view model and connect it to the DataView
        if (DataContext is MainViewModel mainVm)
        {
            dataView.DataContext = mainVm.DataViewModel;
        }
    }

    /// <summary>
    /// Same pattern as OnDataViewLoaded, for the details panel.
    /// </summary>
    private void OnDetailsLoaded(Details detailsView)
    {
        if (DataContext is MainViewModel mainVm)
        {
            detailsView.DataContext = mainVm.DetailsViewModel;
        }
    }
    
    /// <summary>
    /// Does nothing when DataContext is not a MainViewModel.
    /// </summary>
    private void OnMainViewLoaded()
    {
        var mainViewModel = DataContext as MainViewModel;
        if (mainViewModel == null) return;
    
        // Posting at Background priority runs LoadData after the current loaded handling has
        // finished.
        Dispatcher.UIThread.Post(() =>
        {
            // Load the data - dock initialization is independent
            mainViewModel.LoadData();
        }, DispatcherPriority.Background);
    }
    
    /// <summary>
    /// Searches only Panel children and ContentControl content, up to 20 levels deep; a Details
    /// placed inside other container kinds is not found.
    /// </summary>
    private Details? FindDetailsViewRecursive(Control control, int depth = 0)
    {
        if (control == null || depth > 20) return null; // Prevent infinite recursion
    
        if (control is Details details)
            return details;
    
        // Search in panel children
        if (control is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                var result = FindDetailsViewRecursive(child, depth + 1);
                if (result != null) return result;
            }
        }
    
        // Search in content controls
        if (control is ContentControl contentControl &&
            contentControl.Content is Control content)
        {
            var result = FindDetailsViewRecursive(content, depth + 1);
            if (result != null) return result;
        }
    
        return null;
    }

    /// <summary>
    /// Builds the serializer and a DockState snapshot of the layout, and writes the initial layout
    /// file if it does not exist yet.
    /// </summary>
    private void InitializeDockState()
    {
        // Create serializer with proper options
        _serializer = new DockSerializer(typeof(Avalonia.Collections.AvaloniaList<>));
        _dockState = new DockState();
    
        var dockControl = GetDockControl();
        var currentLayout = dockControl?.Layout;
    
        if (currentLayout != null)
        {
            // IMPORTANT: Save the current layout FIRST before any restoration
            _dockState.Save(currentLayout);
        
            // Capture the default layout programmatically to ensure it can always be restored
            CaptureDefaultDockLayout(currentLayout);
        }
    
        // If no initial layout file exists, create it now with the current default layout
        if (!File.Exists(InitialLayoutPath))
        {
            try
            {
                Directory.CreateDirectory(ConfigDirectory);
                using var stream = File.Create(InitialLayoutPath);
                if (currentLayout != null)
                {
                    _serializer.Save(stream, currentLayout);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Saves for the client currently logged in: it sets the client id, saves the chart workspace,
    /// then the panel state.
    /// </summary>
    public void SaveUserLayout()
    {
        // Save panel visibility state
        try
        {
            var dockStateService = App.Services?.GetService<GARVARIA.Application.Services.DockStatePersistenceService>();
            if (dockStateService == null) return;

            // Saved for the user logged in now, who may not be the one whose workspace was restored.
            var clientId = AuthenticationService.Instance.UserId;
            // With no logged-in user the service keeps its previous client id, but the chart
            // workspace save still runs.
            if (!string.IsNullOrEmpty(clientId)) dockStateService.SetClientId(clientId);
            SaveChartWorkspace(clientId);

            var panelState = CollectDockPanelState();
            if (panelState != null)
            {
                // SaveAsync is started and not awaited, so this method returns before the write
                // completes, and its failures are not caught here.
                dockStateService.SaveAsync(panelState);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds one PanelStateDto per id in a fixed list of 12 panels, in that order; panels outside
    /// the list are not saved. Any exception returns null, and then nothing is saved.
    /// </summary>
    public Domain.DTOs.DockPanelStateDto? CollectDockPanelState()
    {
        try
        {
            var dockControl = GetDockControl();
            if (dockControl?.Layout == null) return null;

            var state = new Domain.DTOs.DockPanelStateDto();

            var panelIds = new[] { "Navigator", "MarketWatch", "Ticks", "Telegram", "Details", "TradeWindow", "Terminal", "HistoryTool", "JournalTool", "NewsTool", "AlertsTool", "MailboxTool" };

            foreach (var panelId in panelIds)
            {
                var dockable = FindDockableById(dockControl.Layout, panelId);
                bool isVisible = false;
                bool isActiveInGroup = false;
                string dockPosition = "Unknown";

                // A found panel gets its visibility from the owner-chain walk, is active when it
                // is its owner's ActiveDockable, and gets the nearest proportional dock's
                // orientation.
                if (dockable != null)
                {
                    isVisible = IsDockableVisible(dockable);
                    if (dockable.Owner is Dock.Model.Core.IDock owner)
                        isActiveInGroup = owner.ActiveDockable == dockable;

                    dockPosition = DetermineDockPosition(dockable);
                }
                else if (_toolCache.TryGetValue(panelId, out var cachedTool))
                {
                    // Tool exists but is not attached => hidden
                    isVisible = false;
                }

                state.Panels.Add(new Domain.DTOs.PanelStateDto
                {
                    PanelId = panelId,
                    IsVisible = isVisible || AlwaysPinnedPanelIds.Contains(panelId),
                    IsActiveInGroup = isActiveInGroup,
                    DockPosition = dockPosition
                });
            }

            // Collect Navigator expanded nodes
            var navigatorTree = this.GetVisualDescendants()
                .OfType<TreeView>()
                .FirstOrDefault(tv => tv.Name == "NavigatorTreeView" || tv.GetVisualParent()?.GetType().Name.Contains("Navigator") == true);

            if (navigatorTree != null)
            {
                CollectExpandedNodes(navigatorTree, state.NavigatorExpandedNodes);
            }

            return state;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the Orientation name of the nearest ProportionalDock ancestor, or "Unknown" when
    /// there is none or the walk throws.
    /// </summary>
    private string DetermineDockPosition(Dock.Model.Core.IDockable dockable)
    {
        try
        {
            var current = dockable;
            while (current?.Owner != null)
            {
                if (current.Owner is Dock.Model.Controls.IProportionalDock prop)
                {
                    var orientation = prop.Orientation;
                    return orientation.ToString();
                }
                current = current.Owner;
            }
        }
        catch { }
        return "Unknown";
    }

    /// <summary>
    /// Only entries that are TreeViewItem instances are visited; data items held in Items that are
    /// not TreeViewItem are skipped.
    /// </summary>
    private void CollectExpandedNodes(TreeView treeView, List<string> expandedIds)
    {
        try
        {
            foreach (var item in treeView.Items)
            {
                if (item is TreeViewItem treeItem)
                {
                    CollectExpandedTreeViewItems(treeItem, expandedIds);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error collecting expanded nodes: {ex.Message}");
        }
    }

    private void CollectExpandedTreeViewItems(TreeViewItem item, List<string> expandedIds)
    {
        if (item.IsExpanded)
        {
            // A node is identified by its Tag text, else its Header text; nodes that yield an
            // empty id are not recorded.
            var nodeId = item.Tag?.ToString() ?? item.Header?.ToString() ?? "";
            if (!string.IsNullOrEmpty(nodeId))
            {
                expandedIds.Add(nodeId);
            }
        }

        // Children are visited even under collapsed items, so expanded nodes inside a collapsed
        // parent are recorded as well.
        foreach (var child in item.Items)
        {
            if (child is TreeViewItem childItem)
            {
                CollectExpandedTreeViewItems(childItem, expandedIds);
            }
        }
    }

    /// <summary>
    /// Applies the saved panel state to the live layout, using the caches to re-pin panels that are
    /// detached. Per-panel errors are logged and the loop continues; other errors end the method
    /// silently.
    /// </summary>
    public async Task RestoreDockPanelStateAsync()
    {
        try
        {
            var dockStateService = App.Services?.GetService<GARVARIA.Application.Services.DockStatePersistenceService>();
            if (dockStateService == null) return;

            var state = await dockStateService.LoadAsync();
            if (state == null) return;

            var dockControl = GetDockControl();
            if (dockControl?.Factory == null || dockControl.Layout == null) return;

            // Ensure tool cache is populated
            if (_toolCache.Count == 0)
                CacheAllTools(dockControl.Layout);

            foreach (var panelState in state.Panels)
            {
                try
                {
                    // The live layout is searched first; a cached instance is used only when the
                    // panel is not attached.
                    var dockable = FindDockableById(dockControl.Layout, panelState.PanelId);
                    if (dockable == null && _toolCache.TryGetValue(panelState.PanelId, out var cached))
                    {
                        dockable = cached;
                    }

                    if (dockable == null)
                    {
                        continue;
                    }

                    bool currentlyVisible = IsDockableVisible(dockable);
                    // An always-pinned panel is shown even if it was saved as hidden.
                    bool shouldBeVisible = panelState.IsVisible || AlwaysPinnedPanelIds.Contains(panelState.PanelId);

                    if (shouldBeVisible && !currentlyVisible)
                    {
                        // Re-pin
                        if (_toolOwnerCache.TryGetValue(panelState.PanelId, out var owner) && owner.VisibleDockables != null)
                        {
                            if (!owner.VisibleDockables.Contains(dockable))
                                owner.VisibleDockables.Add(dockable);
                        }
                        else
                        {
                            dockControl.Factory.PinDockable(dockable);
                        }
                    }
                    else if (!shouldBeVisible && currentlyVisible)
                    {
                        // Hide the panel
                        if (dockable.Owner is Dock.Model.Core.IDock owner && owner.VisibleDockables != null)
                        {
                            if (!_toolCache.ContainsKey(panelState.PanelId))
                                _toolCache[panelState.PanelId] = dockable;
                            if (!_toolOwnerCache.ContainsKey(panelState.PanelId))
                                _toolOwnerCache[panelState.PanelId] = owner;
                            owner.VisibleDockables.Remove(dockable);
                            (dockControl.Factory as HidingDockFactory)?.CollapseEmptyAncestors(owner);
                        }
                    }

                    // Restore active state
                    if (panelState.IsVisible && panelState.IsActiveInGroup && dockable.Owner is Dock.Model.Core.IDock)
                    {
                        dockControl.Factory.SetActiveDockable(dockable);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error restoring panel {panelState.PanelId}: {ex.Message}");
                }
            }

            // Restore Navigator expanded nodes
            if (state.NavigatorExpandedNodes.Count > 0)
            {
                // Expansion is applied after all panels, so the Navigator has been re-pinned by
                // then if it was saved visible.
                RestoreNavigatorExpandedNodes(state.NavigatorExpandedNodes);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Expands Navigator nodes whose ids were saved. If the tree is not yet in the visual tree, it
    /// tries again at most 10 times; once those are used up it gives up silently.
    /// </summary>
    private void RestoreNavigatorExpandedNodes(List<string> expandedIds, int retryCount = 0)
    {
        try
        {
            var navigatorTree = this.GetVisualDescendants()
                .OfType<TreeView>()
                .FirstOrDefault(tv => tv.Name == "NavigatorTreeView" || tv.GetVisualParent()?.GetType().Name.Contains("Navigator") == true);

            if (navigatorTree == null)
            {
                // The dock presents the Navigator's content after the restore has started; tried again up to
                // 10 times, 100 ms apart.
                if (retryCount < 10)
                {
                    Dispatcher.UIThread.Post(async () =>
                    {
                        await Task.Delay(100);
                        RestoreNavigatorExpandedNodes(expandedIds, retryCount + 1);
                    }, DispatcherPriority.Background);
                }
                return;
            }

            foreach (var item in navigatorTree.Items)
            {
                if (item is TreeViewItem treeItem)
                {
                    RestoreExpandedTreeViewItems(treeItem, expandedIds);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Ids are matched by Tag or Header text, so two nodes with the same header both expand when
    /// that text was saved.
    /// </summary>
    private void RestoreExpandedTreeViewItems(TreeViewItem item, List<string> expandedIds)
    {
        var nodeId = item.Tag?.ToString() ?? item.Header?.ToString() ?? "";
        if (!string.IsNullOrEmpty(nodeId) && expandedIds.Contains(nodeId))
        {
            item.IsExpanded = true;
        }

        // Children are walked whether or not their parent was expanded, so deeper saved nodes are
        // restored too.
        foreach (var child in item.Items)
        {
            if (child is TreeViewItem childItem)
            {
                RestoreExpandedTreeViewItems(childItem, expandedIds);
            }
        }
    }
}
