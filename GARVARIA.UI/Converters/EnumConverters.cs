/*
 * Static converters and option lists for XAML. The equality tests compare value and parameter by
 * their ToString text, and null on either side counts as unequal. The rest turn enum names into
 * spaced text and a bool into a caption.
 */
using System;
using System.Collections.Generic;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters
{
    public static class EnumConverters
    {
        // Converter for comparing enum values directly
        public static readonly IValueConverter EqualTo = new FuncValueConverter<object, bool>(
            (value, parameter) => value != null && parameter != null && value.ToString() == parameter.ToString());

        // Inverted converter
        public static readonly IValueConverter NotEqualTo = new FuncValueConverter<object, bool>(
            (value, parameter) => value == null || parameter == null || value.ToString() != parameter.ToString());

        // Color options list
        public static readonly List<string> ColorOptions = new()
        {
            "Red", "Blue", "Green", "Yellow", "Orange", "Purple",
            "Cyan", "Magenta", "White", "Black"
        };

        // Line style options
        public static readonly List<string> LineStyleOptions = new()
        {
            "Solid", "Dotted", "Dashed", "DashDot"
        };

        /// <summary>
        /// Adds a space before each capital after the first, so 'LastWeek' becomes 'Last Week'.
        /// Runs of capitals are split apart as well, so 'SLTP' becomes 'S L T P'.
        /// </summary>
        public static readonly IValueConverter EnumToSpacedText = new FuncValueConverter<object?, string>((value, _) =>
        {
            if (value == null)
            {
                return string.Empty;
            }

            var raw = value.ToString() ?? string.Empty;
            var chars = new System.Text.StringBuilder();

            for (var i = 0; i < raw.Length; i++)
            {
                if (i > 0 && char.IsUpper(raw[i]))
                {
                    chars.Append(' ');
                }

                chars.Append(raw[i]);
            }

            return chars.ToString();
        });

        /// <summary>
        /// A null binding arrives as false through FuncValueConverter and so reads 'Close'.
        /// </summary>
        public static readonly IValueConverter BoolToCloseModifyText = new FuncValueConverter<bool, string>(
            (value, _) => value ? "Modify" : "Close");
    }
}
