using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DaltaVex.Services;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.TextDisclaimer;
using GARVARIA.UI.Views;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>The menu bar of the main window.</summary>
public partial class MainMenuView : UserControl
{
    /// <summary>Asks the main view to show the tool with this id.</summary>
    public event EventHandler<string>? ShowToolRequested;

    /// <summary>Asks the main view to show or hide the tool with this id.</summary>
    public event EventHandler<string>? ToggleToolRequested;

    /// <summary>Raised when the active chart window changes (null: none).</summary>
    public static event Action<object?>? ActiveWindowChanged;

    public MainMenuView()
    {
        InitializeComponent();
        NotebooksMenu.SetupMenuItems(new ConfigurationService());
    }

    private MainView? MainView => this.FindAncestorOfType<MainView>();

    /// <summary>View menu: each tool's check mark shows whether the main view shows it.</summary>
    private void OnViewMenuOpened(object? sender, RoutedEventArgs e)
    {
        var mainView = MainView;
        if (mainView == null) return;
        foreach (var item in ViewMenu.Items.OfType<MenuItem>())
        {
            if (item.ToggleType == MenuItemToggleType.CheckBox && item.Tag is string toolId)
                item.IsChecked = mainView.IsToolVisible(toolId);
        }
        AiAssistantMenuItem.IsChecked = AiChatPanelService.Instance.IsVisible;
    }

    /// <summary>Shows or hides the tool (its View menu id: the bottom-pane tools' dock ids end in "Tool").</summary>
    private void OnToggleToolClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string toolId }) return;
        RequestToggleTool(toolId switch
        {
            "History" => "HistoryTool",
            "Journal" => "JournalTool",
            "Mailbox" => "MailboxTool",
            "Alerts" => "AlertsTool",
            _ => toolId
        });
    }

    private void OnShowToolClick(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string toolId }) RequestShowTool(toolId);
    }

    private void OnAiAssistantClick(object? sender, RoutedEventArgs e) => AiChatPanelService.Instance.Toggle();

    private void OnResetLayoutClick(object? sender, RoutedEventArgs e) => MainView?.ResetDockLayout();

    private async void OnResetInterfaceClick(object? sender, RoutedEventArgs e)
    {
        if (MainView is { } mainView) await SafelyAsync(mainView.ResetInterfaceAsync);
    }

    private void OnNewOrderClick(object? sender, RoutedEventArgs e) => TradingWindowManager.Instance.ShowNewTradeWindow();

    /// <summary>Tools and Help: the window named by the item's tag, through the window manager (one window at a time).</summary>
    private void OnToolWindowClick(object? sender, RoutedEventArgs e)
    {
        var windows = TradingWindowManager.Instance;
        switch ((sender as MenuItem)?.Tag as string)
        {
            case "TaskManager": windows.ShowTaskManagerWindow(); break;
            case "HotKeys": windows.ShowHotKeysWindow(); break;
            case "Devices": windows.ShowDevicesWindow(); break;
            case "UserProfile": windows.ShowUserProfileWindow(); break;
            case "UserSearch": windows.ShowUserSearchWindow(); break;
            case "SymbolSpecification": windows.ShowSymbolSpecificationWindow(); break;
            case "TemplateManager": windows.ShowTemplateManagerWindow(); break;
            case "SoundSettings": windows.ShowSoundSettingsWindow(); break;
            case "ForexCalculator": windows.ShowForexCalculatorWindow(); break;
            case "Calculator": windows.ShowCalculatorWindow(); break;
            case "About": windows.ShowAboutWindow(); break;
        }
    }

    private void OnRiskDisclosureClick(object? sender, RoutedEventArgs e) => DisclaimerWindow.ForRiskDisclosure().ShowPinnedToMain();

    private void OnEulaClick(object? sender, RoutedEventArgs e) => DisclaimerWindow.ForEula().ShowPinnedToMain();

    public static void NotifyActiveWindowChanged(object? activeWindow) => ActiveWindowChanged?.Invoke(activeWindow);

    protected void RequestShowTool(string toolId) => ShowToolRequested?.Invoke(this, toolId);

    protected void RequestToggleTool(string toolId) => ToggleToolRequested?.Invoke(this, toolId);

    private async void OnLoginToAccountClick(object? sender, RoutedEventArgs e) => await SafelyAsync(() => App.LoginToAnotherAccountAsync(demo: false));

    private async void OnOpenDemoAccountClick(object? sender, RoutedEventArgs e) => await SafelyAsync(() => App.LoginToAnotherAccountAsync(demo: true));

    private async void OnLogoutClick(object? sender, RoutedEventArgs e) => await SafelyAsync(App.LogoutAsync);

    private void OnExitClick(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    /// <summary>A menu action's failure (e.g. the server unreachable) goes to the journal and a toast, not out of the handler.</summary>
    private static async Task SafelyAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Error, $"Menu action failed: {ex.Message}");
            ToastService.Instance.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// File menu opened: New Chart lists the login's symbols (each opens its chart); Switch Account lists the other
    /// accounts of this login and the saved accounts, each switching to it on click.
    /// </summary>
    private async void OnFileMenuOpened(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, FileMenu)) return;
        var symbols = (App.Services?.GetService(typeof(ViewModels.SymbolsViewModel)) as ViewModels.SymbolsViewModel)?.Symbols.ToList() ?? new();
        NewChartMenu.ItemsSource = symbols.Count > 0
            ? symbols.Select(s =>
            {
                var item = new MenuItem { Header = s.Symbol };
                item.Click += (_, _) => ChartHelper.OpenChart(s.Symbol, s.SymbolId);
                return item;
            }).ToList()
            : new List<MenuItem> { new() { Header = "(no symbols)", IsEnabled = false } };

        var items = new List<MenuItem>();
        await SafelyAsync(async () =>
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null || !client.IsAuthenticated) return;
            foreach (var account in await client.GetAccessibleAccountsAsync())
            {
                var id = account.Id;
                var item = new MenuItem { Header = $"#{id.Value}", IsEnabled = client.Session.AccountId != id };
                item.Click += async (_, _) => await SafelyAsync(() => App.SwitchTradingAccountAsync(id));
                items.Add(item);
            }
        });
        var active = AccountsManagerService.Instance.GetActiveAccount();
        foreach (var saved in AccountsManagerService.Instance.GetAllAccounts().Where(a => a != active))
        {
            var item = new MenuItem { Header = $"{saved.Login} ({saved.Server})" };
            item.Click += async (_, _) => await SafelyAsync(() => App.SwitchSavedAccountAsync(saved.Login, saved.Server));
            items.Add(item);
        }
        SwitchAccountMenu.ItemsSource = items.Count > 0 ? items : new List<MenuItem> { new() { Header = "(no other account)", IsEnabled = false } };
    }
}
