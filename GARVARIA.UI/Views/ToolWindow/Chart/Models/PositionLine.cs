using ScottPlot;
using ScottPlot.Plottables;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models
{
    /// <summary>
    /// Represents a horizontal line that visualizes an open position, pending order,
    /// or user-placed overlay on the chart.
    /// </summary>
    public class PositionLine
    {
        /// <summary>Associated trade ticket identifier, if this line maps to a live position.</summary>
        public TicketId? Ticket { get; set; }

        /// <summary>The symbol (e.g. EURUSD) this line belongs to.</summary>
        public string Symbol { get; set; } = string.Empty;

        /// <summary>The type of order this line represents.</summary>
        public PositionLineType LineType { get; set; }

        /// <summary>For pending orders, the specific pending order type (BuyLimit, SellStop, etc.).</summary>
        public string? PendingOrderType { get; set; }

        /// <summary>The price level at which the line is drawn.</summary>
        public double Price { get; set; }

        /// <summary>The trade volume, if applicable.</summary>
        public double Volume { get; set; }

        /// <summary>The color used to render this line.</summary>
        public Color Color { get; set; }

        /// <summary>The underlying ScottPlot plottable object.</summary>
        public HorizontalLine? PlottedLine { get; set; }

        /// <summary>Whether the user can drag this line to modify the associated order.</summary>
        public bool IsDraggable { get; set; }

        /// <summary>Whether this line represents a buy-direction position.</summary>
        public bool IsBuyPosition { get; set; }

        /// <summary>Whether a stop-loss is set on the associated position.</summary>
        public bool HasStopLoss { get; set; }

        /// <summary>Whether a take-profit is set on the associated position.</summary>
        public bool HasTakeProfit { get; set; }
    }
}
