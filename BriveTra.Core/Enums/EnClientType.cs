using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Client type enumeration
/// </summary>
public enum EnClientType
{
    /// <summary>
    /// Regular trading client
    /// </summary>
    [EnumMember(Value = "1")]
    Client = 1,

    /// <summary>
    /// Office manager client
    /// </summary>
    [EnumMember(Value = "2")]
    Office = 2,

    /// <summary>
    /// Other group client
    /// </summary>
    [EnumMember(Value = "3")]
    OtherGroups = 3,
}
