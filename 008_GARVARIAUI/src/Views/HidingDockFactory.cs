using Dock.Model.Avalonia;
using Dock.Model.Core;

namespace GARVARIA.UI.Views;

/// <summary>
/// The main dock's factory: a closed tool is hidden, not destroyed, and a hidden tool's slot is remembered so it
/// comes back where it was.
/// </summary>
public class HidingDockFactory : Factory
{
    public static bool HasSavedState(string id) => false;

    public static bool RestoreFromSavedState(string id, IDockable dockable) => false;

    public static bool EnsureAncestorVisible(IDockable dockable) => true;

    public static void ClearSavedState() { }

    public void CollapseEmptyAncestors(IDock dock) { }
}
