using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Services;
using GARVARIA.Application.Update;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI;

/// <summary>
/// The program: builds the service container, checks for an update, logs in (the last saved account by itself,
/// else through the login window) and shows the main window; logout, login to another account and account switch.
/// </summary>
public partial class App : Avalonia.Application
{
    /// <summary>The program's service container, built at start.</summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>Set once the workspace of the logged-in user has been restored.</summary>
    public static bool WorkspaceRestoreCompleted { get; set; }

    /// <summary>While set, shutdown and logout don't save the layout (e.g. during a reset of the interface).</summary>
    public static bool SuppressShutdownPersistence { get; set; }

    public static MainWindow? MainWindow { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = ConfigureServices();
        Helpers.EnglishOnlyTextInputFilter.Register();
        // The next login (another user, or the same after a logout) starts from the default layout with no charts;
        // its own workspace is then restored. The leaving user's was saved before the logout.
        AuthenticationService.Instance.OnLoggedOut += () => Dispatcher.UIThread.Invoke(() => MainWindow?.MainView.ClearWorkspace());
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.ShutdownRequested += (_, _) => SaveWorkspace();
            Dispatcher.UIThread.Post(async () => await StartAsync(desktop));
        }
        base.OnFrameworkInitializationCompleted();
    }

    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ChartDataService>();
        services.AddSingleton<SymbolCacheService>();
        services.AddSingleton<TickCacheService>();
        services.AddSingleton<IndicatorCacheService>();
        services.AddSingleton<WorkspacePersistenceService>();
        services.AddSingleton<DockStatePersistenceService>();
        services.AddSingleton<UISettingsPersistenceService>();
        services.AddSingleton<SymbolsViewModel>();
        services.AddSingleton<DetailsViewModel>();
        services.AddSingleton<TicksViewModel>();
        services.AddSingleton<DataViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<JournalViewModel>();
        services.AddSingleton<ChartViewModel>();
        services.AddSingleton<ToolbarConfigurationViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<TradePanelViewModel>();
        services.AddTransient<MainView>();
        services.AddSingleton<AlertsViewModel>();
        services.AddSingleton<NewsViewModel>();
        services.AddSingleton<MailboxViewModel>();
        return services.BuildServiceProvider();
    }

    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var updateWindow = await CheckForUpdateAsync();
        if (updateWindow != null)
        {
            var closed = new TaskCompletionSource();
            updateWindow.Closed += (_, _) => closed.TrySetResult();
            updateWindow.Show();
            await closed.Task;
        }

        if (!(IsKnownServer(AccountsManagerService.Instance.GetLastActiveAccount()?.Server) && await AccountsManagerService.Instance.AutoLoginAsync())
            && !await ShowLoginAsync(demo: false))
        {
            desktop.Shutdown();
            return;
        }
        ShowMainWindow();
    }

    /// <summary>A saved account logs in only on a server of the servers file (never on the accounts service's fallback address).</summary>
    private static bool IsKnownServer(string? server)
        => !string.IsNullOrEmpty(server) && CompaniesRepository.Instance.GetBaseUrlByCompanyName(server) != null;

    /// <summary>Asks the update server; returns the update window when a newer version is offered.</summary>
    public static async Task<UpdateWindow?> CheckForUpdateAsync()
    {
        var result = await UpdateService.Instance.CheckForUpdatesAsync();
        return result.Outcome == UpdateCheckOutcome.UpdateAvailable && result.Info != null
            ? new UpdateWindow(result.Info, ThemeService.Instance)
            : null;
    }

    /// <summary>Shows the login window (over the main window when it is visible); true once logged in.</summary>
    public static async Task<bool> ShowLoginAsync(bool demo)
    {
        var window = new LoginWindow(new LoginViewModel(), demo);
        if (MainWindow is { IsVisible: true } owner)
            return await window.ShowDialog<bool>(owner);

        var done = new TaskCompletionSource<bool>();
        window.Closed += (_, _) => done.TrySetResult(AuthenticationService.Instance.IsAuthenticated);
        window.Show();
        return await done.Task;
    }

    /// <summary>Shows the main window (built once) and the brand's logo.</summary>
    public static MainWindow ShowMainWindow()
    {
        if (MainWindow == null)
        {
            MainWindow = new MainWindow();
            MainWindow.Closed += (_, _) =>
            {
                if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
            };
            if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime) lifetime.MainWindow = MainWindow;
        }
        MainWindow.Show();
        BrandIconService.Initialize();
        return MainWindow;
    }

    /// <summary>Saves the layout of the logged-in user, unless suppressed.</summary>
    public static void SaveWorkspace()
    {
        if (SuppressShutdownPersistence || !AuthenticationService.Instance.IsAuthenticated) return;
        MainWindow?.MainView.SaveUserLayout();
    }

    /// <summary>Logs out and goes back to the login window; closing it ends the program.</summary>
    public static async Task LogoutAsync()
    {
        SaveWorkspace();
        var auth = AuthenticationService.Instance;
        await AccountSwitchService.PrepareForAccountSwitchAsync(auth.UserName, auth.Server, null, null);
        await BriveTraClientService.Instance.LogoutAsync();
        // The old session's windows go with it: hidden with the main window, they would stop the next session's opening.
        TradingWindowManager.Instance.CloseAllWindows();
        foreach (var window in MainWindow?.OwnedWindows.ToList() ?? []) window.Close();
        MainWindow?.Hide();
        if (await ShowLoginAsync(demo: false))
            AfterLoginToAnotherAccount();
        else if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    /// <summary>File menu: logs in to another account (or opens a demo account) from the login window.</summary>
    public static async Task LoginToAnotherAccountAsync(bool demo)
    {
        SaveWorkspace();
        if (await ShowLoginAsync(demo)) AfterLoginToAnotherAccount();
        else if (!AuthenticationService.Instance.IsAuthenticated) await LogoutAsync();
    }

    /// <summary>Switches to a saved account (its own login and server); when that login fails, back to the login window.</summary>
    public static async Task<bool> SwitchSavedAccountAsync(string login, string server)
    {
        if (!IsKnownServer(server)) return false;
        SaveWorkspace();
        var auth = AuthenticationService.Instance;
        await AccountSwitchService.PrepareForAccountSwitchAsync(auth.UserName, auth.Server, login, server);
        if (BriveTraClientService.Instance.Client is { IsAuthenticated: true } old) await old.LogoutAsync();
        auth.Logout();
        if (!await AccountsManagerService.Instance.SwitchToAccount(login, server))
        {
            await LogoutAsync();
            return false;
        }
        AfterLoginToAnotherAccount();
        return true;
    }

    /// <summary>Switches to another trading account of the logged-in user.</summary>
    public static async Task SwitchTradingAccountAsync(AccountId accountId)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;
        await client.SwitchAccountAsync(accountId);
        ManagerEventBus.Instance.PublishAccountChanged(accountId);
    }

    private static void AfterLoginToAnotherAccount()
    {
        ShowMainWindow();
        if (BriveTraClientService.Instance.Client?.Session.AccountId is { } accountId)
            ManagerEventBus.Instance.PublishAccountChanged(accountId);
    }
}
