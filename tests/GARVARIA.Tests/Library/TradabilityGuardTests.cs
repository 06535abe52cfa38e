/*
 * Checks TradabilityGuard's decisions on opening and closing trades. It covers an unknown symbol,
 * trade modes, weekly and daily market hours, and volume limits, each reported as an
 * EnTradabilityReason. The guard reads symbols from the SymbolRepository singleton and limits from
 * SymbolParametersCache, so tests seed these through AddSymbol or the cache, and Dispose clears
 * both after each test. The current time is passed in explicitly, defaulting to a fixed Wednesday
 * noon UTC, so the results never depend on the real clock.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;

namespace GARVARIA.Tests.Library;

[Collection("Singletons")]
public class TradabilityGuardTests : IDisposable
{
    private static readonly SymbolId Id = new(5);
    private static readonly DateTime Wednesday = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public void Dispose()
    {
        SymbolRepository.Instance.Clear();
        SymbolParametersCache.Instance.Clear();
    }

    private static Symbol AddSymbol(EnTradeMode mode = EnTradeMode.Full, TradingTimes? times = null)
    {
        // The default empty TradingTimes counts as open: the Full mode case expects None, which
        // lets the trade-mode tests avoid MarketClosed.
        var symbol = new Symbol { Id = Id, Name = "EURUSD", TradeMode = mode, TradingTimes = times ?? new TradingTimes() };
        SymbolRepository.Instance.AddOrUpdate(symbol);
        return symbol;
    }

    /// <summary>
    /// This helper returns only the Reason; the IsAllowed flag is checked separately in the
    /// trade-mode test.
    /// </summary>
    private static EnTradabilityReason Open(double volume = 1, EnSideType side = EnSideType.Buy, DateTime? now = null) =>
        TradabilityGuard.CheckOpen(SymbolRepository.Instance, Id, volume, side, now ?? Wednesday).Reason;

    private static EnTradabilityReason Close(DateTime? now = null) =>
        TradabilityGuard.CheckClose(SymbolRepository.Instance, Id, now ?? Wednesday).Reason;

    [Fact]
    public void UnknownSymbol_IsNotFound()
    {
        Assert.Equal(EnTradabilityReason.SymbolNotFound, Open());
        Assert.Equal(EnTradabilityReason.SymbolNotFound, Close());
    }

    /// <summary>
    /// Closing is refused only by Disabled. CloseOnly blocks every open, while BuyOnly and SellOnly
    /// block only the opposite side, and all three still allow closes.
    /// </summary>
    [Theory]
    [InlineData(EnTradeMode.Full, EnSideType.Sell, EnTradabilityReason.None, EnTradabilityReason.None)]
    [InlineData(EnTradeMode.Disabled, EnSideType.Buy, EnTradabilityReason.TradingDisabled, EnTradabilityReason.TradingDisabled)]
    [InlineData(EnTradeMode.CloseOnly, EnSideType.Buy, EnTradabilityReason.TradeModeCloseOnly, EnTradabilityReason.None)]
    [InlineData(EnTradeMode.BuyOnly, EnSideType.Sell, EnTradabilityReason.TradeModeSideDisabled, EnTradabilityReason.None)]
    [InlineData(EnTradeMode.BuyOnly, EnSideType.Buy, EnTradabilityReason.None, EnTradabilityReason.None)]
    [InlineData(EnTradeMode.SellOnly, EnSideType.Buy, EnTradabilityReason.TradeModeSideDisabled, EnTradabilityReason.None)]
    public void TradeMode_GatesOpenAndClose(EnTradeMode mode, EnSideType side, EnTradabilityReason open, EnTradabilityReason close)
    {
        AddSymbol(mode);
        Assert.Equal(open, Open(side: side));
        Assert.Equal(close, Close());
        // IsAllowed must agree with the reason: it is true exactly when the reason is None.
        Assert.Equal(open == EnTradabilityReason.None, TradabilityGuard.CheckOpen(SymbolRepository.Instance, Id, 1, side, Wednesday).IsAllowed);
    }

    /// <summary>
    /// Each daily closing runs from From:00 to To:30, so (12, 13) means 12:00–13:30 and (23, 0)
    /// means 23:00–00:30.
    /// </summary>
    private static TradingTimes Week(DayOfWeek openDay, int openHour, DayOfWeek closeDay, int closeHour, params (int From, int To)[] daily) => new()
    {
        WeeklyOpenDay = openDay, WeeklyOpenFrom = new TimeOnly(openHour, 0),
        WeeklyCloseDay = closeDay, WeeklyCloseTo = new TimeOnly(closeHour, 0),
        DailyClosingTimes = daily.Select(d => new DailyClosingTime(new TimeOnly(d.From, 0), new TimeOnly(d.To, 30))).ToList(),
    };

    /// <summary>
    /// The weekly window is half-open: open at the opening instant and already closed at the
    /// closing instant.
    /// </summary>
    [Theory]
    // Monday 00:00 – Friday 22:00 (2025-01-03 is a Friday, 01-04 Saturday, 01-05 Sunday)
    [InlineData("2025-01-01T12:00", true)]
    [InlineData("2025-01-04T12:00", false)]
    [InlineData("2025-01-03T21:59", true)]
    [InlineData("2025-01-03T22:00", false)]   // the close instant is already closed
    [InlineData("2025-01-06T00:00", true)]    // the open instant is open
    public void WeeklyWindow(string utc, bool open)
    {
        var times = Week(DayOfWeek.Monday, 0, DayOfWeek.Friday, 22);
        Assert.Equal(open, TradabilityGuard.IsMarketOpen(times, DateTime.Parse(utc)));
    }

    /// <summary>
    /// The open day falls after the close day, so the window wraps over the weekend. Sunday 23:00
    /// is after the 22:00 opening; 21:00 is before it.
    /// </summary>
    [Theory]
    // Sunday 22:00 – Friday 21:00 wraps the week's end
    [InlineData("2025-01-05T23:00", true)]
    [InlineData("2025-01-05T21:00", false)]
    public void WeeklyWindow_WrappingSunday(string utc, bool open)
    {
        Assert.Equal(open, TradabilityGuard.IsMarketOpen(Week(DayOfWeek.Sunday, 22, DayOfWeek.Friday, 21), DateTime.Parse(utc)));
    }

    [Theory]
    // same open and close instant = open all week, less the daily closings 12:00–13:30 and 23:00–00:30
    [InlineData("2025-01-04T12:00", false)]
    [InlineData("2025-01-04T13:30", true)]    // end of a closing is open again
    [InlineData("2025-01-04T11:59", true)]
    [InlineData("2025-01-04T23:30", false)]
    [InlineData("2025-01-05T00:15", false)]   // closing spanning midnight
    [InlineData("2025-01-05T00:30", true)]
    public void DailyClosingTimes(string utc, bool open)
    {
        // The same open and close instant gives a market open all week, so only the daily closings
        // decide. 00:15 shows that the 23:00–00:30 closing also applies after midnight.
        var times = Week(DayOfWeek.Sunday, 0, DayOfWeek.Sunday, 0, (12, 13), (23, 0));
        Assert.Equal(open, TradabilityGuard.IsMarketOpen(times, DateTime.Parse(utc)));
    }

    [Fact]
    public void ClosedMarket_RefusesOpenAndClose()
    {
        // Unlike CloseOnly mode, a closed market refuses closing as well as opening.
        AddSymbol(times: Week(DayOfWeek.Monday, 0, DayOfWeek.Friday, 22));
        var saturday = new DateTime(2025, 1, 4, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(EnTradabilityReason.MarketClosed, Open(now: saturday));
        Assert.Equal(EnTradabilityReason.MarketClosed, Close(saturday));
    }

    /// <summary>
    /// Zero and NaN are rejected as InvalidVolume before the deal limits are checked. The limits
    /// 0.1 and 10 themselves pass.
    /// </summary>
    [Theory]
    [InlineData(0, EnTradabilityReason.InvalidVolume)]
    [InlineData(double.NaN, EnTradabilityReason.InvalidVolume)]
    [InlineData(0.05, EnTradabilityReason.VolumeBelowMin)]
    [InlineData(11, EnTradabilityReason.VolumeAboveMax)]
    [InlineData(0.1, EnTradabilityReason.None)]    // limits are inclusive
    [InlineData(10, EnTradabilityReason.None)]
    public void Volume_MustBePositiveAndWithinDealLimits(double volume, EnTradabilityReason expected)
    {
        AddSymbol();
        SymbolParametersCache.Instance.AddOrUpdate(new SymbolParameters { SymbolId = Id, MinimumAmountPerDeal = 0.1, MaximumAmountPerDeal = 10 });
        Assert.Equal(expected, Open(volume));
    }

    [Fact]
    public void ToErrorResponse_IsAFailureCarryingTheReason()
    {
        // ErrorCode carries the enum name, and the message starts with the given action followed
        // by "refused".
        var response = TradabilityGuard.ToErrorResponse<string>(SymbolTradabilityResult.Refused(EnTradabilityReason.MarketClosed), "Close position");
        Assert.False(response.Success);
        Assert.Equal("MarketClosed", response.ErrorCode);
        Assert.StartsWith("Close position refused", response.Message);
        Assert.Null(response.Data);
    }
}
