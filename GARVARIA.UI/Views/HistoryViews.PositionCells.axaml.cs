/*
 * Builds the cell controls for a history grid's columns. Each builder returns a TextBlock bound to
 * one property of the row's data context, optionally formatted, and styled through the shared
 * "HistoryGridCell" class. Only the profit/loss builder uses the service provider, to obtain its
 * color converter. The stop-loss and take-profit builders wrap a price cell in a tinted Border
 * whose text color comes from a multi-binding over the close fields. The bindings resolve against
 * whatever row object becomes the cell's DataContext, so the property names must exist on it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views
{
    public partial class HistoryViews : UserControl
    {
        private partial class HistoryCellBuilders
        {
            public static object BuildInterestCell(IServiceProvider serviceProvider)
            {
                // "{0:F2}" keeps two decimals, so 3.456 is shown as "3.46".
                return CreateGridCell("Interest", "{0:F2}");
            }

            public static object BuildProfitLossCell(IServiceProvider serviceProvider)
            {
                TextBlock cell = CreateGridCell("ProfitLoss", "{0:F2}");
                // These are local values, so they override any alignment the "HistoryGridCell"
                // style sets.
                cell.TextAlignment = TextAlignment.Left;
                cell.HorizontalAlignment = HorizontalAlignment.Left;
                // Foreground reads the same ProfitLoss value through ProfitColorConverter. The
                // object that ProvideValue returns is cast to IValueConverter, so a result of
                // another type throws while the cell is built.
                cell.Bind(TextBlock.ForegroundProperty, new Binding("ProfitLoss")
                {
                    Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(serviceProvider)
                });
                return cell;
            }

            public static object BuildCommentCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("Comment");
            }

            public static object BuildSymbolNameCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("SymbolName");
            }

            public static object BuildTicketCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("Ticket");
            }

            public static object BuildDateTimeCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("DateTime", "yyyy.MM.dd HH:mm:ss");
            }

            public static object BuildTypeCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("Type");
            }

            public static object BuildSideCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("Side");
            }

            public static object BuildAmountCell(IServiceProvider serviceProvider)
            {
                return CreateGridCell("Amount", "{0:F2}");
            }

            public static object BuildOpenPriceCell(IServiceProvider serviceProvider)
            {
                // Prices use five decimals, so 1.2345678 is shown as "1.23457".
                return CreateGridCell("OpenPrice", "{0:F5}");
            }

            public static object BuildStopLossCloseReasonBorder(IServiceProvider serviceProvider)
            {
                // Pairs the stop-loss tint class and price with the "SL" parameter that the color
                // converter receives.
                return CreateCloseReasonBorder("SlTintOpen", "StopLoss", "SL");
            }

            public static object BuildTakeProfitCloseReasonBorder(IServiceProvider serviceProvider)
            {
                // Same as the stop-loss border, but with the take-profit tint, price and "TP"
                // parameter.
                return CreateCloseReasonBorder("TpTintOpen", "TakeProfit", "TP");
            }

            private static TextBlock CreateGridCell(string path, string? stringFormat = null)
            {
                var cell = new TextBlock();
                var binding = new Binding(path);
                // With no format, StringFormat stays unset and the bound value is shown by the
                // binding's default conversion.
                if (stringFormat != null)
                {
                    binding.StringFormat = stringFormat;
                }
                cell.Bind(TextBlock.TextProperty, binding);
                cell.Classes.Add("HistoryGridCell");
                return cell;
            }

            private static Border CreateCloseReasonBorder(string tintClass, string pricePath, string reason)
            {
                // Zero padding keeps the tinted price aligned with the plain cells around it.
                var border = new Border
                {
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(3)
                };
                border.Classes.Add("CloseReasonTint");
                // The generic "CloseReasonTint" class is added first, then the variant class that
                // picks the stop-loss or take-profit tint.
                border.Classes.Add(tintClass);

                // Shows the stop-loss or take-profit price itself, while the multi-binding below
                // only sets its color.
                TextBlock cell = CreateGridCell(pricePath, "{0:F5}");
                // The converter receives its values in this order (close price, stop loss, take
                // profit, comment) plus "SL" or "TP" as parameter. Reordering the bindings changes
                // what it reads.
                cell.Bind(TextBlock.ForegroundProperty, new MultiBinding
                {
                    ConverterParameter = reason,
                    Converter = new CloseReasonColorConverter(),
                    Bindings =
                    {
                        new Binding("ClosePrice"),
                        new Binding("StopLoss"),
                        new Binding("TakeProfit"),
                        new Binding("Comment")
                    }
                });
                // The price cell is the border's only child, so callers place the border in the
                // grid, not the TextBlock.
                border.Child = cell;
                return border;
            }
        }
    }
}
