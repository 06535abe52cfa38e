using Avalonia.Controls;
using Avalonia.Interactivity;
using GARVARIA.UI.ViewModels.Window;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>The Partial TP/SL window of a position or pending order.</summary>
public partial class PartialTpSlWindow : Window
{
    public PartialTpSlWindow()
    {
        InitializeComponent();
    }

    public PartialTpSlWindow(PartialTpSlWindowViewModel viewModel) : this()
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += Close;
    }

    public PartialTpSlWindowViewModel? ViewModel { get; }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
