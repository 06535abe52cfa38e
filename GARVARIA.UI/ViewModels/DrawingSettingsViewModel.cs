using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.ViewModels;

/// <summary>Applies the colour, line pattern and width chosen in the drawing dialogs to one drawing.</summary>
public class DrawingSettingsViewModel
{
    private readonly DrawingObject _drawing;
    private readonly Action? _changed;

    public DrawingSettingsViewModel(DrawingObject drawing, Action? changed = null)
    {
        _drawing = drawing;
        _changed = changed;
    }

    public void SetColor(int colorIndex)
    {
        _drawing.LineColor = ChartView.GetAvaloniaColorFromIndex(colorIndex);
        _changed?.Invoke();
    }

    /// <summary>0 solid, 1 dotted, 2 dashed, 3 dash-dot.</summary>
    public void SetLinePattern(int pattern)
    {
        _drawing.LinePattern = pattern;
        _changed?.Invoke();
    }

    public void SetThickness(int width)
    {
        _drawing.Thickness = width;
        _changed?.Invoke();
    }
}
