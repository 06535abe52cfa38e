using BriveTra.Core.Enums;
using BriveTra.Trading.Calculations;

namespace GARVARIA.Tests.Library;

public class ProfitCalculatorTests
{
    private const EnReferenceSymbolCalculationType Cur = EnReferenceSymbolCalculationType.CURRENCIES;
    private const EnReferenceSymbolCalculationType Sym = EnReferenceSymbolCalculationType.SYMBOLS;
    // Only FIXED / BID_RELATIVE are named; 0 stands for "floating" / "mid-relative".
    private const EnSpreadType Fixed = EnSpreadType.FIXED;
    private const EnSpreadType Floating = (EnSpreadType)0;
    private const EnSpreadCalculationType BidRel = EnSpreadCalculationType.BID_RELATIVE;
    private const EnSpreadCalculationType Mid = (EnSpreadCalculationType)0;

    private readonly ProfitCalculator _calc = new();

    [Theory]
    // Direct: amount × contract × (close − open) for a buy, (open − close) for a sell, × reference rate.
    [InlineData(EnSideType.Buy, 100, 110, Cur, 200)]
    [InlineData(EnSideType.Sell, 100, 110, Cur, -300)]   // sell converts with the ask (3)
    [InlineData(EnSideType.Buy, 100, 110, Sym, 50)]      // SYMBOLS divides by the bid (2)
    public void ProfitLoss_DirectFollowsSideAndReferenceConversion(
        EnSideType side, double open, double close, EnReferenceSymbolCalculationType refType, double expected)
    {
        // amount 1, contract 10, reference bid 2 / ask 3, no commission or swap
        double pl = _calc.CalculateProfitLoss(side, open, close, 1, 10, 0, 0, EnCalculationType.Direct, refType, 2, 3);
        Assert.Equal(expected, pl);
    }

    [Theory]
    // Indirect: amount × contract × (1/open − 1/close) for a buy, (1/close − 1/open) for a sell, × reference rate.
    [InlineData(EnSideType.Buy, 2, 4, 5)]     // 1 × 10 × 0.25 × 2: a long gains when the price rises
    [InlineData(EnSideType.Sell, 2, 4, -7.5)] // the sell converts with the ask (3)
    public void ProfitLoss_IndirectFollowsSide(EnSideType side, double open, double close, double expected)
    {
        Assert.Equal(expected, _calc.CalculateProfitLoss(side, open, close, 1, 10, 0, 0, EnCalculationType.Indirect, Cur, 2, 3));
    }

    [Fact]
    public void ProfitLoss_SubtractsCommissionAddsSwapAndRoundsToCents()
    {
        // 1 × 10 × 10 × 1 = 100; − 4.004 + 1.001 = 96.997 → 97.00
        double pl = _calc.CalculateProfitLoss(EnSideType.Buy, 100, 110, 1, 10, 4.004, 1.001, EnCalculationType.Direct, Cur, 1, 1);
        Assert.Equal(97.0, pl);
    }

    [Theory]
    [InlineData(0, 10, 100, 110, 1)]   // amount
    [InlineData(1, 0, 100, 110, 1)]    // contract size
    [InlineData(1, 10, 0, 110, 1)]     // open price
    [InlineData(1, 10, 100, 0, 1)]     // close price
    [InlineData(1, 10, 100, 110, 0)]   // reference bid of a buy
    public void ProfitLoss_InvalidInputGivesZero(double amount, double contract, double open, double close, double refBid)
    {
        Assert.Equal(0, _calc.CalculateProfitLoss(EnSideType.Buy, open, close, amount, contract, 5, 5, EnCalculationType.Direct, Cur, refBid, 1));
    }

    [Fact]
    public void ProfitLoss_UnknownCalculationTypeThrows()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            _calc.CalculateProfitLoss(EnSideType.Buy, 100, 110, 1, 10, 0, 0, (EnCalculationType)0, Cur, 1, 1));
    }

    [Theory]
    [InlineData(EnCommissionType.NoCommission, 7, Cur, 0)]
    // amount 2 × contract 100 × close 50 = 10 000; 0.1 % = 10; × reference 2 (CURRENCIES) or ÷ 2 (SYMBOLS)
    [InlineData(EnCommissionType.PercentOfTurnover, 0.1, Cur, 20)]
    [InlineData(EnCommissionType.PercentOfTurnover, 0.1, Sym, 5)]
    [InlineData(EnCommissionType.PerLot, 0.3333, Cur, 0.6666)]   // per lot × amount 2, not rounded
    [InlineData(EnCommissionType.PerTrade, 4, Cur, 4)]
    public void CloseCommission_ByType(EnCommissionType type, double value, EnReferenceSymbolCalculationType refType, double expected)
    {
        double c = _calc.CalculateCloseCommission(type, value, 100, 2, 50, 2, refType);
        Assert.Equal(expected, c, 10);
    }

    [Fact]
    public void CloseCommission_InvalidInputGivesZero()
    {
        Assert.Equal(0, _calc.CalculateCloseCommission(EnCommissionType.PerTrade, 4, 100, 0, 50, 2, Cur));
    }

    [Theory]
    // digits 4, bid 1.2000, ask 1.2011 (mid 1.20055 → rounded up to 1.2006), spread 3 points, bid balance 2 points
    [InlineData(Fixed, BidRel, 1.2002)]      // bid + balance
    [InlineData(Fixed, Mid, 1.2007)]         // mid − 0.00015 + 0.0002 = 1.20065 → away from zero 1.2007
    [InlineData(Floating, BidRel, 1.2002)]   // bid + balance
    [InlineData(Floating, Mid, 1.2000)]      // half spread rounded up to 0.0002: bid − 0.0002 + 0.0002
    public void BidWithSpread(EnSpreadType type, EnSpreadCalculationType calc, double expected)
    {
        Assert.Equal(expected, _calc.CalculateBidWithSpread(calc, type, 3, 2, 4, 1.2000, 1.2011), 10);
    }

    [Theory]
    // digits 4, ask 1.2011, bid 1.2000, spread 3 points, ask balance 1 point, bid-with-spread 1.1000
    [InlineData(Fixed, BidRel, 1.1000, 1.2004)]     // bid + spread + balance
    [InlineData(Fixed, Mid, 1.1000, 1.2009)]        // mid 1.2006 + half rounded up 0.0002 + 0.0001
    [InlineData(Floating, BidRel, 1.1000, 1.2015)]  // ask + spread + balance
    [InlineData(Floating, Mid, 1.1000, 1.2013)]     // ask + half truncated 0.0001 + 0.0001
    [InlineData(Floating, Mid, 1.3000, 1.3000)]     // floating ask never below bid-with-spread
    [InlineData(Fixed, Mid, 1.3000, 1.2009)]        // fixed spread is not clamped
    public void AskWithSpread(EnSpreadType type, EnSpreadCalculationType calc, double bidWithSpread, double expected)
    {
        Assert.Equal(expected, _calc.CalculateAskWithSpread(calc, type, 3, 1, 4, 1.2011, 1.2000, bidWithSpread), 10);
    }

    [Fact]
    public void SpreadPrices_OnTheGridStayOnIt()
    {
        // 1.08007 × 1e5 is a hair above 108007 in binary; rounding must not add a point.
        Assert.Equal(1.08007, _calc.CalculateBidWithSpread(BidRel, Fixed, 0, 0, 5, 1.08007, 1.08010), 10);
        Assert.Equal(1.08007, _calc.CalculateAskWithSpread(Mid, Floating, 0, 0, 5, 1.08007, 1.08000, 0), 10);
    }
}
