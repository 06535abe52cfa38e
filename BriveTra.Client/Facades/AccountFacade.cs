/*
 * Gives the rest of the program one object for the signed-in client's account work: profile and
 * current account, account lists and details, history, symbol and general parameters, balance, and
 * demo accounts. Each member hands the call to one of six injected services and returns that
 * service's result unchanged. UpdateAccountSummaryAsync is the only member that joins two
 * services. It reads a summary through the account service and stores it in the balance service,
 * which GetAccountBalance and ClearAccountBalance then work with.
 */
using BriveTra.Account.Authentication;
using BriveTra.Account.Balance;
using BriveTra.Account.DemoAccounts;
using BriveTra.Account.Parameters;
using BriveTra.Account.Profile;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Client.Facades
{
    /// <summary>
    /// Profile, accounts, balance, parameters and demo accounts of the signed-in client.
    /// </summary>
    public class AccountFacade
    {
        /// <summary>
        /// All six services come from the constructor, and no null check is made here. A null
        /// service only fails when a member that uses it is first called.
        /// </summary>
        private readonly AuthenticationService _authService;
        private readonly AccountService _accountService;
        private readonly BalanceService _balanceService;
        private readonly GeneralParametersService _generalParametersService;
        private readonly SymbolParametersService _symbolParametersService;
        private readonly DemoAccountService _demoAccountService;

        public AccountFacade(
            AuthenticationService authService,
            AccountService accountService,
            BalanceService balanceService,
            GeneralParametersService generalParametersService,
            SymbolParametersService symbolParametersService,
            DemoAccountService demoAccountService)
        {
            _authService = authService;
            _accountService = accountService;
            _balanceService = balanceService;
            _generalParametersService = generalParametersService;
            _symbolParametersService = symbolParametersService;
            _demoAccountService = demoAccountService;
        }

        /// <summary>
        /// Reads the authentication service on each access, so the value follows sign-in and
        /// sign-out without being cached here.
        /// </summary>
        public bool IsAuthenticated => _authService.IsAuthenticated;

        /// <summary>
        /// The profile type is written with its full namespace because Client is also a namespace
        /// segment in this project.
        /// </summary>
        public void SetCurrentProfile(BriveTra.Core.Models.Account.Profile.Client profile) => _accountService.SetCurrentProfile(profile);

        public void ClearCurrentProfile() => _accountService.ClearProfile();

        public void SetCurrentAccountId(AccountId accountId) => _accountService.SetCurrentAccountId(accountId);

        /// <summary>
        /// Nullable: callers must handle the case where no account has been chosen through
        /// SetCurrentAccountId.
        /// </summary>
        public AccountId? GetCurrentAccountId() => _accountService.GetCurrentAccountId();

        public Task<IReadOnlyList<AccountInfo>> GetAccessibleAccountsAsync(CancellationToken cancellationToken = default)
            => _accountService.GetAccessibleAccountsAsync(cancellationToken);

        public Task<AccountDetails?> GetActiveAccountDetails(CancellationToken cancellationToken = default)
            => _accountService.GetActiveAccountDetails(cancellationToken);

        /// <summary>
        /// The from and to values are passed on as given; no check here that from comes before to.
        /// </summary>
        public Task<IReadOnlyList<AccountHistory>> GetAccountHistoryAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
            => _accountService.GetAccountHistory(from, to, cancellationToken);

        public Task<List<SymbolParameters>> GetSymbolParametersAsync(CancellationToken cancellationToken = default)
            => _symbolParametersService.LoadSymbolParametersAsync(cancellationToken);

        /// <summary>
        /// A synchronous lookup in the symbol-parameters service, unlike the awaited load just
        /// above it.
        /// </summary>
        public SymbolParameters? GetCachedSymbolParameters(SymbolId symbolId) => _symbolParametersService.GetSymbolParameters(symbolId);

        /// <summary>
        /// Always passes true as the loader's first argument, so callers of the facade cannot
        /// choose the other value.
        /// </summary>
        public Task<GeneralParameters?> GetGeneralParametersAsync(CancellationToken cancellationToken = default)
            => _generalParametersService.LoadGeneralParametersAsync(true, cancellationToken);

        /// <summary>
        /// Loads the account's summary from the server into the balance service.
        /// </summary>
        public async Task<AccountSummary?> UpdateAccountSummaryAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            // The summary is fetched for the account passed in, not for the one stored by
            // SetCurrentAccountId.
            var summary = await _accountService.GetAccountSummaryAsync(accountId, cancellationToken);
            // When the fetch yields null, the balance service keeps its previous summary, and the
            // caller still receives null.
            if (summary != null)
                _balanceService.UpdateAccountSummary(summary);
            return summary;
        }

        /// <summary>
        /// The four figures go to the balance service unchanged, and that service works out the
        /// returned summary.
        /// </summary>
        public AccountSummary GetAccountBalance(double profit, double commission, double swap, double usedMargin)
            => _balanceService.GetAccountBalance(profit, commission, swap, usedMargin);

        public void ClearAccountBalance() => _balanceService.ClearAccountBalance();

        public Task<DemoAccountResponse?> CreateDemoAccountAsync(DemoAccountRequest request, CancellationToken cancellationToken = default)
            => _demoAccountService.CreateDemoAccountAsync(request, cancellationToken);
    }
}
