namespace BriveTra.Core.Enums;

/// <summary>
/// Pending order type, numbered by its legacy code (see EnOrderTypeMapping).
/// </summary>
public enum EnOrderType
{
    BuyLimit = 1,
    BuyStop = 2,
    SellLimit = -1,
    SellStop = -2,
}
