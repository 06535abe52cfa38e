/*
 * Builds the devices window from its paired markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The devices window.</summary>
public partial class DevicesWindow : Window
{
    public DevicesWindow()
    {
        InitializeComponent();
    }
}
