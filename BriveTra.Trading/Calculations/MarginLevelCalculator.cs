/*
 * Adds up per-position margins and profits into account totals and turns them into equity, free
 * margin and margin level through an injected margin calculator. Callers sum the positions first
 * and pass the totals to CalculateAccountMetrics. They then give the returned margin level to the
 * margin-call and stop-out checks.
 */
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Trading.Calculations;

public sealed class MarginLevelCalculator
{
    private readonly IMarginCalculator _marginCalculator;

    public MarginLevelCalculator(IMarginCalculator marginCalculator)
    {
        _marginCalculator = marginCalculator ?? throw new ArgumentNullException(nameof(marginCalculator));
    }

    public double CalculateEquity(double balance, double totalProfitLoss) => Math.Round(balance + totalProfitLoss, 2, DecimalScale.Rounding);

    /// <summary>
    /// A null sequence counts as zero, like an empty one. Values are summed unrounded and rounded
    /// once at the end.
    /// </summary>
    public double CalculateTotalUsedMargin(IEnumerable<double> positionMargins)
    {
        if (positionMargins == null)
        {
            return 0;
        }

        double total = 0;
        foreach (var margin in positionMargins)
        {
            total += margin;
        }

        return Math.Round(total, 2, DecimalScale.Rounding);
    }

    /// <summary>
    /// Follows the same null, empty and single-rounding rules as the margin total.
    /// </summary>
    public double CalculateTotalProfitLoss(IEnumerable<double> positionProfits)
    {
        if (positionProfits == null)
        {
            return 0;
        }

        double total = 0;
        foreach (var profit in positionProfits)
        {
            total += profit;
        }

        return Math.Round(total, 2, DecimalScale.Rounding);
    }

    public (double Equity, double FreeMargin, double MarginLevel) CalculateAccountMetrics(double balance, double totalProfitLoss, double totalUsedMargin)
    {
        // Equity is computed first because both free margin and margin level are measured against
        // it.
        double equity = CalculateEquity(balance, totalProfitLoss);
        double freeMargin = _marginCalculator.CalculateFreeMargin(equity, totalUsedMargin);
        double marginLevel = _marginCalculator.CalculateMarginLevel(equity, totalUsedMargin);
        return (equity, freeMargin, marginLevel);
    }

    public bool ShouldTriggerMarginCall(double marginLevel, double marginCallLevel) => _marginCalculator.IsMarginCall(marginLevel, marginCallLevel);

    public bool ShouldTriggerStopOut(double marginLevel, double stopOutLevel) => _marginCalculator.IsStopOut(marginLevel, stopOutLevel);
}
