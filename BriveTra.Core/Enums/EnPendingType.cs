namespace BriveTra.Core.Enums;

/// <summary>
/// Type of a pending order request, with the same codes as EnOrderType.
/// </summary>
public enum EnPendingType
{
    BuyLimit = EnOrderType.BuyLimit,
    BuyStop = EnOrderType.BuyStop,
    SellLimit = EnOrderType.SellLimit,
    SellStop = EnOrderType.SellStop,
}
