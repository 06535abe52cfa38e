using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Journal tool.</summary>
public partial class JournalTerminalView : UserControl
{
    public JournalTerminalView()
    {
        InitializeComponent();
    }
}
