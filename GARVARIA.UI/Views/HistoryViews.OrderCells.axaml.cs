/*
 * Static factories that each build a new display control for one column of a history grid. The
 * bindings carry only a property path, so they resolve against whatever row object becomes the
 * control's DataContext, and each control gets the shared "HistoryGridCell" style class. Number
 * columns format with a fixed count of decimals, and some columns also bind Foreground through a
 * value converter. The stop-loss and take-profit columns wrap their text in a Border with extra
 * style classes, and pass four row values to one shared multi-value converter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    private partial class HistoryCellBuilders
    {
        public static object BuildCommissionCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // "F2" rounds to two decimals, so 3.456 shows as "3.46".
            textBlock.Bind(TextBlock.TextProperty, new Binding("Commission") { StringFormat = "{0:F2}" });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        /// <summary>
        /// Text and color both come from ProfitLoss, so both update when that one property changes.
        /// </summary>
        public static object BuildProfitLossCell2(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("ProfitLoss") { StringFormat = "{0:F2}" });
            textBlock.Classes.Add("HistoryGridCell");
            // TextAlignment aligns the text inside the block, while HorizontalAlignment places the
            // block itself within its cell.
            textBlock.TextAlignment = TextAlignment.Left;
            textBlock.HorizontalAlignment = HorizontalAlignment.Left;
            // The converter is produced through ProvideValue with the caller's service provider.
            // The result is cast to IValueConverter, so anything else returned would throw
            // InvalidCastException when the cell is built.
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding("ProfitLoss")
            {
                Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(serviceProvider)
            });
            return textBlock;
        }

        /// <summary>
        /// Binds the raw Comment with no format, so a null comment shows an empty cell.
        /// </summary>
        public static object BuildCommentCell2(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Comment"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderSymbolCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("SymbolName"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderTicketCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Ticket"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderTimeCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // Custom format with dot-separated date parts and a 24-hour clock (HH), down to
            // seconds.
            textBlock.Bind(TextBlock.TextProperty, new Binding("DateTime") { StringFormat = "yyyy.MM.dd HH:mm:ss" });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderTypeCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Type"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderSideCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Side"));
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        /// <summary>
        /// Amount is shown with two decimals, like Commission and ProfitLoss.
        /// </summary>
        public static object BuildOrderAmountCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:F2}" });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        public static object BuildOrderPriceCell(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // "F5" keeps five decimals, so 1.234567 shows as "1.23457".
            textBlock.Bind(TextBlock.TextProperty, new Binding("OpenPrice") { StringFormat = "{0:F5}" });
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        /// <summary>
        /// Returns the Border, not the TextBlock, so any styling or layout that targets the cell
        /// root applies to the Border.
        /// </summary>
        public static object BuildSlCloseReasonCell(IServiceProvider serviceProvider)
        {
            // Zero padding keeps the text at the same inset as the plain text cells, and the
            // radius rounds the tinted corners.
            var border = new Border
            {
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(3)
            };
            // The Border sets no Background itself, so any tint comes from styles that match these
            // classes. Nothing here adds or removes them after creation.
            border.Classes.Add("CloseReasonTint");
            border.Classes.Add("SlTintOpen");

            var textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Bind(TextBlock.TextProperty, new Binding("StopLoss") { StringFormat = "{0:F5}" });
            textBlock.Classes.Add("HistoryGridCell");
            // MultiBinding gives the converter its values in the order of Bindings: ClosePrice,
            // StopLoss, TakeProfit, Comment. Reordering them changes what the converter receives
            // at each index. The "SL" parameter is the only difference from the take-profit cell's
            // binding.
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

        /// <summary>
        /// Mirrors the stop-loss cell, but shows TakeProfit, uses the TpTintOpen class and passes
        /// "TP" to the same converter.
        /// </summary>
        public static object BuildTpCloseReasonCell(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(3)
            };
            border.Classes.Add("CloseReasonTint");
            border.Classes.Add("TpTintOpen");

            var textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Bind(TextBlock.TextProperty, new Binding("TakeProfit") { StringFormat = "{0:F5}" });
            textBlock.Classes.Add("HistoryGridCell");
            // Uses the same four bindings in the same order as the stop-loss cell, so the
            // converter can read both cells' values by the same indices.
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
    }
}
