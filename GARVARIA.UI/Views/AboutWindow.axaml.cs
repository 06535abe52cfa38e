/*
 * Builds the About window from its paired markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The About window.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }
}
