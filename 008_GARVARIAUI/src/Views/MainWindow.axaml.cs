using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

/// <summary>The program's main window: the main view from the service container.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Content = App.Services!.GetRequiredService<MainView>();
        UpdateTitle();
        ManagerEventBus.Instance.AccountChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTitle);
        // Tunnel, so the hot keys work whichever control has the focus.
        AddHandler(KeyDownEvent, OnHotKey, RoutingStrategies.Tunnel);
        // Closing the window (or Exit, whose shutdown closes it) saves the workspace; a programmatic shutdown
        // raises no ShutdownRequested.
        Closing += (_, _) => App.SaveWorkspace();
    }

    public MainView MainView => (MainView)Content!;

    /// <summary>The brand, the session's account and server.</summary>
    private void UpdateTitle()
    {
        var session = BriveTraClientService.Instance.Client?.Session;
        Title = session?.AccountId is { } account
            ? $"{Brand.DisplayName} - {account.Value} - {session.ServerName ?? AuthenticationService.Instance.Server}"
            : Brand.DisplayName;
    }

    /// <summary>The key binder: Ctrl+M Market Watch, Ctrl+N Navigator, Ctrl+T the Trade panel, F9 a new order.</summary>
    private void OnHotKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F9 && e.KeyModifiers == KeyModifiers.None)
        {
            TradingWindowManager.Instance.ShowNewTradeWindow();
            e.Handled = true;
        }
        if (e.KeyModifiers == KeyModifiers.Control)
        {
            switch (e.Key)
            {
                case Key.M: MainView.ToggleDockToolFromHotKey("MarketWatch"); e.Handled = true; break;
                case Key.N: MainView.ToggleDockToolFromHotKey("Navigator"); e.Handled = true; break;
                case Key.T: MainView.FocusTradePanelFromHotKey(); e.Handled = true; break;
            }
        }
    }
}
