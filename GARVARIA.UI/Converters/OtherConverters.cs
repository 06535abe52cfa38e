/*
 * Three one-way Avalonia binding converters turn a bool into a background brush, a horizontal
 * alignment or a colour. The background converter treats a non-bool like true, and the other two
 * treat it like false. Every ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ScottPlot;
using Color = Avalonia.Media.Color;
using Colors = Avalonia.Media.Colors;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Only an explicit false selects #FFFFFF; true, null or any non-bool selects #0D1117.
    /// </summary>
    public class BoolToWelcomeBgConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A new brush is parsed and built on each call, so each binding update gets its own
            // instance.
            return value is bool val && !val 
                ? new SolidColorBrush(Color.Parse("#FFFFFF")) 
                : new SolidColorBrush(Color.Parse("#0D1117"));
        }

        /// <summary>
        /// A binding that writes back to the source would hit this exception.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }

    /// <summary>
    /// A non-bool or null value gives FalseValue.
    /// </summary>
    public class BoolToHorizontalAlignmentConverter : IValueConverter
    {
        /// <summary>
        /// Both values can be set on the converter instance. With the defaults, true gives Left and
        /// false gives Right.
        /// </summary>
        public HorizontalAlignment TrueValue { get; set; } = HorizontalAlignment.Left;
        public HorizontalAlignment FalseValue { get; set; } = HorizontalAlignment.Right;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool val)
            {
                // Any null or non-bool value falls through to FalseValue below.
                return val ? TrueValue : FalseValue;
            }
            return FalseValue;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Returns a Color rather than a brush, so the target property must accept a Color. A non-bool
    /// gives FalseColor.
    /// </summary>
    public class BoolToChatColorConverter : IValueConverter
    {
        /// <summary>
        /// With the defaults, true gives LightBlue and false or a non-bool gives Green.
        /// </summary>
        public Color TrueColor { get; set; } = Colors.LightBlue;
        public Color FalseColor { get; set; } = Colors.Green;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool val)
            {
                return val ? TrueColor : FalseColor;
            }
            return FalseColor;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
