using Avalonia.Controls;

namespace GARVARIA.UI.Views;

public partial class TaskManagerWindow : Window
{
    public TaskManagerWindow()
    {
        InitializeComponent();
    }
}
