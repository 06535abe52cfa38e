using GARVARIA.UI.Chart.Drawing;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models
{
    /// <summary>A drawing as the settings dialog edits it.</summary>
    public class SelectableDrawingObject
    {
        public SelectableDrawingObject(DrawingObject drawing, Action? changed = null)
        {
            Drawing = drawing;
            DrawingSettings = new DrawingSettings(drawing, changed);
        }

        public DrawingObject Drawing { get; }
        public DrawingSettings DrawingSettings { get; }
    }

    /// <summary>Name, visibility and lock of a drawing, written straight to it.</summary>
    public class DrawingSettings
    {
        private readonly DrawingObject _drawing;
        private readonly Action? _changed;

        public DrawingSettings(DrawingObject drawing, Action? changed)
        {
            _drawing = drawing;
            _changed = changed;
        }

        public string Name
        {
            get => _drawing.Name;
            set { _drawing.Name = value; _changed?.Invoke(); }
        }

        public bool IsVisible
        {
            get => _drawing.IsVisible;
            set { _drawing.IsVisible = value; _changed?.Invoke(); }
        }

        public bool IsLocked
        {
            get => _drawing.IsLocked;
            set { _drawing.IsLocked = value; _changed?.Invoke(); }
        }
    }
}
