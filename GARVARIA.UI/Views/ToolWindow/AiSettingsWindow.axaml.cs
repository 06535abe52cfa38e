using Avalonia.Controls;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>The AI settings dialog, opened from the assistant panel and the academy window.</summary>
public partial class AiSettingsWindow : Window
{
    public AiSettingsWindow()
    {
        InitializeComponent();
        var vm = new AiSettingsViewModel();
        vm.CloseRequested += Close;
        DataContext = vm;
    }
}
