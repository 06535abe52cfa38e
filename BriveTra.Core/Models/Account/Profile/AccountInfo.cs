/*
 * Profile of one trading account: its ids, lock, liquidation and demo flags, account and trading
 * types, and a creation date that stays null when unset.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

public sealed class AccountInfo
{
    public AccountId Id { get; set; }
    public ClientId ClientId { get; set; }

    public bool Locked { get; set; }
    public bool DonotLiquidate { get; set; }
    public bool DemoAccount { get; set; }

    public EnAccountType AccountType { get; set; }
    public EnTradingType TradingType { get; set; }

    public DateTime? CreationDate { get; set; }
}
