using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Converter that returns color based on profit value - green for positive, red for negative, gray for zero.
    /// Numeric values of any common type, and parsable strings, are converted to double manually.
    /// </summary>
    public class ProfitColorConverter : MarkupExtension, IValueConverter
    {
        public string PositiveColor { get; set; } = "#5BBA59";
        public string NegativeColor { get; set; } = "#E3282B";
        public string ZeroColor { get; set; } = "#7A828C";

        /// <summary>
        /// Per-theme resource keys; when resolvable, the ChartRed/Green theme brushes win over
        /// the literal theme-independent colors (which are only a last-resort fallback).
        /// </summary>
        public string PositiveResourceKey { get; set; } = "ChartGreenBrush";
        public string NegativeResourceKey { get; set; } = "ChartRedBrush";

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Convert any numeric type to double
            double d;
            // Null and unparsable values count as zero and get the neutral colour.
            if (value is double v)
            {
                d = v;
            }
            else if (value is float f)
            {
                d = (double)f;
            }
            else if (value is decimal dec)
            {
                d = (double)dec;
            }
            else if (value is int intVal)
            {
                d = (double)intVal;
            }
            else if (value is long longVal)
            {
                d = (double)longVal;
            }
            else if (value == null)
            {
                d = 0d;
            }
            else
            {
                // Fallback: try to parse as string if all else fails
                if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    d = 0d;
            }

            // The value NaN is neither above nor below zero, so it falls through to the zero
            // colour.
            if (d > 0)
            {
                return TryGetThemeBrush(PositiveResourceKey) ?? new SolidColorBrush(Color.Parse(PositiveColor));
            }

            if (d < 0)
            {
                return TryGetThemeBrush(NegativeResourceKey) ?? new SolidColorBrush(Color.Parse(NegativeColor));
            }

            // Zero always uses the literal colour, because there is no theme key for it.
            return new SolidColorBrush(Color.Parse(ZeroColor));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null on a failed lookup so the caller can use the literal colour.
        /// </summary>
        private static IBrush? TryGetThemeBrush(string key)
        {
            try
            {
                var app = Avalonia.Application.Current;

                if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var resource) &&
                    resource is IBrush brush)
                {
                    return brush;
                }
            }
            catch
            {
                // Resource may not be resolvable outside UI context
            }

            return null;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
