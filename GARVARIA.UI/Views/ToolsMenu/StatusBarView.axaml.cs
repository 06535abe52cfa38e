using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The status bar: connection, account, server and leverage.</summary>
public partial class StatusBarView : UserControl
{
    public StatusBarView()
    {
        InitializeComponent();
    }
}
