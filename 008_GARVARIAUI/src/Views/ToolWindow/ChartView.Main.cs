using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class ChartView : UserControl
{
}
