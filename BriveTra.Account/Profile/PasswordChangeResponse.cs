namespace BriveTra.Account.Profile
{
    /// <summary>
    /// Response from password change API call
    /// </summary>
    public sealed class PasswordChangeResponse
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Response message
        /// </summary>
        public string? Message { get; set; }
    }
}
