/*
 * Contract for a position's money figures: profit or loss including commission and swap, the
 * commission charged on close, and bid and ask prices with the symbol's spread applied.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Calculations;

/// <summary>
/// Profit, commission and spread-adjusted prices of a position.
/// </summary>
public interface IProfitCalculator
{
    double CalculateProfitLoss(EnSideType side, double openPrice, double closePrice, double amount, double contractSize,
        double commission, double swap, EnCalculationType calculationType,
        EnReferenceSymbolCalculationType referenceSymbolCalculationType, double referenceSymbolBid, double referenceSymbolAsk);

    double CalculateCloseCommission(EnCommissionType commissionType, double commissionValue, double contractSize, double amount,
        double closePrice, double referencePrice, EnReferenceSymbolCalculationType referenceSymbolCalculationType);

    double CalculateBidWithSpread(EnSpreadCalculationType spreadCalculationType, EnSpreadType spreadType, int spread,
        int bidBalanceValue, int digits, double bidPrice, double askPrice);

    /// <summary>
    /// Takes the result of CalculateBidWithSpread as bidWithSpread, so the bid is worked out first
    /// and the ask is derived after it.
    /// </summary>
    double CalculateAskWithSpread(EnSpreadCalculationType spreadCalculationType, EnSpreadType spreadType, int spread,
        int askBalanceValue, int digits, double askPrice, double bidPrice, double bidWithSpread);
}
