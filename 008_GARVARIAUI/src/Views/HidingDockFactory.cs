using Dock.Model.Avalonia;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Views;

/// <summary>
/// The main dock's factory: a closed tool is hidden, not destroyed, and a hidden tool's slot is remembered so it
/// comes back where it was.
/// </summary>
public class HidingDockFactory : Factory
{
    /// <summary>Where a hidden dockable sat: its owner, its index there and the splitter that went with it.</summary>
    private sealed record Slot(IDock Owner, int Index, IDockable? Splitter, bool SplitterAfter);

    /// <summary>The slots of the dockables hidden by a close or collapsed as empty, by dock id.</summary>
    private static readonly Dictionary<string, Slot> SavedState = new();

    public static bool HasSavedState(string id) => SavedState.ContainsKey(id);

    /// <summary>Puts the dockable back into its saved slot (making its owner's ancestors visible first).</summary>
    public static bool RestoreFromSavedState(string id, IDockable dockable)
    {
        if (!SavedState.TryGetValue(id, out var slot) || slot.Owner.VisibleDockables == null) return false;
        if (slot.Owner is IDockable ownerDockable && !EnsureAncestorVisible(ownerDockable)) return false;

        if (dockable.Owner is IRootDock root && root.HiddenDockables?.Contains(dockable) == true)
            root.HiddenDockables.Remove(dockable);
        Insert(slot, dockable);
        slot.Owner.IsEmpty = false;
        dockable.Owner = slot.Owner;
        dockable.OriginalOwner = null;
        SavedState.Remove(id);
        return true;
    }

    /// <summary>
    /// Makes every dock between the dockable and the root list its child again (putting collapsed docks back into
    /// their saved slots), none of them shown as empty; false when the chain does not reach a root dock.
    /// </summary>
    public static bool EnsureAncestorVisible(IDockable dockable)
    {
        var current = dockable;
        for (int walk = 0; walk < 64 && current is not IRootDock; walk++)
        {
            // A dock the factory emptied stays collapsed while IsEmpty is set, whatever goes back into it.
            if (current is IDock) current.IsEmpty = false;
            if (current.Owner is not IDock owner || owner.VisibleDockables == null) return false;
            if (!owner.VisibleDockables.Contains(current))
            {
                if (current.Id != null && SavedState.TryGetValue(current.Id, out var slot) && ReferenceEquals(slot.Owner, owner))
                {
                    Insert(slot, current);
                    SavedState.Remove(current.Id);
                }
                else
                {
                    owner.VisibleDockables.Add(current);
                }
            }
            current = owner;
        }
        return current is IRootDock;
    }

    public static void ClearSavedState() => SavedState.Clear();

    /// <summary>A tool closed from its tab is remembered in its slot before the dock hides it.</summary>
    public override void HideDockable(IDockable dockable)
    {
        var owner = dockable.Owner as IDock;
        Remember(dockable);
        base.HideDockable(dockable);
        if (owner != null) CollapseEmptyAncestors(owner);
    }

    /// <summary>Takes docks left without any dockable out of the layout, going up while they empty.</summary>
    public void CollapseEmptyAncestors(IDock dock)
    {
        var current = dock;
        while (current is not IRootDock && current.IsCollapsable
               && current.Owner is IDock owner && owner.VisibleDockables != null
               && owner.VisibleDockables.Contains(current)
               && current.VisibleDockables?.Any(d => d is not IProportionalDockSplitter) != true)
        {
            Remember(current);
            var slot = SavedState[current.Id ?? string.Empty];
            owner.VisibleDockables.Remove(current);
            if (slot.Splitter != null) owner.VisibleDockables.Remove(slot.Splitter);
            if (ReferenceEquals(owner.ActiveDockable, current))
                owner.ActiveDockable = owner.VisibleDockables.FirstOrDefault(d => d is not IProportionalDockSplitter);
            current = owner;
        }
    }

    private static void Remember(IDockable dockable)
    {
        if (dockable.Owner is not IDock owner || owner.VisibleDockables == null) return;
        var list = owner.VisibleDockables;
        var index = list.IndexOf(dockable);
        if (index < 0) return;
        // The splitter before the dockable goes with it; the first child takes the one after it.
        IDockable? splitter = null;
        bool after = false;
        if (index > 0 && list[index - 1] is IProportionalDockSplitter before) splitter = before;
        else if (index + 1 < list.Count && list[index + 1] is IProportionalDockSplitter next) { splitter = next; after = true; }
        SavedState[dockable.Id ?? string.Empty] = new Slot(owner, splitter != null && !after ? index - 1 : index, splitter, after);
    }

    private static void Insert(Slot slot, IDockable dockable)
    {
        var list = slot.Owner.VisibleDockables!;
        if (list.Contains(dockable)) return;
        var index = Math.Min(slot.Index, list.Count);
        var withSplitter = slot.Splitter != null && !list.Contains(slot.Splitter) && list.Count > 0;
        if (withSplitter && !slot.SplitterAfter)
        {
            list.Insert(index, slot.Splitter!);
            list.Insert(index + 1, dockable);
        }
        else
        {
            list.Insert(index, dockable);
            if (withSplitter) list.Insert(index + 1, slot.Splitter!);
        }
    }
}
