using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Recycling;
using Avalonia.Controls.Recycling.Model;
using Avalonia.VisualTree;

namespace GARVARIA.UI.Views;

/// <summary>
/// Keeps the view of each tool of the main dock (keyed by the tool's id), so a hidden tool shown again gets its own
/// view back rather than a second one built beside the first, which stays bound to the view models. The host of a
/// hidden tool is out of the layout and never lets go of the view by itself, so a cached view is taken from it first.
/// </summary>
public sealed class ToolViewRecycling : IControlRecycling
{
    private readonly ControlRecycling _cache = new() { TryToUseIdAsKey = true };

    public bool TryToUseIdAsKey
    {
        get => _cache.TryToUseIdAsKey;
        set => _cache.TryToUseIdAsKey = value;
    }

    public bool TryGetValue(object? data, out object? control)
    {
        if (!_cache.TryGetValue(data, out control)) return false;
        if (control is Control view && view.GetVisualParent() is ContentPresenter host && host.GetVisualRoot() == null)
        {
            host.Content = null;
            host.UpdateChild();
        }
        return true;
    }

    public void Add(object data, object control) => _cache.Add(data, control);

    public object? Build(object? data, object? existing, object? parent) => _cache.Build(data, existing, parent);

    public void Clear() => _cache.Clear();
}
