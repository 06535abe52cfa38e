using BriveTra.Core.Enums;
using BriveTra.Trading.Calculations;

namespace GARVARIA.Tests.Library;

public class MarginCalculatorTests
{
    private readonly MarginCalculator _calc = new();

    [Theory]
    // Value: initial margin 500 per lot × 2 lots = 1000; no reference prices → rate 1
    [InlineData(EnSideType.Buy, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, 0, 0, 1000)]
    // Percentage: 5 % × price 2 × contract 10 × 2 lots = 2
    [InlineData(EnSideType.Buy, EnInitialMarginType.Percentage, EnReferenceSymbolCalculationType.CURRENCIES, 0, 0, 2)]
    // CURRENCIES multiplies by the reference ask (buy) or bid (sell)
    [InlineData(EnSideType.Buy, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, 1.25, 1.2, 1250)]
    [InlineData(EnSideType.Sell, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, 1.25, 1.2, 1200)]
    // SYMBOLS divides: 1000 / 1.25 and 1000 / 1.2 = 833.333 → 833.33
    [InlineData(EnSideType.Buy, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.SYMBOLS, 1.25, 1.2, 800)]
    [InlineData(EnSideType.Sell, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.SYMBOLS, 1.25, 1.2, 833.33)]
    // a reference rate is used only when both sides are positive
    [InlineData(EnSideType.Buy, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, 1.25, 0, 1000)]
    public void Margin_ByTypeAndReferenceConversion(
        EnSideType side, EnInitialMarginType type, EnReferenceSymbolCalculationType refType, double refAsk, double refBid, double expected)
    {
        double initialMargin = type == EnInitialMarginType.Value ? 500 : 5;
        Assert.Equal(expected, _calc.CalculateMargin(side, 2, type, refType, initialMargin, 2, 10, refAsk, refBid));
    }

    [Fact]
    public void Margin_ZeroAmountGivesZeroBeforeValidation()
    {
        Assert.Equal(0, _calc.CalculateMargin(EnSideType.Buy, 0, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, 500, 0, 0, 0, 0));
    }

    [Theory]
    [InlineData(0, 2, 500)]    // contract size
    [InlineData(10, 0, 500)]   // open price
    [InlineData(10, 2, -1)]    // negative initial margin
    public void Margin_BadInputThrows(double contract, double price, double initialMargin)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            _calc.CalculateMargin(EnSideType.Buy, 1, EnInitialMarginType.Value, EnReferenceSymbolCalculationType.CURRENCIES, initialMargin, price, contract, 0, 0));
    }

    [Fact]
    public void MarginLevelAndFreeMargin()
    {
        Assert.Equal(375, _calc.CalculateMarginLevel(1500, 400));
        Assert.Equal(0, _calc.CalculateMarginLevel(1500, 0));            // no used margin → 0, not infinity
        Assert.Equal(1099.99, _calc.CalculateFreeMargin(1500, 400.006)); // rounded to cents
    }

    [Theory]
    [InlineData(50, 50, true)]       // inclusive at the threshold
    [InlineData(50.01, 50, false)]
    [InlineData(10, 0, false)]       // threshold ≤ 0 disables the check
    public void StopOutAndMarginCall_AreInclusiveThresholds(double level, double threshold, bool expected)
    {
        Assert.Equal(expected, _calc.IsStopOut(level, threshold));
        Assert.Equal(expected, _calc.IsMarginCall(level, threshold));
    }
}
