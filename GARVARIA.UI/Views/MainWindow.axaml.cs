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

    /// <summary>
    /// The key binder: F9 a new order, F11 full screen, F8 the active chart's options; Ctrl+M Market Watch,
    /// Ctrl+N Navigator, Ctrl+T / Ctrl+F9 the Trade panel's Trade tab, Ctrl+U the symbols, Ctrl+W / Ctrl+F4 close
    /// the active chart.
    /// </summary>
    private void OnHotKey(object? sender, KeyEventArgs e)
    {
        var activeChart = MdiChartService.Instance.GetActiveWindow();
        e.Handled = true;
        switch (e.KeyModifiers, e.Key)
        {
            case (KeyModifiers.None, Key.F9): TradingWindowManager.Instance.ShowNewTradeWindow(); break;
            case (KeyModifiers.None, Key.F11): WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen; break;
            case (KeyModifiers.None, Key.F8) when activeChart?.Content is Chart.StockChartView chart: chart.ShowOptions(); break;
            case (KeyModifiers.Control, Key.M): MainView.ToggleDockToolFromHotKey("MarketWatch"); break;
            case (KeyModifiers.Control, Key.N): MainView.ToggleDockToolFromHotKey("Navigator"); break;
            case (KeyModifiers.Control, Key.T or Key.F9): MainView.FocusTradePanelFromHotKey(); break;
            case (KeyModifiers.Control, Key.U): TradingWindowManager.Instance.ShowSymbolSpecificationWindow(); break;
            case (KeyModifiers.Control, Key.W or Key.F4) when activeChart != null: activeChart.RequestClose(); break;
            default: e.Handled = false; break;
        }
    }
}
