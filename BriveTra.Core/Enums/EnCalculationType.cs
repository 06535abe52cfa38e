using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Direction of price calculation
/// </summary>
public enum EnCalculationType
{
    /// <summary>
    /// Direct quote (e.g., EUR/USD) - Profit = VolumeLot × PnLPoints × ContractSize
    /// </summary>
    [EnumMember(Value = "1")]
    Direct = 1,

    /// <summary>
    /// Indirect quote (e.g., USD/JPY) - Profit = VolumeLot × (PnLPoints × ContractSize / CurrentPrice)
    /// </summary>
    [EnumMember(Value = "-1")]
    Indirect = -1
}
