using Avalonia.Controls;
using GARVARIA.UI.Helpers;

namespace GARVARIA.UI.Views;

/// <summary>Lists the program's hot keys.</summary>
public partial class HotKeysWindow : Window
{
    public HotKeysWindow()
    {
        InitializeComponent();
        DataGridAutoSizeHelper.Apply(HotKeysGrid);
    }
}
