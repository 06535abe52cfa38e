/*
 * Builds the cells of a history grid. Each static method creates a new TextBlock, or a Border
 * wrapping one, binds its text to one property of the row's data context and adds the
 * HistoryGridCell style class. The bindings resolve against whatever row object the control is
 * later placed under, so the methods share no state and can be called in any order, once per cell.
 * The stop-loss and take-profit cells also get a foreground multi-binding over ClosePrice,
 * StopLoss, TakeProfit and Comment, and each passes its own parameter, SL or TP, to the same
 * converter type. The serviceProvider argument is used only where a converter comes from a markup
 * extension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    private partial class HistoryCellBuilders
    {
        public static object BuildOrderSourceCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The converter is looked up by resource key through the provider, so it resolves from
            // the resources visible where the cell is built. The result is cast to
            // IValueConverter, so that resource must be a value converter.
            var converter = new StaticResourceExtension("HistoryTypeSourceConverter").ProvideValue(serviceProvider);
            textBlock.Bind(TextBlock.TextProperty, new Binding("Type")
            {
                Converter = (IValueConverter)converter
            });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildTicketCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Ticket"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildDateTimeCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The format gives 24-hour time with dots between the date parts, such as 2023.05.17
            // 14:03:09.
            textBlock.Bind(TextBlock.TextProperty, new Binding("DateTime")
            {
                StringFormat = "yyyy.MM.dd HH:mm:ss"
            });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildPlainTypeCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // Shows the raw Type value, unlike BuildOrderSourceCell, which runs it through a converter.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Type"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildSideCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Side"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildAmountCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // F2 shows two decimals, so 1.5 is shown as 1.50.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Amount")
            {
                StringFormat = "{0:F2}"
            });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOpenPriceCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // F5 shows five decimals, so a price of 1.1 is shown as 1.10000.
            textBlock.Bind(TextBlock.TextProperty, new Binding("OpenPrice")
            {
                StringFormat = "{0:F5}"
            });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildStopLossBorder(IServiceProvider serviceProvider)
        {
            // The Border carries the tint classes, so styles keyed on them can act on the whole
            // cell while the inner text keeps its own bound foreground. Zero padding keeps the
            // text in line with the plain cells.
            var border = new Border
            {
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(3)
            };
            border.Classes.Add("CloseReasonTint");
            // SlTint marks this as the stop-loss cell; the take-profit builder adds TpTint in its
            // place.
            border.Classes.Add("SlTint");

            var textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Bind(TextBlock.TextProperty, new Binding("StopLoss")
            {
                StringFormat = "{0:F5}"
            });
            textBlock.Classes.Add("HistoryGridCell");
            // The converter receives the four values positionally in the order listed here, with
            // "SL" as the parameter. Reorder these bindings only together with the converter's own
            // handling.
            textBlock.Bind(TextBlock.ForegroundProperty, new MultiBinding
            {
                ConverterParameter = "SL",
                Converter = new CloseReasonColorConverter(),
                Bindings =
                {
                    new Binding("ClosePrice"),
                    new Binding("StopLoss"),
                    new Binding("TakeProfit"),
                    new Binding("Comment")
                }
            });
            return border;
        }

        public static object BuildTakeProfitBorder(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(3)
            };
            border.Classes.Add("CloseReasonTint");
            border.Classes.Add("TpTint");

            var textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Bind(TextBlock.TextProperty, new Binding("TakeProfit")
            {
                StringFormat = "{0:F5}"
            });
            textBlock.Classes.Add("HistoryGridCell");
            // This uses the same four bindings as the stop-loss cell, but the parameter "TP" asks
            // the converter about the take-profit level instead.
            textBlock.Bind(TextBlock.ForegroundProperty, new MultiBinding
            {
                ConverterParameter = "TP",
                Converter = new CloseReasonColorConverter(),
                Bindings =
                {
                    new Binding("ClosePrice"),
                    new Binding("StopLoss"),
                    new Binding("TakeProfit"),
                    new Binding("Comment")
                }
            });
            return border;
        }

        public static object BuildProfitLossCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("ProfitLoss")
            {
                StringFormat = "{0:F2}"
            });
            textBlock.Classes.Add("HistoryGridCell");
            // Alignment is set as a local value, which in Avalonia takes priority over any setters
            // from the HistoryGridCell style.
            textBlock.TextAlignment = TextAlignment.Left;
            textBlock.HorizontalAlignment = HorizontalAlignment.Left;
            // ProfitColorConverter is a markup extension, and its ProvideValue returns the
            // converter. Binding the foreground to the same ProfitLoss property makes the colour
            // update whenever the shown value changes.
            var converter = new ProfitColorConverter().ProvideValue(serviceProvider);
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding("ProfitLoss")
            {
                Converter = (IValueConverter)converter
            });
            return textBlock;
        }

        public static object BuildCommentCell3(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Comment"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }
    }
}
