/*
 * Acts as a front for account and profile work. Profile and account-selection calls go straight to
 * the ProfileManager singleton, and password calls go to a PasswordService built on the same API
 * client. The account queries post to the server directly. The client id and account id those
 * queries use come from the session context through ProfileManager, so SetCurrentProfile or
 * SetCurrentAccountId must have run first. When the server returns null, a query logs a warning
 * and returns an empty list or null. Exceptions from the client are not caught here.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Profile
{
    /// <summary>
    /// Main service for account and profile management
    /// </summary>
    public sealed class AccountService
    {
        private readonly ProfileManager _profileManager;
        private readonly PasswordService _passwordService;
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public AccountService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // This is a shared singleton, so profile state set through any AccountService instance
            // is visible to all of them.
            _profileManager = ProfileManager.Instance;
            // Each AccountService gets its own PasswordService, built on the same API client.
            _passwordService = new PasswordService(apiClient);
            _logger = LogManager.Instance.GetLogger(nameof(AccountService));
        }

        /// <summary>
        /// Gets current user profile
        /// </summary>
        public Client GetCurrentProfile()
        {
            // The result can be null when no profile is set, since ProfileManager returns a
            // nullable Client.
            return _profileManager.GetCurrentProfile();
        }

        /// <summary>
        /// Sets current user profile
        /// </summary>
        public void SetCurrentProfile(Client profile)
        {
            _profileManager.SetCurrentProfile(profile);
        }

        /// <summary>
        /// Updates current user profile
        /// </summary>
        public void UpdateProfile(Client profile)
        {
            // The current profile is replaced only when the ids match. Otherwise the profile is
            // just stored in the profile map.
            _profileManager.UpdateProfile(profile);
        }

        /// <summary>
        /// Clears current user profile
        /// </summary>
        public void ClearProfile()
        {
            // This also clears the session context, which is where the account queries read their
            // ids.
            _profileManager.ClearCurrentProfile();
        }

        /// <summary>
        /// Changes current user's password
        /// </summary>
        public async Task<bool> ChangePasswordAsync(
            string currentPassword,
            string newPassword,
            CancellationToken cancellationToken = default)
        {
            return await _passwordService.ChangePasswordAsync(currentPassword, newPassword, cancellationToken);
        }

        /// <summary>
        /// Resets user's password
        /// </summary>
        public async Task<bool> ResetPasswordAsync(
            string username,
            string email,
            CancellationToken cancellationToken = default)
        {
            return await _passwordService.ResetPasswordAsync(username, email, cancellationToken);
        }

        /// <summary>
        /// Validates password format
        /// </summary>
        public bool ValidatePassword(string password)
        {
            return _passwordService.ValidatePassword(password);
        }

        /// <summary>
        /// Validates password strength
        /// </summary>
        public bool ValidatePasswordStrength(string password, out string message)
        {
            return _passwordService.ValidatePasswordStrength(password, out message);
        }

        /// <summary>
        /// Gets current username
        /// </summary>
        public string? GetCurrentUsername()
        {
            return _profileManager.GetCurrentUsername();
        }

        /// <summary>
        /// Gets current user ID
        /// </summary>
        public ClientId GetCurrentUserId()
        {
            // The id is read from the session context, not from the stored profile.
            return _profileManager.GetCurrentUserId();
        }

        /// <summary>
        /// Checks if a profile is loaded
        /// </summary>
        public bool HasCurrentProfile()
        {
            return _profileManager.HasCurrentProfile();
        }

        /// <summary>
        /// Asynchronously retrieves a read-only list of accounts accessible to the current user.
        /// </summary>
        public async Task<IReadOnlyList<AccountInfo>> GetAccessibleAccountsAsync(CancellationToken cancellationToken = default)
        {
            var clientId = _profileManager.GetCurrentUserId();

            // A client id of 0 is treated as no client, and the request is not sent.
            if (clientId.Value == 0)
            {
                throw new InvalidOperationException("ClientId is not available for the current user.");
            }

            var body = new AccountsRequest
            {
                ClientId = clientId
            };

            // The body type parameter is object, so the AccountsRequest is passed to the client as
            // a plain object.
            var response = await _apiClient.PostAsync<object, List<AccountInfo>>(
                "/api/Accounts/All",
                body,
                cancellationToken);

            if (response == null)
            {
                _logger.Warning("Failed to load accounts for current user.");
                // A null reply becomes an empty array, so callers see the same result as for a
                // client with no accounts.
                return Array.Empty<AccountInfo>();
            }

            _logger.Info($"Loaded {response.Count} accounts for current user.");
            return response;
        }

        /// <summary>
        /// Asynchronously retrieves a single account by its identifier.
        /// </summary>
        public async Task<AccountInfo?> GetAccountAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            // Unlike the list queries, there is no client-id check here. The account id is sent
            // exactly as given.
            var body = new { Id = accountId };

            var response = await _apiClient.PostAsync<object, AccountInfo>(
                "/api/Accounts/Account",
                body,
                cancellationToken);

            if (response == null)
            {
                _logger.Warning("Failed to load accounts for current user.");
                return null;
            }
            return response;
        }
        
        /// <summary>
        /// Asynchronously retrieves account history.
        /// </summary>
        public async Task<IReadOnlyList<AccountHistory>> GetAccountHistory(DateTime from, DateTime to, CancellationToken cancellationToken = default)
        {
            // AccountId comes from the session and is nullable. Nothing here checks that an
            // account has been chosen before the request is sent.
            var body = new { From = from, To = to, AccountId = _profileManager.GetCurrentAccountId() };

            var response = await _apiClient.PostAsync<object, List<AccountHistory>>(
                "/api/Accounts/History",
                body,
                cancellationToken);

            if (response == null)
            {
                _logger.Warning("Failed to load accounts for current user.");
                return Array.Empty<AccountHistory>();
            }
            return response;
        }

        /// <summary>
        /// Asynchronously retrieves details for all accounts associated with the current user.
        /// </summary>
        /// <remarks>
        /// This method requires that the current user's ClientId is available.
        /// If the ClientId is not set or is zero, the method will throw an <see cref="InvalidOperationException"/>.
        /// The returned list may be empty if no accounts are found for the user.
        /// </remarks>
        public async Task<IReadOnlyList<AccountDetails>> GetAccountsDetails(CancellationToken cancellationToken = default)
        {
            var clientId = _profileManager.GetCurrentUserId();

            if (clientId.Value == 0)
            {
                throw new InvalidOperationException("ClientId is not available for the current user.");
            }
            
            var body = new { ClientId = clientId };

            var response = await _apiClient.PostAsync<object, List<AccountDetails>>(
                "/api/Accounts/AccountDetails",
                body,
                cancellationToken);

            if (response == null)
            {
                _logger.Warning("Failed to load accounts for current user.");
                return Array.Empty<AccountDetails>();
            }
            return response;
        }
       
        public async Task<AccountDetails?> GetActiveAccountDetails(CancellationToken cancellationToken = default)
        {
            // Details for every account of the client are fetched and then filtered locally. The
            // same client-id check applies, so this throws when no client id is set.
            var response = await GetAccountsDetails(cancellationToken);

            // An empty list, including the one produced for a null server reply, gives null.
            if (response == null || response.Count == 0)
            {
                return null;
            }

            // The selected account is read after the request completes. For example, with account
            // 42 selected and accounts 41 and 42 returned, the entry for 42 is returned. If 42 is
            // not in the list, the result is null.
            var accountId = _profileManager.GetCurrentAccountId();
            if (accountId == null)
            {
                return null;
            }

            var account = response.FirstOrDefault(ad => ad.AccountId.Equals(accountId.Value));

            if (account == null)
            {
                return null;
            }

            return account;
        }

        public async Task<AccountSummary?> GetAccountSummaryAsync(AccountId accountId,
            CancellationToken cancellationToken = default)
        {
            var response = await _apiClient.PostAsync<GetAccountSummaryRequest, AccountSummary>(
                "/api/Accounts/Summary",
                new GetAccountSummaryRequest { Id = accountId },
                cancellationToken);

            if (response == null)
            {
                _logger.Warning("Failed to load account summary.");
                return null;
            }

            return response;
        }

        public void SetCurrentAccountId(AccountId accountId)
        {
            // A later SetCurrentProfile call reuses this stored id when it updates the session, so
            // calling the two in either order ends with both ids in the session.
            _profileManager.SetCurrentAccountId(accountId);
        }

        public AccountId? GetCurrentAccountId()
        {
            return _profileManager.GetCurrentAccountId();
        }
    }
}
