/*
 * Backs the login window. It fills the server list from the companies repository and the
 * saved-account list from the accounts manager, and preselects the last active account's server
 * and login. Picking a saved account copies its server and login into the form and decrypts its
 * password. LoginAsync resolves the server's base URL, validates the fields, logs out any
 * authenticated session, rebuilds the shared client, logs in, records the account and raises
 * LoggedIn. CreateDemoAccountAsync asks the server for a demo account, shows its credentials
 * through ShowRegistrationSuccess, and can go straight on to LoginAsync.
 */
using System.Collections.ObjectModel;
using BriveTra.Account.DemoAccounts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.MessageWindow;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The login window's model: server, login and password (or a saved account), the login itself, and opening a
/// demo account.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    public LoginViewModel()
    {
        Servers = new ObservableCollection<string>(CompaniesRepository.Instance.GetCompanyNames());
        SavedAccounts = new ObservableCollection<AccountCredential>(AccountsManagerService.Instance.GetAllAccounts());
        var last = AccountsManagerService.Instance.GetLastActiveAccount();
        // The server falls back to the first listed company, then to an empty string when there is
        // none; an empty server later fails the base-URL lookup.
        _server = last?.Server ?? Servers.FirstOrDefault() ?? string.Empty;
        _login = last?.Login ?? string.Empty;
    }

    public ObservableCollection<string> Servers { get; }
    public ObservableCollection<AccountCredential> SavedAccounts { get; }

    /// <summary>
    /// Server and Login are assigned through their fields in the constructor, so building the model
    /// raises no change notifications.
    /// </summary>
    [ObservableProperty] private string _server;
    [ObservableProperty] private string _login;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private AccountCredential? _selectedSavedAccount;

    [ObservableProperty] private string _demoName = string.Empty;
    [ObservableProperty] private string _demoEmail = string.Empty;
    [ObservableProperty] private decimal? _demoDeposit = 10000;

    /// <summary>Raised after a successful login.</summary>
    public event Action? LoggedIn;

    /// <summary>Shows the new demo account's credentials; returns true when the user chose to log in with them.</summary>
    public Func<RegistrationSuccessData, Task<bool>>? ShowRegistrationSuccess { get; set; }

    partial void OnSelectedSavedAccountChanged(AccountCredential? value)
    {
        // Clearing the selection leaves the typed fields as they are.
        if (value == null) return;
        Server = value.Server;
        Login = value.Login;
        Password = AccountsManagerService.Instance.DecryptPassword(value.Password);
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = null;
        // The server name must match a known company; otherwise login stops with an error before
        // any network call.
        var baseUrl = CompaniesRepository.Instance.GetBaseUrlByCompanyName(Server);
        if (string.IsNullOrEmpty(baseUrl))
        {
            ErrorMessage = $"Unknown server '{Server}'.";
            return;
        }
        // Whitespace-only values count as empty. The login is trimmed below, but the password is
        // sent exactly as typed.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Enter your login and password.";
            return;
        }

        IsBusy = true;
        try
        {
            var login = Login.Trim();
            var clientService = BriveTraClientService.Instance;
            // An authenticated session is first prepared for the switch, then logged out on the
            // server and finally locally, before the client is replaced.
            if (clientService.Client is { IsAuthenticated: true } current)
            {
                var auth = AuthenticationService.Instance;
                await AccountSwitchService.PrepareForAccountSwitchAsync(auth.UserName, auth.Server, login, Server);
                await current.LogoutAsync();
                auth.Logout();
            }
            // The client is disposed and rebuilt for the chosen base URL on every login, even when
            // no session was open.
            clientService.Dispose();
            clientService.Initialize(baseUrl);
            var response = await clientService.LoginAsync(login, Password, baseUrl);
            // The account is recorded only after a successful response; an exception in any
            // earlier step skips this and shows its message instead.
            AccountsManagerService.Instance.AddOrUpdateAccount(response, Server, login, Password);
            AccountsManagerService.Instance.RecordLogin(login);
            AuthenticationService.Instance.Login(response, Server);
            AuthenticationService.Instance.SetCredentials(login, Password);
            // LoggedIn fires last, after the authentication service holds the new session and
            // credentials.
            LoggedIn?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateDemoAccountAsync()
    {
        ErrorMessage = null;
        var baseUrl = CompaniesRepository.Instance.GetBaseUrlByCompanyName(Server);
        if (string.IsNullOrEmpty(baseUrl))
        {
            ErrorMessage = $"Unknown server '{Server}'.";
            return;
        }

        IsBusy = true;
        try
        {
            var clientService = BriveTraClientService.Instance;
            // The existing client is reused when it already points at this server, otherwise one
            // is created for it. This path does not require an authenticated client.
            if (clientService.Client == null || clientService.BaseUrl != baseUrl) clientService.Initialize(baseUrl);
            var created = await clientService.Client!.Account.CreateDemoAccountAsync(new DemoAccountRequest
            {
                Name = DemoName,
                Email = DemoEmail,
                Deposit = (ulong)(DemoDeposit ?? 0)
            });
            if (created == null)
            {
                ErrorMessage = "The server did not open the demo account.";
                return;
            }

            var data = new RegistrationSuccessData
            {
                ClientId = created.ClientID,
                AccountId = created.AccountID,
                FirstName = created.FirstName,
                UserName = created.UserName,
                Password = created.Password,
                InvestorPassword = created.InvestorPassword,
                Email = created.Email
            };
            // The new credentials fill the form, so they stay in place whether or not the user
            // logs in now.
            Login = created.UserName;
            Password = created.Password;
            // Busy is cleared before the dialog waits on the user. LoginAsync sets it again if
            // chosen, and the finally block clears it in every case.
            IsBusy = false;
            if (ShowRegistrationSuccess != null && await ShowRegistrationSuccess(data))
                await LoginAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
