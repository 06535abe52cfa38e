namespace BriveTra.Account.Profile
{
    /// <summary>
    /// Response from password reset API call
    /// </summary>
    public sealed class PasswordResetResponse
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Response message
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Password reset token (if applicable)
        /// </summary>
        public string? ResetToken { get; set; }
    }
}
