using System.Collections.Concurrent;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views;

/// <summary>
/// Bridge for the two members the task manager reads on AccountDetails (004), which the model does not carry yet:
/// the demo flag comes from the login's account list (AccountInfo.DemoAccount), and no capability profile is
/// reported, so the trading type names the account. Remove this file once AccountDetails has both members.
/// </summary>
public static class AccountDetailsTaskManagerExtensions
{
    private static readonly ConcurrentDictionary<AccountId, bool> DemoFlags = new();

    /// <summary>Remembers the demo flag of each of the login's accounts.</summary>
    public static void Remember(IEnumerable<AccountInfo> accounts)
    {
        foreach (var account in accounts) DemoFlags[account.Id] = account.DemoAccount;
    }

    extension(AccountDetails details)
    {
        public bool DemoAccount => DemoFlags.TryGetValue(details.AccountId, out var demo) && demo;

        public AccountCapabilityProfile? CapabilityProfile => null;
    }
}

/// <summary>What an account may do; the task manager shows its account type.</summary>
public sealed class AccountCapabilityProfile
{
    public string? AccountType { get; set; }
}
