using Avalonia.Controls;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

/// <summary>The program's main window: the main view from the service container.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Content = App.Services!.GetRequiredService<MainView>();
        var session = BriveTraClientService.Instance.Client?.Session;
        Title = session?.AccountId is { } account
            ? $"{Brand.DisplayName} - {account.Value} - {session.ServerName ?? AuthenticationService.Instance.Server}"
            : Brand.DisplayName;
    }

    public MainView MainView => (MainView)Content!;
}
