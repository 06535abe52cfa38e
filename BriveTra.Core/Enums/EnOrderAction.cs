using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Represents the action an order may be performing
/// </summary>
public enum EnOrderAction
{
    /// <summary>
	/// New order is being placed
	/// </summary>
	[EnumMember(Value = "1")] 
    New = 1,

    /// <summary>
    /// Order is trying to close
    /// </summary>
    [EnumMember(Value = "2")]
    Close = 2,

    /// <summary>
    /// Order is trying for delivery
    /// </summary>
    [EnumMember(Value = "3")]
    Delivery = 3
}
