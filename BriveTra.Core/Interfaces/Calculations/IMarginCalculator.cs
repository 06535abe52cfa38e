/*
 * Contract for margin figures: the margin one position needs, free margin and margin level from
 * equity and used margin, and level checks against the stop-out and margin-call thresholds.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Calculations;

/// <summary>
/// Margin, free margin and margin level rules.
/// </summary>
public interface IMarginCalculator
{
    double CalculateMargin(EnSideType side, double amount, EnInitialMarginType type, EnReferenceSymbolCalculationType symbolCalculationType,
        double initialMargin, double priceOpen, double contractSize, double refAskWithSpread, double refBidWithSpread);
    double CalculateMarginLevel(double equity, double usedMargin);
    double CalculateFreeMargin(double equity, double usedMargin);
    /// <summary>
    /// IsStopOut and IsMarginCall take a margin level, so CalculateMarginLevel runs first.
    /// </summary>
    bool IsStopOut(double marginLevel, double stopOutLevel);
    bool IsMarginCall(double marginLevel, double marginCallLevel);
}
