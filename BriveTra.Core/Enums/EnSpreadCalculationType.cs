namespace BriveTra.Core.Enums;

/// <summary>
/// Where a symbol's spread is applied from.
/// </summary>
public enum EnSpreadCalculationType
{
    BID_RELATIVE = 1,
}
