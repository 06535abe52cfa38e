using Avalonia.Controls;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Navigator tool: the accounts tree and the support tabs.</summary>
public partial class NavigatorView : UserControl
{
    public NavigatorView()
    {
        InitializeComponent();
        // Its outer edges resize the Navigator against its neighbours in the dock.
        new PanelEdgeResizeHelper(this, "Navigator").Attach();
    }
}
