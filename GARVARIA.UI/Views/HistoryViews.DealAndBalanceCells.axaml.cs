/*
 * Builds the text cells for the order, deal and balance history grids, one static factory per
 * column. Each factory takes an IServiceProvider and returns a cell as object. Nearly all of them
 * go through CreateCell, which binds a TextBlock's text to a named property of the row's data
 * context, optionally formats it, and tags it with a shared style class. Only the profit cell uses
 * the service provider, to get the converter that colours its text.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data.Converters;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views
{
    public partial class HistoryViews : UserControl
    {
        private partial class HistoryCellBuilders
        {
            /// <summary>
            /// Added to every cell so that styles selecting this class apply to all history
            /// columns.
            /// </summary>
            private const string CellClass = "HistoryGridCell";
            /// <summary>
            /// Custom .NET date format with a four-digit year, dots between date parts and a
            /// 24-hour clock (HH).
            /// </summary>
            private const string TimeFormat = "yyyy.MM.dd HH:mm:ss";
            /// <summary>
            /// Two fixed decimals, so 1234.5 shows as "1234.50".
            /// </summary>
            private const string MoneyFormat = "{0:F2}";
            /// <summary>
            /// Five fixed decimals, so 1.1 shows as "1.10000".
            /// </summary>
            private const string PriceFormat = "{0:F5}";

            /// <summary>
            /// The path is resolved against the cell's data context once the binding is applied, so
            /// a mistyped path only shows up at runtime. A null format leaves the binding's default
            /// text conversion in place.
            /// </summary>
            private static TextBlock CreateCell(string path, string? stringFormat = null)
            {
                var binding = new Binding(path);
                if (stringFormat != null)
                    binding.StringFormat = stringFormat;

                var cell = new TextBlock();
                cell.Bind(TextBlock.TextProperty, binding);
                cell.Classes.Add(CellClass);
                return cell;
            }

            /// <summary>
            /// The service provider is not used here or in the other plain cell factories.
            /// </summary>
            public static object BuildOrderStatusCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Status");
            }

            public static object BuildOrderCommentCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Comment");
            }

            public static object BuildDealSymbolCell(IServiceProvider serviceProvider)
            {
                return CreateCell("SymbolName");
            }

            public static object BuildDealTicketCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Ticket");
            }

            public static object BuildDealTimeCell(IServiceProvider serviceProvider)
            {
                return CreateCell("DateTime", TimeFormat);
            }

            public static object BuildDealTypeCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Type");
            }

            public static object BuildDealSideCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Side");
            }

            public static object BuildDealAmountCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Amount", MoneyFormat);
            }

            public static object BuildDealStopLossCell(IServiceProvider serviceProvider)
            {
                // The foreground is a fixed brush set once, so it does not follow the bound value.
                var cell = CreateCell("StopLoss", PriceFormat);
                cell.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC62828));
                return cell;
            }

            public static object BuildDealTakeProfitCell(IServiceProvider serviceProvider)
            {
                var cell = CreateCell("TakeProfit", PriceFormat);
                cell.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2E8B2E));
                return cell;
            }

            public static object BuildDealProfitCell(IServiceProvider serviceProvider)
            {
                var cell = CreateCell("ProfitLoss", MoneyFormat);
                // Both the text inside the block and the block within its column are left-aligned.
                cell.TextAlignment = TextAlignment.Left;
                cell.HorizontalAlignment = HorizontalAlignment.Left;

                // A second binding on the same ProfitLoss property drives the colour, with the
                // converter returned by the converter class's ProvideValue. The cast throws if
                // ProvideValue returns something that is not an IValueConverter.
                var colorBinding = new Binding("ProfitLoss")
                {
                    Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(serviceProvider)
                };
                cell.Bind(TextBlock.ForegroundProperty, colorBinding);
                return cell;
            }

            public static object BuildDealCommentCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Comment");
            }

            public static object BuildBalanceTimeCell(IServiceProvider serviceProvider)
            {
                // Balance cells reuse the same paths and formats as their deal counterparts.
                return CreateCell("DateTime", TimeFormat);
            }

            public static object BuildBalanceTicketCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Ticket");
            }

            public static object BuildBalanceTypeCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Type");
            }

            public static object BuildBalanceAmountCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Amount", MoneyFormat);
            }

            public static object BuildBalanceCommentCell(IServiceProvider serviceProvider)
            {
                return CreateCell("Comment");
            }

            /// <summary>
            /// Returns a new converter instance on each call rather than a cell.
            /// </summary>
            public static object BuildHistoryTypeSourceConverter(IServiceProvider serviceProvider)
            {
                return new HistoryTypeSourceConverter();
            }

            public static object BuildSymbolCell(IServiceProvider serviceProvider)
            {
                return CreateCell("SymbolName");
            }
        }
    }
}
