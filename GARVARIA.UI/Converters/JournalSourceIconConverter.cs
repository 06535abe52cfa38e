/*
 * Returns a text glyph for a journal entry's source. DataCollector and DataValidator get '⚠',
 * while every other source, unknown value or non-JournalSource input gets '●'. Instance offers a
 * shared converter for XAML.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Maps JournalSource enum to an icon glyph.
    /// </summary>
    public sealed class JournalSourceIconConverter : IValueConverter
    {
        public static readonly JournalSourceIconConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not JournalSource source)
                return "●";

            // Each remaining source is listed with the same dot as the default arm.
            return source switch
            {
                JournalSource.DataCollector => "⚠",
                JournalSource.DataValidator => "⚠",
                JournalSource.IssueDetector => "●",
                JournalSource.BrokerApi => "●",
                JournalSource.IssueResolver => "●",
                JournalSource.TraderApp => "●",
                JournalSource.XappCore => "●",
                JournalSource.TelegramApi => "●",
                _ => "●"
            };
        }

        /// <summary>
        /// One-way only: ConvertBack always throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
