using System.Runtime.Serialization;

namespace BriveTra.Core.Enums;

/// <summary>
/// Connection state enumeration
/// </summary>
public enum EnConnectionState
{
    /// <summary>
    /// Connection is not established
    /// </summary>
    [EnumMember(Value = "0")]
    Disconnected = 0,

    /// <summary>
    /// Connection is being established
    /// </summary>
    [EnumMember(Value = "1")]
    Connecting = 1,

    /// <summary>
    /// Connection is established and active
    /// </summary>
    [EnumMember(Value = "2")]
    Connected = 2,

    /// <summary>
    /// Connection is being closed
    /// </summary>
    [EnumMember(Value = "3")]
    Disconnecting = 3,

    /// <summary>
    /// Connection is being re-established
    /// </summary>
    [EnumMember(Value = "4")]
    Reconnecting = 4,

    /// <summary>
    /// Connection error occurred
    /// </summary>
    [EnumMember(Value = "5")]
    Error = 5,

    /// <summary>
    /// Connection is established but not authenticated
    /// </summary>
    [EnumMember(Value = "6")]
    Unauthenticated = 6,

    /// <summary>
    /// Connection is established and authenticated
    /// </summary>
    [EnumMember(Value = "7")]
    Authenticated = 7
}
