/*
 * Adapts a delegate that takes the value and the converter parameter into a one-way Avalonia
 * converter, and ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters
{
    public class FuncValueConverter<TIn, TOut> : IValueConverter
    {
        private readonly Func<TIn, object, TOut> _convert;

        public FuncValueConverter(Func<TIn, object, TOut> convert) => _convert = convert;

        public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes default(TIn), and a value of another type throws InvalidCastException
            // from the cast.
            return _convert(value is null ? default(TIn)! : (TIn)value, parameter);
        }

        public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
