using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The user profile window.</summary>
public partial class UserProfileWindow : Window
{
    public UserProfileWindow()
    {
        // Loads the window's AXAML layout; named controls are unset before this call.
        InitializeComponent();
    }
}
