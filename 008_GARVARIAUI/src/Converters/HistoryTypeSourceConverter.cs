using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BriveTra.Core.Enums;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Converts EnHistoryType into a presentation-oriented source (Order/Deal).
    /// </summary>
    public sealed class HistoryTypeSourceConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not EnHistoryType historyType)
            {
                return string.Empty;
            }

            // Pending types map to "Order" and executed or balance types map to "Deal". Any other
            // value gives an empty string.
            return historyType switch
            {
                EnHistoryType.BuyPending or
                EnHistoryType.SellPending or
                EnHistoryType.BuyStopPending or
                EnHistoryType.SellStopPending => "Order",
                EnHistoryType.None or
                EnHistoryType.Buy or
                EnHistoryType.Sell or
                EnHistoryType.Balance => "Deal",
                _ => string.Empty
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
