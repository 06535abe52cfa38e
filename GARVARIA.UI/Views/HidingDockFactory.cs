using Dock.Model.Avalonia;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace GARVARIA.UI.Views;

/// <summary>
/// The main dock's factory: a closed tool is hidden, not destroyed, and a hidden tool's slot is remembered so it
/// comes back where it was. A dock left without tools is collapsed in place (it keeps its slot and its share of
/// the space for when a tool comes back).
/// </summary>
public class HidingDockFactory : Factory
{
    /// <summary>Where a hidden dockable sat: its owner and its index there.</summary>
    private sealed record Slot(IDock Owner, int Index);

    /// <summary>The slots of the dockables hidden by a close from their tab, by dock id.</summary>
    private static readonly Dictionary<string, Slot> SavedState = new();

    public static bool HasSavedState(string id) => SavedState.ContainsKey(id);

    /// <summary>Puts the dockable back into its saved slot (making its owner and the owner's ancestors visible first).</summary>
    public static bool RestoreFromSavedState(string id, IDockable dockable)
    {
        if (!SavedState.TryGetValue(id, out var slot) || slot.Owner.VisibleDockables == null) return false;
        if (slot.Owner is IDockable ownerDockable && !EnsureAncestorVisible(ownerDockable)) return false;

        if (dockable.Owner is IRootDock root && root.HiddenDockables?.Contains(dockable) == true)
            root.HiddenDockables.Remove(dockable);
        var list = slot.Owner.VisibleDockables;
        if (!list.Contains(dockable)) list.Insert(Math.Min(slot.Index, list.Count), dockable);
        dockable.Owner = slot.Owner;
        dockable.OriginalOwner = null;
        SavedState.Remove(id);
        return true;
    }

    /// <summary>
    /// Makes the dockable and every dock above it up to the root shown: listed by its owner and not collapsed as
    /// empty. False when the chain does not reach a root dock.
    /// </summary>
    public static bool EnsureAncestorVisible(IDockable dockable)
    {
        var current = dockable;
        for (int walk = 0; walk < 64 && current is not IRootDock; walk++)
        {
            // A dock marked empty stays collapsed whatever goes back into it.
            if (current is IDock) current.IsEmpty = false;
            if (current.Owner is not IDock owner || owner.VisibleDockables == null) return false;
            if (!owner.VisibleDockables.Contains(current)) owner.VisibleDockables.Add(current);
            current = owner;
        }
        return current is IRootDock;
    }

    public static void ClearSavedState() => SavedState.Clear();

    /// <summary>A tool closed from its tab is remembered in its slot before the dock hides it.</summary>
    public override void HideDockable(IDockable dockable)
    {
        var owner = dockable.Owner as IDock;
        if (owner?.VisibleDockables?.IndexOf(dockable) is >= 0 and var index)
            SavedState[dockable.Id ?? string.Empty] = new Slot(owner, index);
        base.HideDockable(dockable);
        if (owner != null) CollapseEmptyAncestors(owner);
    }

    /// <summary>Collapses the docks left without any tool, going up while they empty (they stay in the layout).</summary>
    public void CollapseEmptyAncestors(IDock dock)
    {
        IDockable? current = dock;
        while (current is IDock { IsCollapsable: true } empty and not IRootDock
               && empty.VisibleDockables?.Any(d => d is not IProportionalDockSplitter && !(d is IDock && d.IsEmpty)) != true)
        {
            empty.IsEmpty = true;
            current = empty.Owner;
        }
    }
}
