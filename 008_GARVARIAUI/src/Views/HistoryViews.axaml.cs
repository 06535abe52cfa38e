#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    /// <summary>
    /// Factory methods that build one history-grid cell each, bound to a row's trade properties by
    /// name; the property names must match the row type or the binding stays empty.
    /// </summary>
    private static class HistoryGridCells
    {
        public static Control BuildIdCell()
        {
            return CreateTextCell("Id", null);
        }

        public static Control BuildOpenTimeCell()
        {
            // A custom date pattern rather than a "{0:...}" form; e.g. 2024.03.05 14:07:09.
            return CreateTextCell("OpenTime", "yyyy.MM.dd HH:mm:ss");
        }

        public static Control BuildSideCell()
        {
            return CreateTextCell("Side", null);
        }

        public static Control BuildAmountCell()
        {
            return CreateTextCell("Amount", "{0:F2}");
        }

        public static Control BuildOpenPriceCell()
        {
            return CreateTextCell("OpenPrice", "{0:F5}");
        }

        public static Control BuildStopLossCell()
        {
            return CreateCloseReasonCell("StopLoss", "SlTint", "SL");
        }

        public static Control BuildTakeProfitCell()
        {
            return CreateCloseReasonCell("TakeProfit", "TpTint", "TP");
        }

        public static Control BuildCloseTimeCell()
        {
            return CreateTextCell("CloseTime", "yyyy.MM.dd HH:mm:ss");
        }

        public static Control BuildClosePriceCell()
        {
            return CreateTextCell("ClosePrice", "{0:F5}");
        }

        public static Control BuildDurationCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Classes.Add("HistoryGridCell");

            // Duration needs both timestamps, so a multi-binding feeds OpenTime then CloseTime to
            // the converter in that order.
            var duration = new MultiBinding
            {
                Converter = (IMultiValueConverter)new DurationConverter().ProvideValue(serviceProvider)
            };
            duration.Bindings.Add(new Binding("OpenTime"));
            duration.Bindings.Add(new Binding("CloseTime"));
            textBlock.Bind(TextBlock.TextProperty, duration);
            return textBlock;
        }

        public static Control BuildCommissionCell()
        {
            return CreateTextCell("Commission", "{0:F2}");
        }

        public static Control BuildInterestCell()
        {
            return CreateTextCell("Interest", "{0:F2}");
        }

        private static TextBlock CreateTextCell(string path, string stringFormat)
        {
            var textBlock = new TextBlock();
            var binding = new Binding(path);
            // Null leaves StringFormat unset so the value shows in its default string form.
            if (stringFormat != null)
            {
                binding.StringFormat = stringFormat;
            }
            textBlock.Bind(TextBlock.TextProperty, binding);
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        private static Border CreateCloseReasonCell(string path, string tintClass, string reason)
        {
            var border = new Border
            {
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0)
            };
            border.Classes.Add("CloseReasonTint");
            border.Classes.Add(tintClass);

            // The tinted cell keeps five decimals so SL and TP levels line up with the open and
            // close prices beside them.
            var textBlock = CreateTextCell(path, "{0:F5}");
            // The text colour depends on four row values, so any one of them changing recolours
            // the cell; ConverterParameter tells the shared converter whether this is the SL or
            // the TP cell.
            var foreground = new MultiBinding
            {
                ConverterParameter = reason,
                Converter = new CloseReasonColorConverter()
            };
            // Binding order matters: the converter receives the values positionally as ClosePrice,
            // StopLoss, TakeProfit, Comment.
            foreground.Bindings.Add(new Binding("ClosePrice"));
            foreground.Bindings.Add(new Binding("StopLoss"));
            foreground.Bindings.Add(new Binding("TakeProfit"));
            foreground.Bindings.Add(new Binding("Comment"));
            textBlock.Bind(TextBlock.ForegroundProperty, foreground);

            border.Child = textBlock;
            return border;
        }
    }
}
