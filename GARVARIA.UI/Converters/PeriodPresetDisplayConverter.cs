/*
 * Turns a PeriodPreset into a display label. Listed presets use fixed captions, unlisted ones fall
 * back to their enum name, and non-PeriodPreset input gives an empty string. Instance is a shared
 * converter for XAML, and ConvertBack throws, so bindings must be one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Converts the PeriodPreset enum into a readable (spaced) label.
    /// </summary>
    public sealed class PeriodPresetDisplayConverter : IValueConverter
    {
        public static readonly PeriodPresetDisplayConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not PeriodPreset preset)
            {
                return string.Empty;
            }

            return ToDisplayText(preset);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// EnumToSpacedText would render Last3Days as 'Last3 Days', since it only splits before
        /// capitals. This table also separates the digit, giving 'Last 3 Days'.
        /// </summary>
        private static string ToDisplayText(PeriodPreset preset) =>
            preset switch
            {
                PeriodPreset.Last3Days => "Last 3 Days",
                PeriodPreset.LastWeek => "Last Week",
                PeriodPreset.LastMonth => "Last Month",
                PeriodPreset.Last3Months => "Last 3 Months",
                PeriodPreset.Last6Months => "Last 6 Months",
                PeriodPreset.EntireHistory => "Entire History",
                PeriodPreset.None => "None",
                PeriodPreset.Today => "Today",
                _ => preset.ToString()
            };
    }
}
