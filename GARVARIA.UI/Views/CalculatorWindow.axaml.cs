/*
 * Builds the calculator window from its paired markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The calculator window.</summary>
public partial class CalculatorWindow : Window
{
    public CalculatorWindow()
    {
        InitializeComponent();
    }
}
