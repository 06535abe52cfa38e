/*
 * Reads typed values from the AdditionalData JSON dictionary of a SymbolParameters object. Each
 * public TryGet method takes candidate keys, finds the first match through TryGetElement, then
 * converts by JSON value kind. It returns false with a default output (0, false or empty) when sp
 * is null, the dictionary is empty, no key matches or the value does not convert. TryGetInt builds
 * on TryGetDouble.
 */
using System.Globalization;
using System.Text.Json;
using BriveTra.Core.Models.Account.Parameters;

namespace GARVARIA.UI.ViewModels;

internal static class SymbolParametersReader
{
    /// <summary>
    /// Keys are tried in the given order, each by exact lookup and then by a case-insensitive scan,
    /// so with keys ("Digits", "Precision") a stored "DIGITS" wins over an exact "Precision".
    /// </summary>
    private static bool TryGetElement(SymbolParameters? sp, out JsonElement element, params string[] keys)
    {
        element = default;
        var dict = sp?.AdditionalData;
        if (dict is null || dict.Count == 0)
            return false;

        foreach (var key in keys)
        {
            if (dict.TryGetValue(key, out element))
                return true;

            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    element = kvp.Value;
                    return true;
                }
            }
        }

        return false;
    }

    public static bool TryGetDouble(SymbolParameters? sp, out double value, params string[] keys)
    {
        value = 0;
        if (!TryGetElement(sp, out var element, keys))
            return false;

        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                if (element.TryGetDouble(out value))
                    return true;
                break;
            case JsonValueKind.String:
                // NumberStyles.Any with the invariant culture accepts thousands commas and
                // exponents, so "1,000.5" gives 1000.5 and "1e3" gives 1000.
                if (double.TryParse(element.GetString(),
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out value))
                    return true;
                break;
        }

        return false;
    }

    public static bool TryGetInt(SymbolParameters? sp, out int value, params string[] keys)
    {
        value = 0;
        if (!TryGetDouble(sp, out var d, keys))
            return false;

        // Math.Round rounds halves to even here, so 2.5 gives 2 and 3.5 gives 4.
        value = (int)Math.Round(d);
        return true;
    }

    public static bool TryGetBool(SymbolParameters? sp, out bool value, params string[] keys)
    {
        value = false;
        if (!TryGetElement(sp, out var element, keys))
            return false;

        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true; return true;
            case JsonValueKind.False:
                value = false; return true;
            case JsonValueKind.String:
                // bool.TryParse accepts only "true" or "false" text in any letter case; "1" or
                // "yes" returns false.
                if (bool.TryParse(element.GetString(), out var b)) { value = b; return true; }
                break;
            case JsonValueKind.Number:
                // A number that reads as an Int32 counts: 0 as false, any other value as true.
                if (element.TryGetInt32(out var i)) { value = i != 0; return true; }
                break;
        }

        return false;
    }

    public static bool TryGetString(SymbolParameters? sp, out string value, params string[] keys)
    {
        value = string.Empty;
        if (!TryGetElement(sp, out var element, keys))
            return false;

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                value = element.GetString() ?? string.Empty;
                // An empty string is reported as not found even though the key exists.
                return !string.IsNullOrEmpty(value);
            case JsonValueKind.Number:
                // The number keeps its JSON text as written, so 1.50 stays "1.50".
                value = element.GetRawText();
                return true;
            case JsonValueKind.True:
            case JsonValueKind.False:
                value = element.GetBoolean().ToString();
                return true;
        }

        return false;
    }
}
