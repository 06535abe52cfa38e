namespace BriveTra.Core.Enums;

/// <summary>
/// Why a trade request on a symbol is refused before it is sent; None when it is allowed.
/// </summary>
public enum EnTradabilityReason
{
    None = 0,
    SymbolNotFound,
    TradingDisabled,
    TradeModeCloseOnly,
    TradeModeSideDisabled,
    MarketClosed,
    InvalidVolume,
    VolumeBelowMin,
    VolumeAboveMax,
    VolumeStepInvalid,
    InsufficientMargin,
}
