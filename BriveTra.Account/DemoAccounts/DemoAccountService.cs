/*
 * Checks a demo-account request locally, then posts it to the account-creation endpoint and
 * returns the server's reply. CreateDemoAccountAsync runs the null check and ValidateRequest
 * before any logging or network call. Bad input therefore fails with an exception before the API
 * is reached. A null reply becomes a null result with a warning. Any exception from the client is
 * logged and rethrown unchanged.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.DemoAccounts
{
    /// <summary>
    /// Service for creating demo accounts
    /// </summary>
    public sealed class DemoAccountService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public DemoAccountService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger(nameof(DemoAccountService));
        }

        /// <summary>
        /// Creates a new demo account
        /// </summary>
        public async Task<DemoAccountResponse?> CreateDemoAccountAsync(
            DemoAccountRequest request,
            CancellationToken cancellationToken = default)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Validation comes before the log line and the request, so an invalid request throws
            // here and nothing is sent.
            ValidateRequest(request);

            _logger.Info("Creating demo account for: " + request.Name + " " + request.Email);

            try
            {
                // The whole request object is passed to the client as the POST body. The reply is
                // read as a DemoAccountResponse, which carries the assigned ids, user name and
                // passwords.
                var response = await _apiClient.PostAsync<DemoAccountRequest, DemoAccountResponse>(
                    "/api/DemoAccounts/CreateWithoutUsername",
                    request,
                    cancellationToken);

                if (response != null)
                {
                    _logger.Info($"Demo account created successfully. AccountId: {response.AccountID}, Username: {response.UserName}");
                    return response;
                }

                _logger.Warning("Demo account creation returned no response");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to create demo account for: " + request.Email, ex);
                // A bare throw keeps the original stack trace, so callers get the client's own
                // exception rather than a wrapped one.
                throw;
            }
        }

        private void ValidateRequest(DemoAccountRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                throw new ArgumentException("First name is required", nameof(request.Name));

            if (string.IsNullOrWhiteSpace(request.Email))
                throw new ArgumentException("Email is required", nameof(request.Email));

            if (!IsValidEmail(request.Email))
                throw new ArgumentException("Invalid email format", nameof(request.Email));

            // Deposit is a ulong, so this test fails only for 0.
            if (request.Deposit <= 0)
                throw new ArgumentException("Initial balance must be greater than zero", nameof(request.Deposit));
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to validate email address: {email}", ex);
                return false;
            }
        }
    }
}
