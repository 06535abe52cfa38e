using BriveTra.Core.Exceptions;

namespace BriveTra.Core.Enums;

/// <summary>
/// Provides helper extensions for order type conversion
/// </summary>
public static class EnOrderTypeMapping
{
    /// <summary>
    /// Converts from legacy numeric values to EnOrderType
    /// </summary>
    public static EnOrderType FromLegacyValue(int value)
    {
        // The four explicit cases come first so legacy codes win over any enum member sharing that
        // number; other values must be a defined EnOrderType or a ValidationException is thrown.
        return value switch
        {
            1 => EnOrderType.BuyLimit,
            2 => EnOrderType.BuyStop,
            -1 => EnOrderType.SellLimit,
            -2 => EnOrderType.SellStop,
            _ when Enum.IsDefined(typeof(EnOrderType), value) => (EnOrderType)value,
            _ => throw new ValidationException($"Invalid order type value: {value}")
        };
    }
}
