using Avalonia.Controls;
using Avalonia.Media;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// The legacy chart view. Its ScottPlot chart is not rebuilt; what serves is its drawing-settings
    /// dialogs, which a StockChart opens for one of its drawings through a hidden ChartView inside
    /// the chart (the dialogs need a control in the owner window).
    /// </summary>
    public partial class ChartView : UserControl
    {
        internal enum DrawingDialog { Color, LineStyle, LineWidth, Properties }

        /// <summary>The colour of each swatch of the colour picker, by its index.</summary>
        public static Color GetAvaloniaColorFromIndex(int index) => index switch
        {
            0 => Colors.Red,
            1 => Colors.Green,
            2 => Colors.Blue,
            3 => Colors.Yellow,
            4 => Colors.Orange,
            5 => Colors.Purple,
            6 => Colors.Black,
            7 => Colors.White,
            8 => Colors.Cyan,
            9 => Colors.Magenta,
            _ => Colors.Red
        };

        /// <summary>Opens one settings dialog for the drawing; changed runs after each change applied.</summary>
        internal void ShowDrawingDialog(DrawingDialog dialog, DrawingObject drawing, Action changed)
        {
            switch (dialog)
            {
                case DrawingDialog.Color: ShowColorPicker(new DrawingSettingsViewModel(drawing, changed)); break;
                case DrawingDialog.LineStyle: ShowLineStylePicker(new DrawingSettingsViewModel(drawing, changed)); break;
                case DrawingDialog.LineWidth: ShowLineWidthPicker(new DrawingSettingsViewModel(drawing, changed)); break;
                default: ShowDrawingSettings(new SelectableDrawingObject(drawing, changed)); break;
            }
        }
    }
}
