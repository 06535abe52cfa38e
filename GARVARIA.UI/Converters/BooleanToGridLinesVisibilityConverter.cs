/*
 * Turns a bound boolean into DataGrid grid-line visibility: true shows all lines, and anything
 * else, null included, shows none.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters
{
    public sealed class BooleanToGridLinesVisibilityConverter : IValueConverter
    {
        public static readonly BooleanToGridLinesVisibilityConverter Instance = new();

        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            return value is bool b && b ? DataGridGridLinesVisibility.All : DataGridGridLinesVisibility.None;
        }

        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            // One-way only: DoNothing tells the binding to leave the source value untouched.
            return BindingOperations.DoNothing;
        }
    }
}
