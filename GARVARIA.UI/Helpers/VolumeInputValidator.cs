using System.Text.RegularExpressions;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Checks characters only, so "1.2.3" or ",," gives no warning and parsing must still reject such
/// text.
/// </summary>
public static class VolumeInputValidator
{
    // Matches any character that is NOT a digit or a decimal separator
    private static readonly Regex InvalidCharsRegex = new(@"[^\d.,]", RegexOptions.Compiled);

    /// <summary>
    /// Validates a full volume string. 
    /// Returns a warning message if invalid, or null if the input is clean.
    /// </summary>
    public static string? GetWarningIfInvalid(string text)
    {
        // Empty or whitespace-only input gives no warning.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (InvalidCharsRegex.IsMatch(text))
            return "Invalid volume — use digits only (e.g. 0.01)";

        return null;
    }

    /// <summary>
    /// Checks whether a single typed character should be blocked immediately.
    /// Returns true if the character is invalid and should be suppressed.
    /// </summary>
    public static bool IsInvalidChar(char c)
        => c != '.' && c != ',' && (c < '0' || c > '9');
}
