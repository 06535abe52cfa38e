/*
 * Builds the forex calculator window from its paired markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The forex calculator window.</summary>
public partial class ForexCalculatorWindow : Window
{
    public ForexCalculatorWindow()
    {
        InitializeComponent();
    }
}
