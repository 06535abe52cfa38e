using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The toolbar under the menu bar: timeframes, drawing tools and chart actions.</summary>
public partial class ConfigurableToolbarView : UserControl
{
    public ConfigurableToolbarView()
    {
        InitializeComponent();
    }
}
