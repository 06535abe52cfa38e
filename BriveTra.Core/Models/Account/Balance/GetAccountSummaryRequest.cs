using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Balance;

/// <summary>
/// Account summary request
/// </summary>
public sealed class GetAccountSummaryRequest
{
    /// <summary>
    /// <see cref="AccountId.Value"/>
    /// </summary>
    public AccountId Id {  get; set; }

}
