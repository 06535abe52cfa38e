/*
 * Converts between integer points and prices and between lots and volume, and snaps prices and
 * volumes to their allowed precision. Two percentage helpers round to two decimals. An invalid
 * digits, contract size or step argument is logged at debug level before the method throws.
 * IsValidVolume is the exception: it logs and returns false.
 */
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Trading.Calculations;

public static class ValueConverter
{
    public static double ConvertPipsToPrice(int pips, int digits)
    {
        if (digits < 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid digits in ConvertPipsToPrice. Digits={digits}, Pips={pips}.");
            throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
        }

        // 25 pips at 5 digits gives 25 × 0.00001 = 0.00025.
        double pointSize = DecimalScale.GetPowerOfTen(-digits);
        return pips * pointSize;
    }

    public static int ConvertPriceToPips(double price, int digits)
    {
        if (digits < 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid digits in ConvertPriceToPips. Digits={digits}, Price={price}.");
            throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
        }

        double powerOfTen = DecimalScale.GetPowerOfTen(digits);
        double pips = price * powerOfTen;
        // Rounding before the cast turns a product such as 24.9999999 back into 25 instead of
        // truncating it to 24.
        return (int)Math.Round(pips, 0, DecimalScale.Rounding);
    }

    public static double ConvertLotsToVolume(double lots, double contractSize)
    {
        if (contractSize <= 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid contract size in ConvertLotsToVolume. ContractSize={contractSize}, Lots={lots}.");
            throw new ArgumentOutOfRangeException(nameof(contractSize), "Contract size must be positive");
        }

        // Example: 0.5 lots of a 100000 contract is 50000 units.
        return lots * contractSize;
    }

    public static double ConvertVolumeToLots(double volume, double contractSize)
    {
        if (contractSize <= 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid contract size in ConvertVolumeToLots. ContractSize={contractSize}, Volume={volume}.");
            throw new ArgumentOutOfRangeException(nameof(contractSize), "Contract size must be positive");
        }

        return volume / contractSize;
    }

    public static double NormalizePrice(double price, int digits)
    {
        if (digits < 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid digits in NormalizePrice. Digits={digits}, Price={price}.");
            throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
        }

        return Math.Round(price, digits, DecimalScale.Rounding);
    }

    public static double NormalizeVolume(double volume, double volumeStep)
    {
        if (volumeStep <= 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid volume step in NormalizeVolume. VolumeStep={volumeStep}, Volume={volume}.");
            throw new ArgumentOutOfRangeException(nameof(volumeStep), "Volume step must be positive");
        }

        // Rounds to the nearest whole step, with midpoints away from zero. For example, 0.125 with
        // step 0.01 is 12.5 steps, which becomes 13 steps, about 0.13.
        double steps = Math.Round(volume / volumeStep, 0, DecimalScale.Rounding);
        return steps * volumeStep;
    }

    public static bool IsValidVolume(double volume, double minVolume, double maxVolume, double volumeStep)
    {
        // The range is checked on the raw volume before the step, so an out-of-range volume
        // returns false without logging.
        if (volume < minVolume || volume > maxVolume)
        {
            return false;
        }

        if (volumeStep <= 0)
        {
            LogManager.Instance.Debug("ValueConverter", $"Invalid volume step in IsValidVolume. VolumeStep={volumeStep}, Volume={volume}, MinVolume={minVolume}, MaxVolume={maxVolume}.");
            return false;
        }

        double normalized = NormalizeVolume(volume, volumeStep);
        // A volume within 0.00001 of a step multiple counts as valid: 0.12 with step 0.01 passes,
        // 0.125 does not.
        return Math.Abs(normalized - volume) < 0.00001;
    }

    /// <summary>
    /// A zero total yields 0 instead of an infinite or undefined ratio.
    /// </summary>
    public static double CalculatePercentage(double value, double total) => total == 0 ? 0 : Math.Round(value / total * 100, 2, DecimalScale.Rounding);

    public static double CalculateValueFromPercentage(double percentage, double total) => Math.Round(percentage / 100 * total, 2, DecimalScale.Rounding);
}
