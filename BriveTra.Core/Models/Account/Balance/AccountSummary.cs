using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Balance;
/// <summary>
/// Represents an account summary with balance and margin information
/// </summary>
public sealed class AccountSummary
{
    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    public AccountId AccountId { get; set; }

    /// <summary>
    /// Gets or sets the trading type (Real or Demo)
    /// </summary>
    public EnTradingType TradingType { get; set; }

    /// <summary>
    /// Gets or sets the balance amount (realized P&L only)
    /// </summary>
    public double Balance { get; set; }

    /// <summary>
    /// Gets or sets the floating profit/loss amount (unrealized P&L)
    /// Can be null if not calculated
    /// </summary>
    public double? FloatingProfitLoss { get; set; }

    /// <summary>
    /// Gets or sets the equity amount (Balance + Floating P&L)
    /// Can be null if not calculated
    /// </summary>
    public double? Equity { get; set; } 

    /// <summary>
    /// Gets or sets the used margin amount
    /// Can be null if not calculated
    /// </summary>
    public double? UsedMargin { get; set; }

    /// <summary>
    /// Gets or sets the free margin amount (Equity - Used Margin)
    /// Can be null if not calculated
    /// </summary>
    public double? FreeMargin { get; set; }

    /// <summary>
    /// Gets or sets the margin level percentage (Equity / Used Margin × 100)
    /// Can be null if not calculated
    /// </summary>
    public double? MarginLevel { get; set; }

    /// <summary>
    /// Gets or sets the credit amount
    /// </summary>
    public double? Credit { get; set; }

    /// <summary>
    /// Initializes a new instance of the AccountSummary class
    /// </summary>
    public AccountSummary() { }

    /// <summary>
    /// Initializes a new instance of the AccountSummary class with calculated values
    /// </summary>
    /// <param name="value">Account summary data</param>
    /// <param name="profit">Total profit</param>
    /// <param name="commission">Total commission</param>
    /// <param name="swap">Total swap</param>
    /// <param name="usedMargin">Total used margin</param>
    public AccountSummary(AccountSummary value, double profit, double commission, double swap, double usedMargin)
    {
        AccountId = value.AccountId;
        TradingType = value.TradingType;
        Balance = value.Balance;
        // Swap and commission are added as given, so callers must pass charges as negative values
        // for them to reduce floating P&L.
        FloatingProfitLoss = profit + swap + commission;
        // Unlike AccountBalance.CalculateEquity, credit is not included in equity here.
        Equity = Balance + FloatingProfitLoss;
        UsedMargin = value.UsedMargin;
        // A null used margin counts as zero, so free margin then equals equity.
        FreeMargin = Equity - (UsedMargin ?? 0);
        // A null used margin passes the zero check and the division yields null; only an exact
        // zero gives the default, which is null for this nullable property, not 0.
        MarginLevel = UsedMargin != 0 ? Equity / UsedMargin * 100 : default;
        Credit = value.Credit;
    }
}
