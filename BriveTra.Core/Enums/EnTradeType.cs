namespace BriveTra.Core.Enums;

/// <summary>
/// Carried by the server's models; no member is read by name.
/// </summary>
public enum EnTradeType
{
}
