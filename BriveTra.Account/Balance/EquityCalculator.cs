using System.Linq;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Balance;

/// <summary>
/// Calculates equity from account balance and open positions
/// </summary>
public sealed class EquityCalculator
{
    private readonly FileLogger _logger;

    public EquityCalculator()
    {
        _logger = LogManager.Instance.GetLogger("EquityCalculator");
    }

    /// <summary>
    /// Calculate equity from balance and floating P/L
    /// Equity = Balance + Floating Profit - Floating Loss + Swap - Commission
    /// </summary>
    public double CalculateEquity(
        double balance,
        double floatingProfit,
        double floatingLoss,
        double swap = 0,
        double commission = 0)
    {
        // Floating loss is passed as a positive amount and subtracted; result rounded to 2
        // decimals.
        double equity = balance + floatingProfit - floatingLoss + swap - commission;
        return Math.Round(equity, 2);
    }

    /// <summary>
    /// Calculate equity from positions list
    /// </summary>
    public double CalculateEquityFromPositions(double balance, List<PositionProfitInfo> positions)
    {
        // Null or empty list means no floating P/L, so equity equals balance, unrounded.
        if (positions == null || positions.Count == 0)
            return balance;

        // FloatingProfit is signed here, so losses are already negative and are not subtracted
        // again.
        double totalFloatingProfit = positions.Sum(p => p.FloatingProfit);
        double totalSwap = positions.Sum(p => p.Swap);
        double totalCommission = positions.Sum(p => p.Commission);

        // Swap is added and commission subtracted: balance 1000, profit -20, swap 1.5, commission
        // 3 gives 978.5.
        double equity = balance + totalFloatingProfit + totalSwap - totalCommission;
        return Math.Round(equity, 2);
    }

    /// <summary>
    /// Calculate net profit after commissions and swap
    /// </summary>
    public double CalculateNetProfit(double grossProfit, double commission, double swap)
    {
        double netProfit = grossProfit - commission + swap;
        return Math.Round(netProfit, 2);
    }

    /// <summary>
    /// Calculate profit percentage relative to balance
    /// </summary>
    public double CalculateProfitPercentage(double profit, double balance)
    {
        // A non-positive balance returns 0 and avoids division by zero or a sign flip.
        if (balance <= 0)
            return 0;

        double percentage = (profit / balance) * 100;
        return Math.Round(percentage, 2);
    }

    /// <summary>
    /// Calculate account drawdown percentage
    /// </summary>
    public double CalculateDrawdown(double equity, double peakEquity)
    {
        if (peakEquity <= 0)
            return 0;

        double drawdown = ((peakEquity - equity) / peakEquity) * 100;
        // Equity above the peak would give a negative drawdown; it is clamped to 0. Peak 1000,
        // equity 900 gives 10.
        return Math.Max(0, Math.Round(drawdown, 2));
    }

    /// <summary>
    /// Calculate account return percentage
    /// </summary>
    public double CalculateReturn(double currentEquity, double initialBalance)
    {
        if (initialBalance <= 0)
            return 0;

        // Equity 1100 on an initial 1000 gives 10; non-positive initial returns 0.
        double returnPercent = ((currentEquity - initialBalance) / initialBalance) * 100;
        return Math.Round(returnPercent, 2);
    }

    /// <summary>
    /// Create equity snapshot (historical record)
    /// </summary>
    public EquitySnapshot CreateSnapshot(
        double balance,
        double equity,
        List<PositionProfitInfo> positions)
    {
        // Unlike CalculateEquityFromPositions, a null list throws here.
        double floatingProfit = positions.Sum(p => p.FloatingProfit);
        double totalSwap = positions.Sum(p => p.Swap);
        double totalCommission = positions.Sum(p => p.Commission);

        return new EquitySnapshot
        {
            Timestamp = DateTime.UtcNow,
            Balance = balance,
            Equity = equity,
            TotalFloatingProfit = floatingProfit,
            TotalSwap = totalSwap,
            TotalCommission = totalCommission,
            PositionCount = positions.Count
        };
    }
}

/// <summary>
/// Position profit information for equity calculation
/// </summary>
public sealed class PositionProfitInfo
{
    public TicketId PositionId { get; set; }
    public double FloatingProfit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
}

/// <summary>
/// Equity snapshot at a point in time
/// </summary>
public sealed class EquitySnapshot
{
    public DateTime Timestamp { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double TotalFloatingProfit { get; set; }
    public double TotalSwap { get; set; }
    public double TotalCommission { get; set; }
    public int PositionCount { get; set; }
}
