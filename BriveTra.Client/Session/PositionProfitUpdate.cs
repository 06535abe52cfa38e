using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Client.Session
{
    /// <summary>
    /// Recalculated profit of the open positions on one symbol after a tick.
    /// </summary>
    public sealed class PositionProfitUpdate
    {
        public SymbolId SymbolId { get; set; }
        public List<PositionProfitValue> Positions { get; set; } = [];
    }

    public sealed class PositionProfitValue
    {
        public TicketId PositionId { get; set; }
        public double Profit { get; set; }
        public double Value { get; set; }
    }
}
