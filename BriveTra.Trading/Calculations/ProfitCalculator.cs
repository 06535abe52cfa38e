/*
 * Computes profit or loss in account currency, close commissions, and bid and ask prices widened
 * by a spread given in integer points. Profit is converted with a reference symbol price, used
 * either as given or as its reciprocal depending on the reference calculation type. Call bid
 * before ask, because for a non-fixed spread the ask has the computed bid as its lower limit.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Trading.Calculations;

public sealed class ProfitCalculator : IProfitCalculator
{
    public double CalculateProfitLoss(EnSideType side, 
        double openPrice, 
        double closePrice, 
        double amount, 
        double contractSize, 
        double commission,
        double swap,
        EnCalculationType calculationType, 
        EnReferenceSymbolCalculationType referenceSymbolCalculationType, 
        double referenceSymbolBid,
        double referenceSymbolAsk)
    {
        // Any size or price of zero or below returns 0 before commission and swap are applied, so
        // neither is charged in that case.
        if (amount <= 0 || contractSize <= 0 || openPrice <= 0 || closePrice <= 0)
        {
            return 0;
        }
        
        // Use reference bid if side is BUY, reference ask if SELL
        double referencePrice = side == EnSideType.Buy ? referenceSymbolBid : referenceSymbolAsk;

        // This check runs before the calculation type is examined, so an unknown type with no
        // reference price returns 0 instead of throwing.
        if (referencePrice <= 0)
        {
            // Cannot calculate without valid reference price
            return 0;
        }

        double conversionRate;
        
        // SYMBOLS uses the reciprocal, so a reference price of 1.25 gives a rate of 0.8.
        // CURRENCIES and any other value use the price unchanged.
        switch (referenceSymbolCalculationType)
        {
            case EnReferenceSymbolCalculationType.CURRENCIES:
                conversionRate = referencePrice;
                break;
            case EnReferenceSymbolCalculationType.SYMBOLS:
                conversionRate = ReferenceSymbolCalculation(referenceSymbolCalculationType, referencePrice);
                break;
            default:
                conversionRate = referencePrice;
                break;
        }
        
        // Calculate profit based on calculation type
        double profit;
        if (calculationType == EnCalculationType.Direct)
        {
            // Normal: profit = (closePrice - openPrice) * contractSize * amount (for BUY)
            //         profit = (openPrice - closePrice) * contractSize * amount (for SELL)
            double priceDifference = side == EnSideType.Buy 
                ? (closePrice - openPrice) 
                : (openPrice - closePrice);
            // Example: BUY 1 lot, contract 100000, open 1.1000, close 1.1050 gives 0.005 × 100000
            // = 500 before conversion. At a rate of 0.8 that is 400, and commission 7 with swap −2
            // then leaves 391.
            profit = amount * contractSize * priceDifference * conversionRate;
        }
        else if (calculationType == EnCalculationType.Indirect)
        {
            // Inverse: profit = (1/openPrice - 1/closePrice) * contractSize * amount (for BUY)
            double priceDifference = side == EnSideType.Buy
                ? (1.0 / openPrice - 1.0 / closePrice)
                : (1.0 / closePrice - 1.0 / openPrice);
            // For example a BUY of 1 lot, contract 1, open 40000, close 50000: (1/40000 − 1/50000)
            // = 0.000005 before conversion.
            profit = amount * contractSize * priceDifference * conversionRate;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(calculationType), "Invalid calculation type.");
        }

        // Apply commission & swap
        double finalProfit = profit - commission + swap;

        // Round to account currency decimal places
        return Math.Round(finalProfit, 2, DecimalScale.Rounding);
    }

    /// <summary>
    /// Unlike the profit, this result is not rounded. The reference price only affects the
    /// percent-of-turnover case.
    /// </summary>
    public double CalculateCloseCommission(EnCommissionType commissionType,
                                           double commissionValue,
                                           double contractSize,
                                           double amount,
                                           double closePrice,
                                           double referencePrice,
                                           EnReferenceSymbolCalculationType referenceSymbolCalculationType)
    {
        if (amount <= 0 || contractSize <= 0 || closePrice <= 0)
        {
            return 0;
        }

        double commission;

        switch (commissionType)
        {
            case EnCommissionType.NoCommission:
                commission = 0.0;
                break;

            // Example: amount 2, contract 100000, close 1.1 and value 0.01 give 220000 × 0.0001 =
            // 22. This is then multiplied by the reference price for CURRENCIES or divided by it
            // otherwise, and a zero reference price makes the commission 0.
            case EnCommissionType.PercentOfTurnover:
                // Contract value = amount × contractSize × closePrice
                double contractValue = amount * contractSize * closePrice;
                // Percent of the contract value
                double commissionInBase = contractValue * commissionValue * 0.01;
                // Convert to account currency using reference symbol price
                commission = commissionInBase * ReferenceSymbolCalculation(referenceSymbolCalculationType, referencePrice);
                break;

            case EnCommissionType.PerLot:
                // Commission per lot (amount)
                commission = amount * commissionValue;
                break;

            case EnCommissionType.PerTrade:
                // Commission is already in account currency per trade
                commission = commissionValue;
                break;

            default:
                commission = 0.0;
                break;
        }

        return commission;
    }

    /// <summary>
    /// Spread and bid balance arrive as integer points and are scaled by 10^-digits, so 20 points
    /// at 5 digits is 0.0002.
    /// </summary>
    public double CalculateBidWithSpread(EnSpreadCalculationType spreadCalculationType, EnSpreadType spreadType, int spread, int bidBalanceValue, int digits, double bidPrice, double askPrice)
    {
        double pointScale = DecimalScale.GetPowerOfTen(-digits);
        double bidBalanceWholeNumber = bidBalanceValue * pointScale;
        double spreadWholeNumber = spread * pointScale;

        double bidResult;
        if (spreadType == EnSpreadType.FIXED)
        {
            if (spreadCalculationType == EnSpreadCalculationType.BID_RELATIVE)
            {
                // Bid-relative quotes keep the raw bid and only shift it by the balance. The ask
                // carries the whole spread.
                bidResult = bidPrice + bidBalanceWholeNumber;
            }
            else
            {
                // Example at 5 digits: bid 1.10000, ask 1.10010 and spread 20 give mid 1.10005 and
                // bid 1.09995. With spread 3, the unrounded half spread gives 1.100035, which the
                // final rounding lifts to 1.10004.
                double midPrice = RoundAwayFromZero((bidPrice + askPrice) / 2.0, digits);
                double halfSpread = spreadWholeNumber / 2.0;
                bidResult = midPrice - halfSpread + bidBalanceWholeNumber;
            }
        }
        else 
        {
            if (spreadCalculationType == EnSpreadCalculationType.BID_RELATIVE)
            {
                bidResult = bidPrice + bidBalanceWholeNumber;
            }
            else
            {
                // The bid takes the half spread rounded up and the ask takes it rounded down. An
                // odd spread of 3 points therefore splits into 2 and 1 and still totals 3.
                double bidHalfSpread = RoundAwayFromZero(spreadWholeNumber / 2.0, digits);
                bidResult = bidPrice - bidHalfSpread + bidBalanceWholeNumber;
            }
        }

        return RoundAwayFromZero(bidResult, digits);
    }

    /// <summary>
    /// bidWithSpread is read only in the non-fixed branch, where it is the lower limit for the ask.
    /// Passing the output of CalculateBidWithSpread for the same quote keeps the ask at or above
    /// the bid.
    /// </summary>
    public double CalculateAskWithSpread(EnSpreadCalculationType spreadCalculationType, EnSpreadType spreadType, int spread, int askBalanceValue, int digits, double askPrice, double bidPrice, double bidWithSpread)
    {
        double pointScale = DecimalScale.GetPowerOfTen(-digits);
        double askBalanceWholeNumber = askBalanceValue * pointScale;
        double spreadWholeNumber = spread * pointScale;

        double askResult;
        if (spreadType == EnSpreadType.FIXED)
        {
            if (spreadCalculationType == EnSpreadCalculationType.BID_RELATIVE)
            {
                // The fixed bid-relative ask is built from the raw bid, not the raw ask. Ask minus
                // bid therefore equals the spread plus the difference between the two balances.
                askResult = bidPrice + spreadWholeNumber + askBalanceWholeNumber;
            }
            else
            {
                double midPrice = RoundAwayFromZero((bidPrice + askPrice) / 2.0, digits);
                // Here the half spread is rounded up before it is added, so with spread 3 at 5
                // digits the ask becomes 1.10005 + 0.00002 = 1.10007.
                double halfSpread = RoundAwayFromZero(spreadWholeNumber / 2.0, digits);
                askResult = midPrice + halfSpread + askBalanceWholeNumber;
            }
        }
        else 
        {
            double rawAsk;
            if (spreadCalculationType == EnSpreadCalculationType.BID_RELATIVE)
            {
                rawAsk = askPrice + spreadWholeNumber + askBalanceWholeNumber;
            }
            else
            {
                double askHalfSpread = RoundToZero(spreadWholeNumber / 2.0, digits);
                rawAsk = askPrice + askHalfSpread + askBalanceWholeNumber;
            }
            
            // Round away from zero
            rawAsk = RoundAwayFromZero(rawAsk, digits);

            // Enforce ask >= bid with spread (without rounding)
            if (rawAsk < bidWithSpread)
            {
                rawAsk = bidWithSpread;
            }

            // The non-fixed path returns here, so the rounding below applies only to fixed
            // spreads.
            return rawAsk;
        }

        return RoundAwayFromZero(askResult, digits);
    }

    // Rounds away from zero at specified decimal digit precision
    private static double RoundAwayFromZero(double value, int digits)
    {
        double pow = DecimalScale.GetPowerOfTen(digits);
        double scaled = value * pow;

        // Snapping the scaled value to six decimals first absorbs floating-point noise. At 5
        // digits, 1.2345600000001 stays 1.23456, while 1.234561 becomes 1.23457.
        double rounded = scaled >= 0
            ? Math.Ceiling(Math.Round(scaled, 6))
            : Math.Floor(Math.Round(scaled, 6));

        return rounded / pow;
    }

    // Rounds toward zero at specified decimal digit precision
    private static double RoundToZero(double value, int digits)
    {
        double pow = DecimalScale.GetPowerOfTen(digits);
        double scaled = value * pow;

        // This mirrors the helper above: at 5 digits, 0.000015 scales to 1.5 and truncates to
        // 0.00001.
        double rounded = scaled >= 0
            ? Math.Floor(Math.Round(scaled, 6))
            : Math.Ceiling(Math.Round(scaled, 6));

        return rounded / pow;
    }

    private static double ReferenceSymbolCalculation(EnReferenceSymbolCalculationType referenceSymbolCalculationType, double price)
    {
        if (referenceSymbolCalculationType == EnReferenceSymbolCalculationType.CURRENCIES)
        {
            return price;
        }

        return price == 0.0 ? 0 : 1.0 / price;
    }
}
