/*
 * Holds the rounding mode the calculators share and a power-of-ten lookup that turns digit counts
 * into price scales.
 */
namespace BriveTra.Trading.Calculations;

internal static class DecimalScale
{
    private static readonly double[] PowersOfTen =
    {
        1e0,  1e1,  1e2,  1e3,  1e4,  1e5,  1e6,  1e7,
        1e8,  1e9,  1e10, 1e11, 1e12
    };

    internal const MidpointRounding Rounding = MidpointRounding.AwayFromZero;

    /// <summary>
    /// Negative digits give the reciprocal. Beyond the table it multiplies up, so 14 gives 1e12
    /// times ten twice.
    /// </summary>
    internal static double GetPowerOfTen(int digits)
    {
        if (digits < 0)
        {
            return 1.0 / GetPowerOfTen(-digits);
        }

        if (digits < PowersOfTen.Length)
        {
            return PowersOfTen[digits];
        }

        double result = PowersOfTen[^1];
        for (int i = PowersOfTen.Length; i <= digits; i++)
        {
            result *= 10.0;
        }

        return result;
    }
}
