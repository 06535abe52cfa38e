using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>Shows a symbol's contract specification.</summary>
public partial class SymbolSpecificationWindow : Window
{
    public SymbolSpecificationWindow()
    {
        InitializeComponent();
    }
}
