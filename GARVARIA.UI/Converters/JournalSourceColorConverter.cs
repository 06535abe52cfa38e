/*
 * Colors journal entries by JournalSource, picking one of two fixed palettes depending on whether
 * the theme service reports dark mode. Sources fall into warning, error and info tones, and
 * unknown sources or non-JournalSource values get the neutral tone. The brushes are built once as
 * static fields and shared by every conversion, and Instance offers a shared converter for XAML.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Maps JournalSource enum to appropriate color based on theme.
    /// </summary>
    public sealed class JournalSourceColorConverter : IValueConverter
    {
        public static readonly JournalSourceColorConverter Instance = new();

        // Light theme colors
        private static readonly IBrush LightWarning = new SolidColorBrush(Color.Parse("#F5A623"));
        private static readonly IBrush LightError = new SolidColorBrush(Color.Parse("#F53F42"));
        private static readonly IBrush LightInfo = new SolidColorBrush(Color.Parse("#185EE0"));
        private static readonly IBrush LightNeutral = new SolidColorBrush(Color.Parse("#5C5C5C"));

        // Dark theme colors (pastel palette for dark mode)
        private static readonly IBrush DarkWarning = new SolidColorBrush(Color.Parse("#E3B341"));
        private static readonly IBrush DarkError = new SolidColorBrush(Color.Parse("#FF7B72"));
        private static readonly IBrush DarkInfo = new SolidColorBrush(Color.Parse("#58A6FF"));
        private static readonly IBrush DarkNeutral = new SolidColorBrush(Color.Parse("#ADBAC7"));

        /// <summary>
        /// Queried on every conversion, so a theme switch applies to the next conversion. Any
        /// exception from the theme service falls back to the light palette.
        /// </summary>
        private static bool IsDark
        {
            get
            {
                try
                {
                    return ThemeService.Instance.IsDarkMode;
                }
                catch
                {
                    return false;
                }
            }
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The non-JournalSource fallback and every switch arm use this single reading.
            var isDark = IsDark;

            if (value is not JournalSource source)
                return isDark ? DarkNeutral : LightNeutral;

            return source switch
            {
                JournalSource.DataCollector or JournalSource.DataValidator => isDark ? DarkWarning : LightWarning,
                JournalSource.IssueDetector or JournalSource.BrokerApi => isDark ? DarkError : LightError,
                JournalSource.IssueResolver or JournalSource.TraderApp or JournalSource.XappCore or JournalSource.TelegramApi => isDark ? DarkInfo : LightInfo,
                _ => isDark ? DarkNeutral : LightNeutral
            };
        }

        /// <summary>
        /// One-way only: ConvertBack always throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
