/*
 * Avalonia value converter that flips a bound boolean in both binding directions, shared through a
 * single static instance.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters
{
    public sealed class BooleanNegationConverter : IValueConverter
    {
        public static readonly BooleanNegationConverter Instance = new();

        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            if (value is bool b)
                return !b;
            // Any input that is not a bool, null included, becomes false in both directions.
            return false;
        }

        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            if (value is bool b)
                return !b;
            return false;
        }
    }
}
