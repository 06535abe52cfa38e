using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account;

/// <summary>
/// Account balance and margin figures. The nullable fields may be absent.
/// </summary>
public sealed class AccountDetails
{
    public ClientId ClientId { get; set; }

    public string? FullName { get; set; }

    public AccountId AccountId { get; set; }

    public EnTradingType TradingType { get; set; }

    public double Balance { get; set; }

    /// <summary>
    /// These figures are nullable and stay null when no value was computed.
    /// </summary>
    public double? FloatingProfitLoss { get; set; }

    public double? Equity { get; set; }

    public double? UsedMargin { get; set; }

    public double? FreeMargin { get; set; }

    public double? MarginLevel { get; set; }

    public double? Credit { get; set; }

    /// <summary>Whether this is a demo account.</summary>
    public bool DemoAccount { get; set; }

    /// <summary>What the account may do, as the server describes it; null when it sends none.</summary>
    public AccountCapabilityProfile? CapabilityProfile { get; set; }
}

/// <summary>What an account may do; the task manager shows its account type.</summary>
public sealed class AccountCapabilityProfile
{
    public string? AccountType { get; set; }
}
