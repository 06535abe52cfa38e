namespace BriveTra.Core.Enums;

/// <summary>
/// Spread kind of a client's symbol parameters.
/// </summary>
public enum EnSpreadType
{
    FIXED = 1,
}
