/*
 * Holds an open position plus live fields the client updates; the two update methods set a value
 * and stamp LastUpdateTime with the UTC time, which setting the properties directly does not do.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Positions;

/// <summary>
/// An open position of an account, as the server sends it and the client keeps it up to date.
/// </summary>
public sealed class Position
{
    public TicketId Id { get; set; }
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public DateTime DateTime { get; set; }
    public EnSideType Side { get; set; }
    public double Amount { get; set; }
    public SymbolId SymbolId { get; set; }
    public string? SymbolName { get; set; }
    public double OpenPrice { get; set; }
    /// <summary>
    /// Null until a price is set, since nothing here gives it a starting value.
    /// </summary>
    public double? CurrentPrice { get; set; }
    public double OpenCommissionValue { get; set; }
    public double CloseCommissionValue { get; set; }
    public double Interest { get; set; }
    public double ProfitLoss { get; set; }
    public string? Comment { get; set; }
    public bool Frozen { get; set; }
    /// <summary>
    /// Active and Open share the value 0, so a position marked Active compares equal to Open.
    /// </summary>
    public EnPositionStatus Status { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public double UsedMargin { get; set; }
    public int SymbolDigits { get; set; }
    /// <summary>
    /// Changes only through UpdateCurrentPrice, UpdateProfitLoss or its own setter.
    /// </summary>
    public DateTime LastUpdateTime { get; set; }

    public void UpdateCurrentPrice(double price)
    {
        CurrentPrice = price;
        LastUpdateTime = DateTime.UtcNow;
    }

    public void UpdateProfitLoss(double profitLoss)
    {
        ProfitLoss = profitLoss;
        LastUpdateTime = DateTime.UtcNow;
    }
}
