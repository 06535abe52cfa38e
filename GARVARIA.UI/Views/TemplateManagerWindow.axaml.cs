using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The chart template manager window.</summary>
public partial class TemplateManagerWindow : Window
{
    public TemplateManagerWindow()
    {
        InitializeComponent();
    }
}
