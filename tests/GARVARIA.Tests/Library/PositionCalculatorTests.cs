/*
 * Checks that the position calculator works out a position's profit or loss and its used margin
 * from a symbol, that symbol's parameters and an optional reference symbol. Results are written
 * back onto the Position object rather than returned. Most tests build their inputs with the small
 * factory helpers. The bulk-update test instead seeds the shared SymbolRepository and
 * SymbolParametersCache singletons, which is why the class joins the "Singletons" collection and
 * clears both stores in Dispose.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;

namespace GARVARIA.Tests.Library;

[Collection("Singletons")]
public class PositionCalculatorTests : IDisposable
{
    /// <summary>
    /// The calculator gets real profit and margin calculators plus the repository singleton, so
    /// these tests check the three working together.
    /// </summary>
    private readonly PositionCalculator _calc = new(new ProfitCalculator(), new MarginCalculator(), SymbolRepository.Instance);

    /// <summary>
    /// xUnit disposes the test class after each test, so symbol 5 and its parameters, seeded by the
    /// update test, never reach later tests in the collection.
    /// </summary>
    public void Dispose()
    {
        SymbolRepository.Instance.Clear();
        SymbolParametersCache.Instance.Clear();
    }

    // Digits 2, contract 10, direct; raw bid 100.00 / ask 100.40.
    private static Symbol MakeSymbol(ulong id = 5, EnReferenceSymbolCalculationType refType = EnReferenceSymbolCalculationType.CURRENCIES) => new()
    {
        Id = new SymbolId(id), Name = "S" + id, Digits = 2, ContractSize = 10,
        CalculationType = EnCalculationType.Direct, ReferenceSymbolCalculationType = refType,
        ReferenceSymbolId = new SymbolId(99), SpreadCalculation = EnSpreadCalculationType.BID_RELATIVE,
        Bid = 100.00, Ask = 100.40,
    };

    // Fixed bid-relative spread of 50 points → bid 100.00, ask 100.50; 4 per trade to close; margin 500 per lot.
    private static SymbolParameters MakeParams(ulong id = 5, int spread = 50) => new()
    {
        SymbolId = new SymbolId(id), SpreadType = EnSpreadType.FIXED, SpreadValue = spread,
        CloseCommissionType = EnCommissionType.PerTrade, CloseCommissionValue = 4,
        InitialMarginType = EnInitialMarginType.Value, InitialMargin = 500,
        InitialMarginReferenceSymbolCalculationType = EnReferenceSymbolCalculationType.CURRENCIES,
    };

    /// <summary>
    /// The Interest of 1 is the "+ 1" in every expected profit below.
    /// </summary>
    private static Position MakePosition(EnSideType side, double open, ulong symbolId = 5) => new()
    {
        Id = new TicketId(1), Side = side, OpenPrice = open, Amount = 1, Interest = 1, SymbolId = new SymbolId(symbolId),
    };

    /// <summary>
    /// Buy case traced: it exits at the spread bid 100.00, (100 − 90) × 10 = 100, minus the 4
    /// commission, plus 1 interest, gives 97. With null parameters there is no spread and no
    /// commission, so the raw prices are used.
    /// </summary>
    [Theory]
    [InlineData(EnSideType.Buy, 90, true, 97)]    // exits at spread bid 100.00: 10 × 10 − 4 + 1
    [InlineData(EnSideType.Sell, 110, true, 92)]  // exits at spread ask 100.50: 9.5 × 10 − 4 + 1
    [InlineData(EnSideType.Buy, 90, false, 101)]  // no parameters: raw bid, no commission
    [InlineData(EnSideType.Sell, 110, false, 97)] // no parameters: raw ask 100.40
    public void ProfitLoss_UsesSideSpreadPriceAndCloseCommission(EnSideType side, double open, bool withParams, double expected)
    {
        var position = MakePosition(side, open);
        // The two trailing nulls mean there is no reference symbol, so no conversion applies and
        // the rate stays at 1.
        _calc.CalculatePositionProfitLoss(position, 123, MakeSymbol(), withParams ? MakeParams() : null, null, null);
        Assert.Equal(expected, position.ProfitLoss);
    }

    [Fact]
    public void ProfitLoss_ConvertsThroughReferenceSymbolWithItsSpread()
    {
        // SYMBOLS reference at 1.25 (spread 0) converts with 0.8: 100 × 0.8 − 4 + 1
        var reference = MakeSymbol(99);
        // With a spread of 0 and both sides equal, the rate is the same for either side. SYMBOLS
        // divides by 1.25, the same as multiplying by 0.8.
        reference.Bid = reference.Ask = 1.25;
        var position = MakePosition(EnSideType.Buy, 90);
        _calc.CalculatePositionProfitLoss(position, 100, MakeSymbol(refType: EnReferenceSymbolCalculationType.SYMBOLS), MakeParams(), reference, MakeParams(99, spread: 0));
        Assert.Equal(77, position.ProfitLoss);
    }

    [Fact]
    public void Margin_FromParametersAndRawReferencePrices()
    {
        // The reference parameters are null in the second call, yet the buy still converts with
        // the raw reference ask 1.25. So margin conversion reads the reference symbol's own
        // prices, with no spread applied.
        var position = MakePosition(EnSideType.Buy, 90);
        position.Amount = 2;
        _calc.CalculatePositionMargin(position, MakeSymbol(), MakeParams(), null, null);
        Assert.Equal(1000, position.UsedMargin);                 // 500 per lot × 2

        var reference = MakeSymbol(99);
        reference.Bid = 1.2; reference.Ask = 1.25;
        _calc.CalculatePositionMargin(position, MakeSymbol(), MakeParams(), reference, null);
        Assert.Equal(1250, position.UsedMargin);                 // buy converts with the raw reference ask

        // The value 7 is planted so the test can show that, without parameters, the margin is
        // neither recomputed nor reset.
        position.UsedMargin = 7;
        _calc.CalculatePositionMargin(position, MakeSymbol(), null, null, null);
        Assert.Equal(7, position.UsedMargin);                    // no parameters → left unchanged
    }

    /// <summary>
    /// The tick 100 / 100.4 with the fixed 50-point spread gives the same 97 as the first profit
    /// case. The second call proves that an id missing from the repository leaves ProfitLoss at its
    /// default of 0.
    /// </summary>
    [Fact]
    public void UpdateAllPositions_UsesRepositoriesAndSkipsOtherSymbols()
    {
        SymbolRepository.Instance.AddOrUpdate(MakeSymbol());
        SymbolParametersCache.Instance.AddOrUpdate(MakeParams());
        var mine = MakePosition(EnSideType.Buy, 90);
        var other = MakePosition(EnSideType.Buy, 90, symbolId: 6);

        _calc.UpdateAllPositions(new[] { mine, other }, new SymbolId(5), 100, 100.4);
        _calc.UpdateAllPositions(new[] { other }, new SymbolId(6), 100, 100.4);   // symbol 6 unknown

        Assert.Equal(97, mine.ProfitLoss);
        Assert.Equal(0, other.ProfitLoss);
    }

    [Fact]
    public void AccountTotals_SumThenRound()
    {
        // The profits add up to 3.336, which rounds to 3.34. Rounding each one first would give
        // 1.11 + 2.22 = 3.33.
        var a = new Position { ProfitLoss = 1.114, UsedMargin = 100.5 };
        var b = new Position { ProfitLoss = 2.222, UsedMargin = 50.25 };
        Assert.Equal((3.34, 150.75), _calc.CalculateAccountTotals(new[] { a, b }));
    }
}
