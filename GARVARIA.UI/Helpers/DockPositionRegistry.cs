using Dock.Model.Core;

namespace GARVARIA.UI.Helpers;

/// <summary>Records where each dockable of the layout sits, so a hidden one can be found and put back.</summary>
public sealed class DockPositionRegistry
{
    public static DockPositionRegistry Instance { get; } = new();

    private readonly Dictionary<string, IDockable> _dockables = new();
    private int _suspended;

    public void InitializeFrom(IDockable root) => Resync(root);

    public void Resync(IDockable root)
    {
        if (_suspended > 0) return;
        _dockables.Clear();
        Walk(root);
    }

    public IDockable? GetDockable(string id) => _dockables.TryGetValue(id, out var d) ? d : null;

    /// <summary>Stops recording until the returned handle is disposed.</summary>
    public IDisposable Suspend()
    {
        _suspended++;
        return new Resume(this);
    }

    private void Walk(IDockable dockable)
    {
        if (!string.IsNullOrEmpty(dockable.Id)) _dockables[dockable.Id] = dockable;
        if (dockable is IDock dock && dock.VisibleDockables != null)
            foreach (var child in dock.VisibleDockables) Walk(child);
    }

    private sealed class Resume(DockPositionRegistry registry) : IDisposable
    {
        public void Dispose() => registry._suspended--;
    }
}
