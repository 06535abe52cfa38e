/*
 * Fills the four History grids with columns at construction time. Each column pairs a header with
 * a factory lambda, and AddColumns wraps that lambda in a template column, so a new cell control
 * is built whenever the grid realises a cell. One CellServiceProvider is shared by all the lambdas
 * and handed to factories that resolve converters through ProvideValue. HistoryGridCells builds
 * most Positions cells; the other grids use the HistoryCellBuilders factories, which return object
 * and are cast to Control. InitializeComponent has to run before the grids are touched.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GARVARIA.UI.Converters;
using System.Collections.Generic;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    /// <summary>The four grids of the History tab, each column built by its cell factory.</summary>
    public HistoryViews()
    {
        // InitializeComponent assigns the named grid fields; any AddColumns call placed above it
        // would find them null and throw.
        InitializeComponent();
        // Every lambda below captures this one instance. It holds no per-cell state, so sharing it
        // across grids and rows is harmless.
        var sp = new CellServiceProvider();

        // Header order here is column order on screen. HistoryCellBuilders methods return object,
        // so the (Control) cast throws InvalidCastException if one ever returns a non-control.
        AddColumns(PositionsGrid,
            ("Position", () => HistoryGridCells.BuildIdCell()),
            ("Symbol", () => (Control)HistoryCellBuilders.BuildSymbolNameCell(sp)),
            ("Open Time", () => HistoryGridCells.BuildOpenTimeCell()),
            ("Type", () => HistoryGridCells.BuildSideCell()),
            ("Volume", () => HistoryGridCells.BuildAmountCell()),
            ("Open Price", () => HistoryGridCells.BuildOpenPriceCell()),
            ("S / L", () => HistoryGridCells.BuildStopLossCell()),
            ("T / P", () => HistoryGridCells.BuildTakeProfitCell()),
            ("Close Time", () => HistoryGridCells.BuildCloseTimeCell()),
            ("Close Price", () => HistoryGridCells.BuildClosePriceCell()),
            ("Duration", () => HistoryGridCells.BuildDurationCell(sp)),
            ("Commission", () => HistoryGridCells.BuildCommissionCell()),
            ("Interest", () => HistoryGridCells.BuildInterestCell()),
            ("Profit", () => (Control)HistoryCellBuilders.BuildProfitLossCell(sp)),
            ("Comment", () => (Control)HistoryCellBuilders.BuildCommentCell(sp)));

        // The S / L and T / P cells here are tinted borders whose text colour is chosen by the
        // close-reason converter from four row values.
        AddColumns(OrdersGrid,
            ("Ticket", () => (Control)HistoryCellBuilders.BuildOrderTicketCell(sp)),
            ("Time", () => (Control)HistoryCellBuilders.BuildOrderTimeCell(sp)),
            ("Symbol", () => (Control)HistoryCellBuilders.BuildOrderSymbolCell(sp)),
            ("Source", () => (Control)HistoryCellBuilders.BuildOrderSourceCell(sp)),
            ("Type", () => (Control)HistoryCellBuilders.BuildOrderTypeCell(sp)),
            ("Side", () => (Control)HistoryCellBuilders.BuildOrderSideCell(sp)),
            ("Volume", () => (Control)HistoryCellBuilders.BuildOrderAmountCell(sp)),
            ("Price", () => (Control)HistoryCellBuilders.BuildOrderPriceCell(sp)),
            ("S / L", () => (Control)HistoryCellBuilders.BuildSlCloseReasonCell(sp)),
            ("T / P", () => (Control)HistoryCellBuilders.BuildTpCloseReasonCell(sp)),
            ("Status", () => (Control)HistoryCellBuilders.BuildOrderStatusCell(sp)),
            ("Comment", () => (Control)HistoryCellBuilders.BuildOrderCommentCell(sp)));

        // Commission uses the same builder as the order cells, so deal rows need a Commission
        // property for it to show anything.
        AddColumns(DealsGrid,
            ("Time", () => (Control)HistoryCellBuilders.BuildDealTimeCell(sp)),
            ("Deal", () => (Control)HistoryCellBuilders.BuildDealTicketCell(sp)),
            ("Symbol", () => (Control)HistoryCellBuilders.BuildDealSymbolCell(sp)),
            ("Type", () => (Control)HistoryCellBuilders.BuildDealTypeCell(sp)),
            ("Side", () => (Control)HistoryCellBuilders.BuildDealSideCell(sp)),
            ("Volume", () => (Control)HistoryCellBuilders.BuildDealAmountCell(sp)),
            ("S / L", () => (Control)HistoryCellBuilders.BuildDealStopLossCell(sp)),
            ("T / P", () => (Control)HistoryCellBuilders.BuildDealTakeProfitCell(sp)),
            ("Commission", () => (Control)HistoryCellBuilders.BuildCommissionCell(sp)),
            ("Profit", () => (Control)HistoryCellBuilders.BuildDealProfitCell(sp)),
            ("Comment", () => (Control)HistoryCellBuilders.BuildDealCommentCell(sp)));

        AddColumns(BalanceGrid,
            ("Time", () => (Control)HistoryCellBuilders.BuildBalanceTimeCell(sp)),
            ("Ticket", () => (Control)HistoryCellBuilders.BuildBalanceTicketCell(sp)),
            ("Type", () => (Control)HistoryCellBuilders.BuildBalanceTypeCell(sp)),
            ("Amount", () => (Control)HistoryCellBuilders.BuildBalanceAmountCell(sp)),
            ("Comment", () => (Control)HistoryCellBuilders.BuildBalanceCommentCell(sp)));
    }

    /// <summary>
    /// Columns are appended after any already in the grid, so calling this twice for one grid
    /// duplicates them; an empty list adds nothing.
    /// </summary>
    private static void AddColumns(DataGrid grid, params (string Header, Func<Control> Build)[] columns)
    {
        foreach (var (header, build) in columns)
        {
            // The template ignores its row and namescope arguments and calls build each time, so
            // every cell owns its own control; one control cannot sit in two rows at once.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = header,
                CellTemplate = new FuncDataTemplate<object>((_, _) => build())
            });
        }
    }

    /// <summary>What the cell factories ask of their service provider: the parents whose resources a
    /// StaticResource (the HistoryTypeSourceConverter) is looked up in.</summary>
    private sealed class CellServiceProvider : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// A new one-element array is built on each read, so resource lookups start from the
        /// application's resources only.
        /// </summary>
        public IEnumerable<object> Parents => new object[] { Avalonia.Application.Current };

        /// <summary>
        /// Only the parent-stack service is answered, with this object; any other requested type
        /// gets null.
        /// </summary>
        public object GetService(Type serviceType)
            => serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : null;
    }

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

        /// <summary>
        /// The one HistoryGridCells factory that needs the provider. The cast throws if
        /// ProvideValue yields something other than an IMultiValueConverter.
        /// </summary>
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
            // A MultiBinding without StringFormat shows whatever the converter returns, so the
            // duration text is formatted entirely there.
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

        /// <summary>
        /// Shared by every plain cell in this class; e.g. "{0:F2}" on 1234.5 yields "1234.50",
        /// while a null format shows the value's own text.
        /// </summary>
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
            // The same class name as the HistoryCellBuilders cells, so one style reaches cells
            // from both factory sets.
            textBlock.Classes.Add("HistoryGridCell");
            return textBlock;
        }

        /// <summary>
        /// The tint classes passed in are "SlTint" and "TpTint", not the "SlTintOpen" and
        /// "TpTintOpen" used by the HistoryCellBuilders borders, so styles keyed on one pair do not
        /// reach the other.
        /// </summary>
        private static Border CreateCloseReasonCell(string path, string tintClass, string reason)
        {
            // Zero padding keeps the price text at the same inset as the neighbouring plain cells.
            var border = new Border
            {
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0)
            };
            border.Classes.Add("CloseReasonTint");
            // "CloseReasonTint" is common to both sides; the second class lets styles tint SL and
            // TP differently.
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
            // Only the text colour is bound; the border itself gets its look solely from its style
            // classes.
            textBlock.Bind(TextBlock.ForegroundProperty, foreground);

            // The border is returned as the cell's content, with the formatted price inside it.
            border.Child = textBlock;
            return border;
        }
    }
}
