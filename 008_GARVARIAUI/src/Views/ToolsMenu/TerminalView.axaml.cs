using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Trade Panel tool: positions, pending orders and the account footer.</summary>
public partial class TerminalView : UserControl
{
    public TerminalView()
    {
        InitializeComponent();
    }
}
