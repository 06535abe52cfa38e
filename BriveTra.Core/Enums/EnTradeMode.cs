namespace BriveTra.Core.Enums;

/// <summary>
/// What trading a symbol allows: everything, one side only, closing only, or nothing.
/// </summary>
public enum EnTradeMode
{
    Full = 0,
    BuyOnly = 1,
    SellOnly = 2,
    CloseOnly = 3,
    Disabled = 4,
}
