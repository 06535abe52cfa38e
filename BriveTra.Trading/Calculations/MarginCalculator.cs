/*
 * Computes the margin for a position in account currency and derives account-level margin figures
 * from equity and used margin. Each result is rounded to two decimals, with midpoints away from
 * zero. Margin level is equity as a percentage of used margin. The margin-call and stop-out checks
 * compare that percentage with their thresholds and treat a threshold of zero or below as switched
 * off.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Trading.Calculations;

public sealed class MarginCalculator : IMarginCalculator
{
    /// <summary>
    /// Percent example: initial margin 1, open 1.1, contract 100000 and amount 2 give 0.01 × 1.1 ×
    /// 100000 × 2 = 2200, which a SYMBOLS rate of 1.25 divides to 1760.
    /// </summary>
    public double CalculateMargin(EnSideType side, double amount, EnInitialMarginType type, EnReferenceSymbolCalculationType symbolCalculationType, double initialMargin, double priceOpen, double contractSize, double refAskWithSpread, double refBidWithSpread)
    {
        if (amount <= 0)
        {
            return 0;
        }

        if (contractSize <= 0 || priceOpen <= 0 || initialMargin < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contractSize), "Invalid inputs for margin calculation.");
        }

        // Conversion rate: reference ask for BUY, reference bid for SELL, or 1 without reference prices.
        double conversionRate = 1.0;
        // Both reference prices must be positive to replace the default rate of 1, so if either
        // one is missing the margin stays unconverted.
        if (refAskWithSpread > 0 && refBidWithSpread > 0)
        {
            conversionRate = side == EnSideType.Buy ? refAskWithSpread : refBidWithSpread;
        }

        if (conversionRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(conversionRate), "Conversion rate must be positive.");
        }

        // Calculate raw margin: fixed per lot for VOLUME, otherwise a percentage of the contract value
        double margin = type == EnInitialMarginType.Value ? (initialMargin * amount) : initialMargin / 100 * priceOpen * contractSize * amount;

        // Convert to account currency: multiply for CURRENCIES, divide for SYMBOLS.
        margin = symbolCalculationType == EnReferenceSymbolCalculationType.CURRENCIES ? margin * conversionRate : margin / conversionRate;

        // Round to account currency decimals
        return Math.Round(margin, 2, DecimalScale.Rounding);
    }

    public double CalculateMarginLevel(double equity, double usedMargin)
    {
        if (usedMargin <= 0)
        {
            return 0;
        }

        // Equity 1500 over used margin 1000 gives 150. Used margin of zero or below returns 0
        // rather than dividing.
        return Math.Round(equity / usedMargin * 100, 2, DecimalScale.Rounding);
    }

    public double CalculateFreeMargin(double equity, double usedMargin) => Math.Round(equity - usedMargin, 2, DecimalScale.Rounding);

    public bool IsStopOut(double marginLevel, double stopOutLevel)
    {
        if (stopOutLevel <= 0)
        {
            return false;
        }

        return marginLevel <= stopOutLevel;
    }

    public bool IsMarginCall(double marginLevel, double marginCallLevel)
    {
        if (marginCallLevel <= 0)
        {
            return false;
        }

        return marginLevel <= marginCallLevel;
    }
}
