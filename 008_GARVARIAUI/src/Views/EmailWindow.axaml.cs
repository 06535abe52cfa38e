using Avalonia.Controls;

namespace GARVARIA.UI.Views;

/// <summary>Shows one mail of the mailbox.</summary>
public partial class EmailWindow : Window
{
    public EmailWindow(ulong mailId)
    {
        InitializeComponent();
    }
}
