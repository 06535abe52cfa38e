using Avalonia.Controls;

namespace GARVARIA.UI.Controls;

/// <summary>A chart window inside the MDI host.</summary>
public class MdiWindow : ContentControl
{
    public string ChartId { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public int Timeframe { get; set; }

    public event EventHandler? CloseRequested;
    public event EventHandler? Activated;

    public void BringToFront()
    {
        if (Parent is Panel panel)
        {
            var top = panel.Children.OfType<MdiWindow>().Select(w => w.ZIndex).DefaultIfEmpty(0).Max();
            ZIndex = top + 1;
        }
        Activated?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
