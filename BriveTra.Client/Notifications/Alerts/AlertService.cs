/*
 * Manages alerts through REST calls and keeps the local AlertRepository in step with each
 * successful reply. Listing clears and refills the repository. Create, update and a pushed alert
 * each store the alert by id, and a confirmed delete removes it. A failed call returns an error
 * response and leaves the repository as it was. Pushed alerts come in through OnAlertReceived,
 * which stores the alert and then raises AlertReceived.
 */
using BriveTra.Core.Constants;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.Alerts
{
    /// <summary>
    /// Price and account alerts kept on the server; added, hit and deleted alerts also arrive over the events socket.
    /// </summary>
    public sealed class AlertService
    {
        private readonly IRestApiClient _apiClient;
        private readonly AlertRepository _repository;
        private readonly FileLogger _logger;

        public event EventHandler<Alert>? AlertReceived;

        public AlertService(IRestApiClient apiClient, AlertRepository repository)
        {
            // Null dependencies fail here, at construction, rather than on first use.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _logger = LogManager.Instance.GetLogger(nameof(AlertService));
        }

        public async Task<ApiResponse<IEnumerable<Alert>>> GetAllAlertsAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            // The request body is an anonymous object with a single AccountId property.
            var alerts = await _apiClient.PostAsync<object, List<Alert>>(ApiEndpoints.AlertsAll, new { AccountId = accountId }, cancellationToken);
            if (alerts == null)
                return ApiResponse<IEnumerable<Alert>>.ErrorResponse("Failed to load alerts");

            // Clearing happens only after a non-null reply, so a failed load keeps the old
            // contents. A successful load leaves exactly the returned alerts, with later
            // duplicates of an id winning.
            _repository.Clear();
            foreach (var alert in alerts)
                _repository.AddOrUpdate(alert);
            return ApiResponse<IEnumerable<Alert>>.SuccessResponse(alerts);
        }

        public async Task<ApiResponse<Alert>> CreateAlertAsync(NewAlertRequest request, CancellationToken cancellationToken = default)
        {
            var alert = await _apiClient.PostAsync<NewAlertRequest, Alert>(ApiEndpoints.AlertsNew, request, cancellationToken);
            if (alert == null)
                return ApiResponse<Alert>.ErrorResponse("Failed to create alert");

            _repository.AddOrUpdate(alert);
            return ApiResponse<Alert>.SuccessResponse(alert);
        }

        public async Task<ApiResponse<Alert>> UpdateAlertAsync(UpdateAlertRequest request, CancellationToken cancellationToken = default)
        {
            var alert = await _apiClient.PostAsync<UpdateAlertRequest, Alert>(ApiEndpoints.AlertsUpdate, request, cancellationToken);
            if (alert == null)
                return ApiResponse<Alert>.ErrorResponse("Failed to update alert");

            _repository.AddOrUpdate(alert);
            return ApiResponse<Alert>.SuccessResponse(alert);
        }

        public async Task<ApiResponse<bool>> DeleteAlertAsync(ulong alertId, CancellationToken cancellationToken = default)
        {
            var deleted = await _apiClient.PostAsync<object, bool>(ApiEndpoints.AlertsDelete, new { Id = alertId }, cancellationToken);
            // A false reply leaves the alert in the repository.
            if (!deleted)
                return ApiResponse<bool>.ErrorResponse($"Failed to delete alert {alertId}");

            _repository.Remove(alertId);
            return ApiResponse<bool>.SuccessResponse(true);
        }

        /// <summary>
        /// An alert pushed by the server (added, changed or hit).
        /// </summary>
        public void OnAlertReceived(Alert alert)
        {
            // The repository is updated before handlers run. Handlers then run synchronously on
            // the calling thread, and the null check makes having no subscribers harmless.
            _repository.AddOrUpdate(alert);
            _logger.Debug($"Alert received: {alert.Id}, hit at {alert.HitDateTime}");
            AlertReceived?.Invoke(this, alert);
        }
    }
}
