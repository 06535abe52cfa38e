using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Specifies the delivery method for orders
/// </summary>
public enum EnDeliveryType
{
    /// <summary>
    /// No delivery
    /// </summary>
    [EnumMember(Value = "0")] 
    None = 0,

    /// <summary>
    /// Normal delivery
    /// </summary>
    [EnumMember(Value = "1")] 
    Normal = 1,

    /// <summary>
    /// Fixing delivery
    /// </summary>
    [EnumMember(Value = "2")] 
    Fixing = 2
}
