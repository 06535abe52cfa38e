/*
 * Boolean-to-visual converters for bindings. Two of them pick status background or text brushes
 * from application theme resources. One builds foreground brushes from configurable resource keys
 * or hex colours. One returns eye icon path data. Theme lookups use the application's current
 * theme variant, and each converter falls back to a fixed colour or icon when there is no
 * application or the resource is missing. None supports converting back: each ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// True (flagged) maps to the StatusErrorBackground resource and false to
    /// StatusSuccessBackground. A resource that is found is returned as-is, without checking that
    /// it is a brush.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isFlagged)
            {
                var app = Avalonia.Application.Current;
                if (app != null)
                {
                    string resourceKey = isFlagged ? "StatusErrorBackground" : "StatusSuccessBackground";
                    if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out var brushObj))
                    {
                        return brushObj;
                    }
                }

                // Fallback
                return isFlagged
                    ? new SolidColorBrush(Color.Parse("#FFEBEE")) // Light Red
                    : new SolidColorBrush(Color.Parse("#E8F5E9")); // Light Green
            }
            // Input that is not a bool, null included, gives a transparent brush, so no status
            // tint shows.
            return new SolidColorBrush(Colors.Transparent);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }

    /// <summary>
    /// Being a MarkupExtension whose ProvideValue returns itself lets XAML create and configure an
    /// instance inline, setting the colour and key properties for each use.
    /// </summary>
    public class BoolToForegroundConverter : MarkupExtension, IValueConverter
    {
        public string TrueColor { get; set; } = "#185EE0";
        public string FalseColor { get; set; } = "#444C56";
        public string? TrueResourceKey { get; set; }
        public string? FalseResourceKey { get; set; }

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolean)
            {
                // A non-blank resource key takes priority over the hex colour. If the key is
                // missing, or resolves to neither a brush nor a Color, the hex string for that
                // branch is parsed instead.
                string? resourceKey = boolean ? TrueResourceKey : FalseResourceKey;
                if (!string.IsNullOrWhiteSpace(resourceKey)
                    && TryGetBrush(resourceKey, out var themedBrush))
                {
                    return themedBrush;
                }

                // TrueColor and FalseColor must be strings that Color.Parse accepts, such as the
                // #RRGGBB defaults, or this call throws.
                return new SolidColorBrush(Color.Parse(boolean ? TrueColor : FalseColor));
            }

            // Input that is not a bool, null included, is styled as the false state.
            if (!string.IsNullOrWhiteSpace(FalseResourceKey)
                && TryGetBrush(FalseResourceKey!, out var falseBrush))
            {
                return falseBrush;
            }

            return new SolidColorBrush(Color.Parse(FalseColor));
        }

        /// <summary>
        /// Accepts either a brush resource or a Color resource, wrapping a Color in a new
        /// SolidColorBrush. On failure, brush is set to transparent only to satisfy the out
        /// parameter, and callers do not use it.
        /// </summary>
        private static bool TryGetBrush(string resourceKey, out IBrush brush)
        {
            var app = Avalonia.Application.Current;
            var theme = app?.ActualThemeVariant ?? Avalonia.Styling.ThemeVariant.Default;

            if (app is not null && app.TryGetResource(resourceKey, theme, out var value))
            {
                if (value is IBrush themedBrush)
                {
                    brush = themedBrush;
                    return true;
                }

                if (value is Color color)
                {
                    brush = new SolidColorBrush(color);
                    return true;
                }
            }

            brush = new SolidColorBrush(Colors.Transparent);
            return false;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }

    /// <summary>
    /// Uses the same lookup and fallback pattern as BoolToColorConverter, but with the
    /// StatusErrorText and StatusSuccessText keys for foreground text.
    /// </summary>
    public class BoolToTextColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isFlagged)
            {
                var app = Avalonia.Application.Current;
                if (app != null)
                {
                    string resourceKey = isFlagged ? "StatusErrorText" : "StatusSuccessText";
                    if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out var brushObj))
                    {
                        return brushObj;
                    }
                }

                // Fallback
                return isFlagged
                    ? new SolidColorBrush(Color.Parse("#D32F2F")) // Red
                    : new SolidColorBrush(Color.Parse("#388E3C")); // Green
            }
            // Input that is not a bool falls back to black text, not to transparent.
            return new SolidColorBrush(Colors.Black);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotImplementedException();
    }

    /// <summary>
    /// Returns SVG-style path data strings, so the bound target has to parse them as geometry.
    /// </summary>
    public class BoolToEyeIconConverter : IValueConverter
    {
        // Icon path data
        private const string EyeOpen = "M12 5C7 5 3 9 3 12s4 7 9 7 9-4 9-7-4-7-9-7zm0 12a5 5 0 1 1 0-10 5 5 0 0 1 0 10zm0-8a3 3 0 1 0 0 6 3 3 0 0 0 0-6z";
        private const string EyeClosed = "M3 3L21 21M9.9 5.2C10.6 5.1 11.3 5 12 5c5 0 9 4 9 7 0 1.3-.6 2.7-1.6 4M6.2 6.2C4.2 7.6 3 9.8 3 12c0 3 4 7 9 7 1.2 0 2.3-.2 3.3-.6M10 10a3 3 0 0 0 4 4";

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isHidden)
            {
                // True means the content is hidden, so the crossed-out eye is shown. Input that is
                // not a bool shows the open eye.
                return isHidden ? EyeClosed : EyeOpen;
            }
            return EyeOpen;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
