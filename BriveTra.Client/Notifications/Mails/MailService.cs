/*
 * Wraps the mailbox REST calls, each turning a null or false reply into an error response. Nothing
 * is cached, so each call reaches the server. Mail pushed by the server enters through
 * OnMailReceived, which logs it and raises MailReceived, the event that NotificationFacade
 * forwards.
 */
using BriveTra.Core.Constants;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.Mails
{
    /// <summary>
    /// The client's mailbox; new mail also arrives over the events socket.
    /// </summary>
    public sealed class MailService
    {
        /// <summary>
        /// Unlike the alert and news services, this one holds no repository.
        /// </summary>
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public event EventHandler<Mail>? MailReceived;

        public MailService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger(nameof(MailService));
        }

        public async Task<ApiResponse<IEnumerable<Mail>>> GetAllMailsAsync(CancellationToken cancellationToken = default)
        {
            // Posts an empty object, since listing takes no parameters. A null reply becomes an
            // error, while an empty list is a success.
            var mails = await _apiClient.PostAsync<object, List<Mail>>(ApiEndpoints.MailAll, new { }, cancellationToken);
            return mails == null
                ? ApiResponse<IEnumerable<Mail>>.ErrorResponse("Failed to load mails")
                : ApiResponse<IEnumerable<Mail>>.SuccessResponse(mails);
        }

        public async Task<ApiResponse<Mail>> GetMailAsync(ulong mailId, CancellationToken cancellationToken = default)
        {
            // A null reply is reported as "not found", though a failed call also gives null here.
            var mail = await _apiClient.PostAsync<object, Mail>(ApiEndpoints.MailGet, new { Id = mailId }, cancellationToken);
            return mail == null
                ? ApiResponse<Mail>.ErrorResponse($"Mail {mailId} not found")
                : ApiResponse<Mail>.SuccessResponse(mail);
        }

        public async Task<ApiResponse<Mail>> SendToUsernameAsync(string username, string subject, string body, CancellationToken cancellationToken = default)
        {
            // The recipient is named by username, and the created mail is returned on success.
            var request = new SendMailRequest { Username = username, Subject = subject, Body = body };
            var mail = await _apiClient.PostAsync<SendMailRequest, Mail>(ApiEndpoints.MailSendToUsername, request, cancellationToken);
            return mail == null
                ? ApiResponse<Mail>.ErrorResponse($"Failed to send mail to {username}")
                : ApiResponse<Mail>.SuccessResponse(mail);
        }

        public async Task<ApiResponse<bool>> DeleteMailAsync(ulong mailId, CancellationToken cancellationToken = default)
        {
            var deleted = await _apiClient.PostAsync<object, bool>(ApiEndpoints.MailDelete, new { Id = mailId }, cancellationToken);
            // Only a true reply counts as deleted.
            return deleted
                ? ApiResponse<bool>.SuccessResponse(true)
                : ApiResponse<bool>.ErrorResponse($"Failed to delete mail {mailId}");
        }

        /// <summary>
        /// A mail pushed by the server.
        /// </summary>
        public void OnMailReceived(Mail mail)
        {
            // Only logs and raises the event; unlike alerts, the mail is stored nowhere.
            _logger.Debug($"Mail received: {mail.Id} {mail.Subject}");
            MailReceived?.Invoke(this, mail);
        }
    }
}
