/*
 * Labels a history entry 'Order' or 'Deal' from its EnHistoryType. Limit, stop and SLTP types read
 * as Order, while New, Close, Delivery and the deposit, withdrawal, adjustment and credit types
 * read as Deal.
 */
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
            // Null or any non-EnHistoryType value shows as an empty string.
            if (value is not EnHistoryType historyType)
            {
                return string.Empty;
            }

            // Members missing from both arms fall to the discard and also display blank.
            return historyType switch
            {
                EnHistoryType.BuyLimit or
                EnHistoryType.SellLimit or
                EnHistoryType.BuyStop or
                EnHistoryType.SellStop or
                EnHistoryType.SLTP => "Order",
                EnHistoryType.New or
                EnHistoryType.Close or
                EnHistoryType.Delivery or
                EnHistoryType.Deposit or EnHistoryType.Withdrawal or EnHistoryType.Adjustment or
                EnHistoryType.CreditIn or EnHistoryType.CreditOut => "Deal",
                _ => string.Empty
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
