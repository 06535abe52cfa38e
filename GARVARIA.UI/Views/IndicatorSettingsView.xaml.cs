/*
 * Code-behind for a window whose content is defined entirely in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GARVARIA.UI.Views;

public partial class IndicatorSettingsView : Window
{
    public IndicatorSettingsView()
    {
        // Loads the XAML layout; its controls don't exist before this call.
        InitializeComponent();
    }
}
