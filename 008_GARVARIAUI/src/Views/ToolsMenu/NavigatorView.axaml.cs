using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Navigator tool: the accounts tree and the support tabs.</summary>
public partial class NavigatorView : UserControl
{
    public NavigatorView()
    {
        InitializeComponent();
    }
}
