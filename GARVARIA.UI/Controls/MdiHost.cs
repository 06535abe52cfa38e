using Avalonia;
using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>
/// The area of the Charts tool that holds the MDI chart windows: a maximized window fills it, the others stand
/// at their own bounds; any other child (the welcome view) fills it.
/// </summary>
public class MdiHost : Panel
{
    public MdiHost()
    {
        ClipToBounds = true;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(child is MdiWindow { IsMaximized: false } w ? w.WindowBounds.Size : availableSize);
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
            child.Arrange(child is MdiWindow { IsMaximized: false } w ? w.WindowBounds : new Rect(finalSize));
        return finalSize;
    }
}
