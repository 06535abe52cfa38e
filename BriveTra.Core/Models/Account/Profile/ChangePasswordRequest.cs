/*
 * Carries the old password and the new one twice, for a password change of the given client.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

public sealed class ChangePasswordRequest
{
    public ClientId ClientId { get; set; }
    public string OldPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}
