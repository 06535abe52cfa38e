/*
 * Holds the data needed to create a demo account. Every property is marked Required, and the
 * strings start empty instead of null.
 */
using System.ComponentModel.DataAnnotations;

namespace BriveTra.Account.DemoAccounts
{
    /// <summary>
    /// Request model for creating a demo account
    /// </summary>
    public sealed class DemoAccountRequest
    {
        [Required]
        public string Name { get; set; } = string.Empty;

        [Required]
        public string Country { get; set; } = string.Empty;
        
        [Required]
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// Deposit is unsigned, so the only value that DemoAccountService's greater-than-zero check
        /// rejects is 0.
        /// </summary>
        [Required]
        public ulong Deposit { get; set; }
        
        [Required]
        public string Email { get; set; } = string.Empty;
        
        [Required]
        public string Phone { get; set; } = string.Empty;
    }
}
