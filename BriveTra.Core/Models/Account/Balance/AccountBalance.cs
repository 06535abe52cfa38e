using System.ComponentModel.DataAnnotations;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Balance;

/// <summary>
/// Represents detailed account balance and margin information
/// </summary>
public sealed class AccountBalance
{
    /// <summary>
    /// Gets or sets account identifier
    /// </summary>
    public AccountId AccountId { get; set; }

    /// <summary>
    /// Gets or sets account currency
    /// </summary>
    public string Currency { get; set; } = "USD";

    /// <summary>
    /// Gets or sets balance amount (realized P&L only)
    /// </summary>
    public double Balance { get; set; }

    /// <summary>
    /// Gets or sets equity amount (Balance + floating P&L)
    /// </summary>
    public double Equity { get; set; }

    /// <summary>
    /// Gets or sets used margin amount
    /// </summary>
    public double UsedMargin { get; set; }

    /// <summary>
    /// Gets or sets free margin amount (Equity - UsedMargin)
    /// </summary>
    public double FreeMargin { get; set; }

    /// <summary>
    /// Gets or sets margin level percentage (Equity / UsedMargin * 100)
    /// </summary>
    public double MarginLevel { get; set; }

    /// <summary>
    /// Gets or sets floating P&L across all open positions
    /// </summary>
    public double FloatingPL { get; set; }

    /// <summary>
    /// Gets or sets floating profit (profitable positions only)
    /// </summary>
    public double FloatingProfit { get; set; }

    /// <summary>
    /// Gets or sets floating loss (losing positions only)
    /// </summary>
    public double FloatingLoss { get; set; }

    /// <summary>
    /// Gets or sets number of open positions
    /// </summary>
    public int OpenPositions { get; set; }

    /// <summary>
    /// Gets or sets last update timestamp
    /// </summary>
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// Gets or sets credit amount
    /// </summary>
    public double Credit { get; set; }

    /// <summary>
    /// Gets or sets total commission paid
    /// </summary>
    public double TotalCommission { get; set; }

    /// <summary>
    /// Gets or sets total swap charged
    /// </summary>
    public double TotalSwap { get; set; }

    /// <summary>
    /// Gets or sets last update timestamp
    /// </summary>
    public DateTime LastUpdateTime { get; set; }

    /// <summary>
    /// Calculates and updates free margin
    /// </summary>
    public void CalculateFreeMargin()
    {
        // Not recomputed from Equity here; call CalculateEquity first or FreeMargin reflects a
        // stale equity. Example: equity 1200, used margin 300 gives free margin 900.
        FreeMargin = Equity - UsedMargin;
    }

    /// <summary>
    /// Calculates and updates margin level
    /// </summary>
    public void CalculateMarginLevel()
    {
        // Zero or negative used margin yields 0 rather than dividing, so 0 also means no open
        // margin, not a critically low level. Example: equity 1200, used margin 300 gives 400.
        if (UsedMargin > 0)
            MarginLevel = (Equity / UsedMargin) * 100;
        else
            MarginLevel = 0;
    }

    /// <summary>
    /// Calculates equity based on balance and floating P&L
    /// </summary>
    public void CalculateEquity()
    {
        // Credit counts toward equity here. Example: balance 1000, floating P&L -50, credit 200
        // gives equity 1150.
        Equity = Balance + FloatingPL + Credit;
    }

}
