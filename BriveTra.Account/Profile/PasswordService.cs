/*
 * Sends password-change and password-reset requests to the server and offers two local password
 * checks. Both async methods validate their arguments first and throw ArgumentException before any
 * network call. They then post a request and return true only when the reply has Success set. A
 * null reply or Success false gives false. Exceptions from the client are logged and rethrown.
 * ValidatePassword and ValidatePasswordStrength share the same pass rule: not blank and at least 6
 * characters. The strength check only adds advice text on top of that.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Profile
{
    /// <summary>
    /// Service for managing password operations with API
    /// </summary>
    public sealed class PasswordService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public PasswordService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger(nameof(PasswordService));
        }

        /// <summary>
        /// Changes user password via API
        /// </summary>
        public async Task<bool> ChangePasswordAsync(
            string currentPassword,
            string newPassword,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(currentPassword))
                throw new ArgumentException("Current password cannot be empty", nameof(currentPassword));

            if (string.IsNullOrWhiteSpace(newPassword))
                throw new ArgumentException("New password cannot be empty", nameof(newPassword));

            // This is the same 6-character minimum that ValidatePassword uses. For example,
            // "abc12" (5 characters) throws here, while "abc123" passes.
            if (newPassword.Length < 6)
                throw new ArgumentException("New password must be at least 6 characters long");

            _logger.Info("Attempting to change password");

            try
            {
                // Get current client ID from session context manager
                var clientId = SessionContextManager.Instance.ClientId;

                // ConfirmPassword is filled from newPassword, because this method takes no
                // separate confirmation value. The client id comes from the session, not from a
                // parameter.
                var request = new ChangePasswordRequest
                {
                    ClientId = clientId,
                    OldPassword = currentPassword,
                    NewPassword = newPassword,
                    ConfirmPassword = newPassword
                };

                // Call API endpoint: POST /api/Clients/ChangePassword
                var response = await _apiClient.PostAsync<object, PasswordChangeResponse>(
                    "/api/Clients/ChangePassword",
                    request,
                    cancellationToken);

                // Comparing with true treats a null reply the same as Success false: both fall
                // through and return false.
                if (response?.Success == true)
                {
                    _logger.Info("Password changed successfully");
                    return true;
                }

                // With no reply, response?.Message is null, and the interpolation logs it as empty
                // text.
                _logger.Warning($"Password change failed: {response?.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Password change failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Resets password (initiates password reset process)
        /// </summary>
        public async Task<bool> ResetPasswordAsync(
            string username,
            string email,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username cannot be empty", nameof(username));

            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty", nameof(email));

            _logger.Info("Attempting to reset password for user: " + username);

            try
            {
                // Unlike a password change, no client id is sent. The user is identified by
                // username and email alone.
                var request = new
                {
                    username = username,
                    email = email
                };

                // Call API endpoint: POST /api/Clients/ResetPassword
                var response = await _apiClient.PostAsync<object, PasswordResetResponse>(
                    "/api/Clients/ResetPassword",
                    request,
                    cancellationToken);

                // Success is checked the same way as in ChangePasswordAsync, so a null reply
                // returns false.
                if (response?.Success == true)
                {
                    _logger.Info("Password reset initiated for user: " + username);
                    return true;
                }

                _logger.Warning("Password reset failed: " + response?.Message);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Password reset failed for user: " + username, ex);
                throw;
            }
        }

        /// <summary>
        /// Validates password format before sending
        /// </summary>
        public bool ValidatePassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password))
                return false;

            if (password.Length < 6)
                return false;

            return true;
        }

        /// <summary>
        /// Validates password strength with detailed feedback
        /// </summary>
        public bool ValidatePasswordStrength(string password, out string message)
        {
            // message starts empty, so a password that passes every check returns true with no
            // text.
            message = string.Empty;

            if (string.IsNullOrWhiteSpace(password))
            {
                message = "Password cannot be empty";
                return false;
            }

            if (password.Length < 6)
            {
                message = "Password must be at least 6 characters long";
                return false;
            }

            // This is only advice: a password of 6 or 7 characters still returns true.
            if (password.Length < 8)
            {
                message = "Password is weak. Consider using at least 8 characters";
            }

            bool hasUpper = password.Any(char.IsUpper);
            bool hasLower = password.Any(char.IsLower);
            bool hasDigit = password.Any(char.IsDigit);

            // This check runs after the length check and overwrites its message. For example,
            // "abcdefg" (7 characters, no uppercase letter or digit) ends with the character-class
            // advice, not the length advice.
            if (!hasUpper || !hasLower || !hasDigit)
            {
                message = "Password is weak. Consider using uppercase, lowercase, and numbers";
            }

            // Every password that gets past the two hard checks returns true. Callers tell a
            // strong password from a weak one by whether message is empty. message stays empty
            // only when the password has at least 8 characters and contains an uppercase letter, a
            // lowercase letter and a digit.
            return true;
        }
    }
}
