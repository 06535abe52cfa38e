/*
 * Hosts a login view model. The parameterless form builds a fresh model with the demo section
 * collapsed. The model's LoggedIn event closes the window with true. Its registration callback
 * shows a modal success window and returns whether the user asked to log in.
 */
using Avalonia.Controls;
using GARVARIA.UI.MessageWindow;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>The login window: closes with true once logged in.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow() : this(new LoginViewModel(), expandDemo: false) { }

    public LoginWindow(LoginViewModel viewModel, bool expandDemo)
    {
        InitializeComponent();
        DataContext = ViewModel = viewModel;
        DemoExpander.IsExpanded = expandDemo;
        viewModel.LoggedIn += () => Close(true);
        viewModel.ShowRegistrationSuccess = async data =>
        {
            var window = new AccountCreationSuccessWindow(data);
            await window.ShowDialog(this);
            return window.LoginRequested;
        };
    }

    public LoginViewModel ViewModel { get; }
}
