using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services.Trading;

/// <summary>The trade requests the checks know; the opening ones also check equity and volume.</summary>
public enum TradeOperation
{
    OpenBuy,
    OpenSell,
    Close,
    PartialClose,
    ModifySLTP,
    ClearStopLoss,
    ClearTakeProfit,
    CreatePendingBuy,
    CreatePendingSell,
    ModifyPending,
    DeletePending,
    Inverse,
    Double,
    Hedge,
    CloseByHedge,
    CloseAll,
    ClosePositionsBySymbol,
    DeletePendingBySymbol
}

/// <summary>Outcome of a trade check: allowed, or the reason with a title and message for the user.</summary>
public sealed class TradeValidationResult(bool isAllowed, EnTradabilityReason reason, string title, string message)
{
    public bool IsAllowed { get; } = isAllowed;
    public EnTradabilityReason Reason { get; } = reason;
    public string Title { get; } = title;
    public string Message { get; } = message;

    public static TradeValidationResult Allow() => new(true, default, string.Empty, string.Empty);
}

/// <summary>The checks run before a trade request is sent.</summary>
public interface ITradeRequestValidator
{
    TradeValidationResult Validate(SymbolId symbolId, TradeOperation operation, double volume = 0, DateTime? utcNow = null);

    Task<bool> EnsureAllowedAsync(SymbolId symbolId, TradeOperation operation, double volume = 0,
        string? symbolNameHint = null, bool showDialog = true);
}
