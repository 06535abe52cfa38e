/*
 * Code-behind of the user search window; it only loads its markup.
 */
using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>The user search window.</summary>
public partial class UserSearchWindow : Window
{
    public UserSearchWindow()
    {
        InitializeComponent();
    }
}
