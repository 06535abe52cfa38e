using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>The Market Watch tool: the symbols of the login with live quotes.</summary>
public partial class MarketWatchView : UserControl
{
    public MarketWatchView()
    {
        InitializeComponent();
    }
}
