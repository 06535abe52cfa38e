using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Account type enumeration
/// </summary>
public enum EnAccountType
{
    /// <summary>
    /// Normal trading account
    /// </summary>
    [EnumMember(Value = "1")]
    NormalAccount = 1,

    /// <summary>
    /// Coverage/hedge account
    /// </summary>
    [EnumMember(Value = "2")]
    CoverageAccount = 2,
}
