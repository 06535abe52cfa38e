using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Converter that calculates duration between two DateTime values and formats it as HH:mm:ss or d hh:mm:ss.
    /// </summary>
    public class DurationConverter : MarkupExtension, IMultiValueConverter
    {
        /// <summary>
        /// Converts open time and close time into a formatted duration string.
        /// </summary>
        /// <param name="values">List of two DateTime values: [openTime, closeTime]</param>
        /// <param name="targetType">The target type</param>
        /// <param name="parameter">Optional converter parameter</param>
        /// <param name="culture">Culture info</param>
        /// <returns>Formatted duration string (HH:mm:ss or d hh:mm:ss)</returns>
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Returns an empty string unless both values are DateTime, for example while the close
            // time is still unset.
            if (values == null || values.Count < 2)
            {
                return string.Empty;
            }

            DateTime openTime, closeTime;

            if (values[0] is DateTime open)
            {
                openTime = open;
            }
            else
            {
                return string.Empty;
            }

            if (values[1] is DateTime close)
            {
                closeTime = close;
            }
            else
            {
                return string.Empty;
            }

            var duration = closeTime - openTime;
            // A close time before the open time is clamped to zero, so it shows as "00:00:00"
            // instead of a negative time.
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }
            if (duration.TotalDays >= 1.0)
            {
                return $"{(int)duration.TotalDays}d {duration.Hours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}";
            }
            // TotalHours is truncated and is always below 24 here, so 1h 2m 3s shows as
            // "01:02:03". At one day or more the format becomes "1d 02:03:04".
            return $"{(int)duration.TotalHours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}";
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
