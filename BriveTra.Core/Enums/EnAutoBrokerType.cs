using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Auto broker execution setting
/// </summary>
public enum EnAutoBrokerType
{
    /// <summary>
    /// Auto broker is always enabled
    /// </summary>
    [EnumMember(Value = "0")]
    AlwaysOn = 0,

    /// <summary>
    /// Auto broker is always disabled
    /// </summary>
    [EnumMember(Value = "1")]
    AlwaysOff = 1,

    /// <summary>
    /// Auto broker enabled when volume is below threshold
    /// </summary>
    [EnumMember(Value = "2")]
    OnLessThan = 2
}
