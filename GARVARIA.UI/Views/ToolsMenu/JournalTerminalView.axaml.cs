using Avalonia.Controls;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The Journal tool.</summary>
public partial class JournalTerminalView : UserControl
{
    public JournalTerminalView()
    {
        InitializeComponent();
        DataContext = App.Services?.GetService<JournalViewModel>();
    }
}
