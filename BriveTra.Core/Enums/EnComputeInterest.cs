using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Interest computation timing
/// </summary>
public enum EnComputeInterest
{
    /// <summary>
    /// Compute interest when positions are opened
    /// </summary>
    [EnumMember(Value = "0")]
    WhenOpenPositions = 0,

    /// <summary>
    /// Compute interest when positions are closed
    /// </summary>
    [EnumMember(Value = "1")]
    WhenClosePositions = 1
}
