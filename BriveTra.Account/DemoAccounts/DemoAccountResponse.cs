using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Account.DemoAccounts
{
    /// <summary>
    /// Response model for demo account creation
    /// </summary>
    public sealed class DemoAccountResponse
    {
        /// <summary>
        /// User ID assigned to the new demo account
        /// </summary>
        public ClientId ClientID { get; set; }
        
        /// <summary>
        /// Account ID assigned to the new demo account
        /// </summary>
        public AccountId AccountID { get; set; }
        
        /// <summary>
        /// These fields are filled from the server response; default empty strings mean a missing
        /// field deserializes to "" instead of null.
        /// </summary>
        public string FirstName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string InvestorPassword { get; set; } = string.Empty;
        
        public string Email { get; set; } = string.Empty;
    }
}
