using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>Lists the program's hot keys.</summary>
public partial class HotKeysWindow : Window
{
    public HotKeysWindow()
    {
        InitializeComponent();
    }
}
