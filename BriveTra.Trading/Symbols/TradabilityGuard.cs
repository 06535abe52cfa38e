using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols;

/// <summary>
/// Checks made before a trade request is sent: the symbol is known, its trade mode allows the
/// operation, its market is open (UTC weekly session less the daily closing times) and, for an
/// opening, the volume is within the client's deal limits.
/// </summary>
public static class TradabilityGuard
{
    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: symbol, trade mode, market
    /// hours, volume, deal limits. Pass utcNow to check a given instant.
    /// </summary>
    public static SymbolTradabilityResult CheckOpen(ISymbolRepository symbols, SymbolId symbolId, double volume, EnSideType side, DateTime? utcNow = null)
    {
        var symbol = symbols.Get(symbolId);
        if (symbol == null)
            return SymbolTradabilityResult.Refused(EnTradabilityReason.SymbolNotFound);

        switch (symbol.TradeMode)
        {
            case EnTradeMode.Disabled:
                return SymbolTradabilityResult.Refused(EnTradabilityReason.TradingDisabled);
            case EnTradeMode.CloseOnly:
                return SymbolTradabilityResult.Refused(EnTradabilityReason.TradeModeCloseOnly);
            // BuyOnly and SellOnly refuse only the other side; a matching side and other modes
            // fall through.
            case EnTradeMode.BuyOnly when side != EnSideType.Buy:
            case EnTradeMode.SellOnly when side != EnSideType.Sell:
                return SymbolTradabilityResult.Refused(EnTradabilityReason.TradeModeSideDisabled);
        }

        if (!IsMarketOpen(symbol.TradingTimes, utcNow ?? DateTime.UtcNow))
            return SymbolTradabilityResult.Refused(EnTradabilityReason.MarketClosed);

        // Checked after market hours, so a closed market is reported even when the volume is also
        // bad.
        if (double.IsNaN(volume) || double.IsInfinity(volume) || volume <= 0)
            return SymbolTradabilityResult.Refused(EnTradabilityReason.InvalidVolume);

        // Without cached parameters, the deal limits are not checked at all.
        var parameters = SymbolParametersCache.Instance.Get(symbolId);
        if (parameters != null)
        {
            // A limit of 0 or less means that bound is not applied.
            if (parameters.MinimumAmountPerDeal > 0 && volume < parameters.MinimumAmountPerDeal)
                return SymbolTradabilityResult.Refused(EnTradabilityReason.VolumeBelowMin);
            if (parameters.MaximumAmountPerDeal > 0 && volume > parameters.MaximumAmountPerDeal)
                return SymbolTradabilityResult.Refused(EnTradabilityReason.VolumeAboveMax);
        }

        return SymbolTradabilityResult.Allowed;
    }

    /// <summary>
    /// Only Disabled and closed hours refuse a close; CloseOnly, BuyOnly and SellOnly all allow it.
    /// </summary>
    public static SymbolTradabilityResult CheckClose(ISymbolRepository symbols, SymbolId symbolId, DateTime? utcNow = null)
    {
        var symbol = symbols.Get(symbolId);
        if (symbol == null)
            return SymbolTradabilityResult.Refused(EnTradabilityReason.SymbolNotFound);

        if (symbol.TradeMode == EnTradeMode.Disabled)
            return SymbolTradabilityResult.Refused(EnTradabilityReason.TradingDisabled);

        if (!IsMarketOpen(symbol.TradingTimes, utcNow ?? DateTime.UtcNow))
            return SymbolTradabilityResult.Refused(EnTradabilityReason.MarketClosed);

        return SymbolTradabilityResult.Allowed;
    }

    /// <summary>
    /// Open from WeeklyOpenDay/WeeklyOpenFrom to WeeklyCloseDay/WeeklyCloseTo (the same instant for
    /// both means open all week), except inside a daily closing time (From &gt; To spans midnight).
    /// </summary>
    public static bool IsMarketOpen(TradingTimes? times, DateTime utcNow)
    {
        // No trading times means always open.
        if (times == null)
            return true;

        const int minutesPerWeek = 7 * 24 * 60;
        // Minutes are counted from Sunday 00:00 UTC, since DayOfWeek.Sunday is 0.
        int now = MinuteOfWeek(utcNow.DayOfWeek, TimeOnly.FromDateTime(utcNow));
        int open = MinuteOfWeek(times.WeeklyOpenDay, times.WeeklyOpenFrom);
        int close = MinuteOfWeek(times.WeeklyCloseDay, times.WeeklyCloseTo);
        // Offsets are taken modulo a week so a session may wrap past Saturday. The open minute
        // counts as open and the close minute as closed. E.g. open Sunday 22:00 (1320), close
        // Friday 22:00 (8520), now Saturday 10:00 (9240): 7920 >= 7200, so closed.
        if (open != close && (now - open + minutesPerWeek) % minutesPerWeek >= (close - open + minutesPerWeek) % minutesPerWeek)
            return false;

        // Daily closings use the time of day only and apply on every day of the week.
        var time = TimeOnly.FromDateTime(utcNow);
        // A null list is treated as empty.
        foreach (var closing in times.DailyClosingTimes ?? [])
        {
            // From is inclusive and To exclusive; 23:00 to 01:00 closes both 23:30 and 00:30, and
            // equal From and To closes nothing.
            bool inside = closing.From <= closing.To
                ? time >= closing.From && time < closing.To
                : time >= closing.From || time < closing.To;
            if (inside)
                return false;
        }

        return true;
    }

    public static ApiResponse<bool> Describe(EnTradabilityReason reason, string operation)
    {
        string message = reason switch
        {
            EnTradabilityReason.SymbolNotFound => $"{operation} refused: the symbol is not available.",
            EnTradabilityReason.TradingDisabled => $"{operation} refused: trading is disabled for this symbol.",
            EnTradabilityReason.TradeModeCloseOnly => $"{operation} refused: only closing is allowed for this symbol.",
            EnTradabilityReason.TradeModeSideDisabled => $"{operation} refused: this side is not allowed for this symbol.",
            EnTradabilityReason.MarketClosed => $"{operation} refused: the market is closed.",
            EnTradabilityReason.InvalidVolume => $"{operation} refused: the volume is not valid.",
            EnTradabilityReason.VolumeBelowMin => $"{operation} refused: the volume is below the minimum per deal.",
            EnTradabilityReason.VolumeAboveMax => $"{operation} refused: the volume is above the maximum per deal.",
            EnTradabilityReason.VolumeStepInvalid => $"{operation} refused: the volume does not fit the volume step.",
            EnTradabilityReason.InsufficientMargin => $"{operation} refused: not enough free margin.",
            _ => $"{operation} refused."
        };
        // The reason's enum name becomes the error code, so renaming a reason changes the code
        // callers see.
        return ApiResponse<bool>.ErrorResponse(message, reason.ToString());
    }

    public static ApiResponse<T> ToErrorResponse<T>(SymbolTradabilityResult result, string operation)
        => ApiResponse<T>.ErrorResponse(Describe(result.Reason, operation).Message, result.Reason.ToString());

    /// <summary>
    /// Seconds are dropped, so 10:00:59 on Sunday counts as minute 600.
    /// </summary>
    private static int MinuteOfWeek(DayOfWeek day, TimeOnly time) => (int)day * 24 * 60 + time.Hour * 60 + time.Minute;
}
