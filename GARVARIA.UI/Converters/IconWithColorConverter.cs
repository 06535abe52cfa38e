using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Multi-value converter that creates an icon from SVG content.
    /// </summary>
    public class IconWithColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts SVG icon content into an icon of the given size
        /// </summary>
        /// <param name="values">List with [svgContent as string]</param>
        /// <param name="targetType">The target type</param>
        /// <param name="parameter">Optional icon size (double or parsable string, default 20)</param>
        /// <param name="culture">Culture info</param>
        /// <returns>The icon created from the SVG content, or null if conversion fails</returns>
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Returns null when there is no usable SVG string, which leaves the bound target
            // empty.
            if (values.Count < 1)
                return null;

            // First value: SVG content as string
            if (values[0] is not string svgContent || string.IsNullOrWhiteSpace(svgContent))
                return null;

            // Size from the converter parameter (optional, default 20)
            var size = 20.0;
            if (parameter != null)
            {
                if (parameter is double d)
                    size = d;
                else if (double.TryParse(parameter.ToString(), out var parsed))
                    size = parsed;
            }

            // Any failure while building the icon gives null instead of breaking the binding.
            try
            {
                return SvgIconProvider.CreateIcon(svgContent, size);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts back to SVG content (not supported)
        /// </summary>
        public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
