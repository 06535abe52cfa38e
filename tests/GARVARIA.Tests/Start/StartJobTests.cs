/*
 * Exercises the program's start-up and session flows in a headless Avalonia session. Each test
 * drives App, a LoginViewModel, the windows those flows open or the main menu. It then checks the
 * shared Instance services that hold the authentication state, the client session, the saved
 * accounts and the account events. Those services and the fixture's configuration outlive a single
 * test. Tests that change configuration or add an event handler restore it in finally, and the
 * xUnit "Singletons" collection keeps these tests from running in parallel.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using GARVARIA.Application.Update;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Tests.Trading;
using GARVARIA.UI;
using GARVARIA.UI.MessageWindow;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.Tests.Start;

/// <summary>The program's start jobs, through App and the login window's model against the stand-in.</summary>
[Collection("Singletons")]
public sealed class StartJobTests(StandInServerFixture server) : UiTestBase(server)
{
    /// <summary>
    /// Raises the Click routed event directly, so buttons react without pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Builds a fresh LoginViewModel for the fixture's company and runs its login command. The
    /// model is returned so callers can read ErrorMessage.
    /// </summary>
    private async Task<LoginViewModel> LoginAsync(string login, string password)
    {
        var vm = new LoginViewModel { Server = Company, Login = login, Password = password };
        await vm.LoginCommand.ExecuteAsync(null);
        return vm;
    }

    [AvaloniaFact]
    public async Task UpdateCheck_OffersOnlyANewerVersion_RemindLaterGoesOn()
    {
        // With the server's starting configuration no update is offered, so the check returns no
        // window.
        Assert.Null(await App.CheckForUpdateAsync());

        // Raising the configured version to 9.9.9 makes the check see a newer version and return a
        // window.
        Server.App.Configuration["Update:Version"] = "9.9.9";
        try
        {
            var window = await App.CheckForUpdateAsync();
            Assert.NotNull(window);
            window!.Show();
            var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            // One text block starts with the offered version, for example "Version 9.9.9".
            Assert.Contains(texts, t => t != null && t.StartsWith("Version 9.9.9"));
            // Remind Me Later sets RemindLaterRequested and hides the window.
            Click(window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Remind Me Later")));
            Assert.True(window.RemindLaterRequested);
            Assert.False(window.IsVisible);
        }
        finally
        {
            // The configured version is reset in finally, so later update checks in the collection
            // don't see 9.9.9 even when an assertion fails.
            Server.App.Configuration["Update:Version"] = "1.0.0";
        }
    }

    [AvaloniaFact]
    public async Task Login_WrongPasswordRefused_ThenMainWindowWithMainView()
    {
        var refused = await LoginAsync("demo", "wrong");
        // A refused login leaves an error message and no authenticated session.
        Assert.False(string.IsNullOrEmpty(refused.ErrorMessage));
        Assert.False(AuthenticationService.Instance.IsAuthenticated);

        var vm = await LoginAsync("demo", "demo123");
        Assert.Null(vm.ErrorMessage);
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        // The right password opens account 1001 and records demo as the last active saved account.
        Assert.Equal(1001UL, BriveTraClientService.Instance.Client!.Session.AccountId!.Value.Value);
        Assert.Equal("demo", AccountsManagerService.Instance.GetLastActiveAccount()!.Login);

        var main = App.ShowMainWindow();
        // After login, ShowMainWindow puts a MainView in the main window and makes the window
        // visible.
        Assert.IsType<MainView>(main.Content);
        Assert.True(main.IsVisible);
    }

    [AvaloniaFact]
    public async Task AutoLogin_LogsInTheLastSavedAccount()
    {
        // The trader login becomes the last saved account. Logging out ends the session, and
        // AutoLoginAsync then brings trader back, as the checks below expect.
        await LoginAsync("trader", "trader123");
        await BriveTraClientService.Instance.LogoutAsync();
        Assert.False(AuthenticationService.Instance.IsAuthenticated);

        Assert.True(await AccountsManagerService.Instance.AutoLoginAsync());
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        Assert.Equal("trader", BriveTraClientService.Instance.Client!.Session.UserName);
    }

    [AvaloniaFact]
    public async Task DemoAccount_SuccessWindowShowsCredentials_ThenLogsIn()
    {
        AccountCreationSuccessWindow? shown = null;
        // The DemoDeposit of 5000 is checked at the end against the new account's balance on the
        // server engine.
        var vm = new LoginViewModel { Server = Company, DemoName = "Ada Demo", DemoEmail = "ada@example.com", DemoDeposit = 5000 };
        // ShowRegistrationSuccess is replaced so that the success window is shown and its Login
        // button is clicked in code. The delegate's result is the window's LoginRequested after
        // that click.
        vm.ShowRegistrationSuccess = data =>
        {
            shown = new AccountCreationSuccessWindow(data);
            shown.Show();
            Click(shown.FindControl<Button>("LoginButton")!);
            return Task.FromResult(shown.LoginRequested);
        };

        await vm.CreateDemoAccountCommand.ExecuteAsync(null);

        Assert.NotNull(shown);
        // The window shows the created user name and a non-empty password in selectable text.
        Assert.Equal(shown!.Data.UserName, shown.FindControl<SelectableTextBlock>("UserNameText")!.Text);
        Assert.False(string.IsNullOrEmpty(shown.FindControl<SelectableTextBlock>("PasswordText")!.Text));
        // The session runs under the created user name, which shows that the Login click led to a
        // login with the new account.
        Assert.True(AuthenticationService.Instance.IsAuthenticated);
        Assert.Equal(shown.Data.UserName, BriveTraClientService.Instance.Client!.Session.UserName);
        Assert.Equal(5000, Server.Engine.GetBalance(BriveTraClientService.Instance.Client.Session.AccountId!.Value));
    }

    [AvaloniaFact]
    public async Task Logout_ReturnsToTheLoginWindow()
    {
        await LoginAsync("demo", "demo123");
        App.ShowMainWindow();
        // A tool window is opened so the test can check that logout closes it.
        TradingWindowManager.Instance.ShowSymbolSpecificationWindow();
        await Until(() => OpenWindows.OfType<SymbolSpecificationWindow>().Any(), "the specification window");

        // LogoutAsync is started but not awaited yet. The test first reaches the login window,
        // logs in through it, and only then awaits the task.
        var logout = App.LogoutAsync();
        await Until(() => OpenWindows.OfType<LoginWindow>().Any(w => w.IsVisible), "the login window");
        Assert.False(AuthenticationService.Instance.IsAuthenticated);
        Assert.False(BriveTraClientService.Instance.Client!.IsAuthenticated);
        Assert.False(App.MainWindow!.IsVisible);
        // After logout the main window is hidden and the specification window is gone.
        Assert.Empty(OpenWindows.OfType<SymbolSpecificationWindow>());

        var login = OpenWindows.OfType<LoginWindow>().Single(w => w.IsVisible);
        // Only the password is set on the login window's model before logging in again.
        login.ViewModel.Password = "demo123";
        await login.ViewModel.LoginCommand.ExecuteAsync(null);
        await logout;
        // The main window is visible again once the new login and the logout task have both
        // completed.
        Assert.True(App.MainWindow!.IsVisible);
        // The new session opens the windows as the first did.
        TradingWindowManager.Instance.ShowSymbolSpecificationWindow();
        await Until(() => OpenWindows.OfType<SymbolSpecificationWindow>().Any(), "the specification window again");
    }

    [AvaloniaFact]
    public async Task SwitchAccount_ToAnotherAccountOfTheLogin_AndToASavedAccount()
    {
        // Two logins leave the session on trader, whose account 2001 is checked next. The handler
        // is added after these logins, so their account changes aren't recorded.
        await LoginAsync("demo", "demo123");
        await LoginAsync("trader", "trader123");
        var switched = new List<ulong>();
        EventHandler<AccountChangedEventArgs> onChanged = (_, e) => switched.Add(e.AccountId.Value);
        ManagerEventBus.Instance.AccountChanged += onChanged;
        try
        {
            var client = BriveTraClientService.Instance.Client!;
            Assert.Equal(2001UL, client.Session.AccountId!.Value.Value);
            // File → Switch Account lists the login's other account; its item switches to it.
            var menu = App.ShowMainWindow().GetVisualDescendants().OfType<MainMenuView>().Single();
            var fileMenu = menu.FindControl<MenuItem>("FileMenu")!;
            // The File menu is opened before the Switch Account items are looked for, and closed
            // again after the click.
            fileMenu.IsSubMenuOpen = true;
            var switchMenu = menu.FindControl<MenuItem>("SwitchAccountMenu")!;
            // Each Switch Account item is a MenuItem headed by '#' and an account number. The wait
            // lasts until 2002 is listed.
            await Until(() => switchMenu.ItemsSource is IEnumerable<MenuItem> items && items.Any(i => Equals(i.Header, "#2002")), "the account in the menu");
            ((IEnumerable<MenuItem>)switchMenu.ItemsSource!).Single(i => Equals(i.Header, "#2002")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            fileMenu.IsSubMenuOpen = false;
            await Until(() => client.Session.AccountId!.Value.Value == 2002UL, "the switch to 2002");

            // SwitchSavedAccountAsync moves to the saved demo login. The recorded ids then read
            // 2002 from the menu switch and 1001 from this switch, in that order.
            Assert.True(await App.SwitchSavedAccountAsync("demo", Company));
            Assert.Equal("demo", BriveTraClientService.Instance.Client!.Session.UserName);
            Assert.Equal(new ulong[] { 2002, 1001 }, switched);
        }
        finally
        {
            // The handler leaves the event bus in finally, so it doesn't record switches made by
            // other tests.
            ManagerEventBus.Instance.AccountChanged -= onChanged;
        }
    }
}
