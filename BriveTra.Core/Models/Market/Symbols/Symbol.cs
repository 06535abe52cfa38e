/*
 * Describes one tradable symbol. It holds the symbol's identity and optional parent, a reference
 * symbol with its calculation mode, pricing precision, and contract data. It also holds the
 * trading schedule, trade settings, and the latest quote fields with their time.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Symbols;

public sealed class Symbol
{
    public SymbolId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    public SymbolId? ParentId { get; set; }

    public SymbolId ReferenceSymbolId { get; set; }

    public ulong AmountUnitId { get; set; }

    public double MainUnitFactor { get; set; }

    public EnCalculationType CalculationType { get; set; }

    public EnReferenceSymbolCalculationType ReferenceSymbolCalculationType { get; set; }

    public int Digits { get; set; }

    public double TickSize { get; set; }

    public double ContractSize { get; set; }

    public string? ContractName { get; set; }

    /// <summary>
    /// Starts as an empty schedule rather than null, but that schedule's DailyClosingTimes list is
    /// still null until something sets it.
    /// </summary>
    public TradingTimes TradingTimes { get; set; } = new();

    public bool IsUsed { get; set; }

    public bool Requotable { get; set; }

    public EnTradeType TradeType { get; set; }

    public EnTradeMode TradeMode { get; set; }

    public string HEXColor { get; set; } = string.Empty;

    public EnTradeStatus TradeStatus { get; set; }

    public bool EnableDelivery { get; set; }

    public EnMarketOrderType MarketOrderType { get; set; }

    public EnSpreadCalculationType SpreadCalculation { get; set; }

    public bool IsVisible { get; set; }

    /// <summary>
    /// Quote fields are non-nullable and start at zero, so a fresh instance cannot tell an unset
    /// price from a real zero.
    /// </summary>
    public double Bid { get; set; }
    public double Ask { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Open { get; set; }
    public double Close { get; set; }
    public double Last { get; set; }
    public double Settlement { get; set; }

    /// <summary>
    /// Holds DateTime.MinValue until a quote time is stored.
    /// </summary>
    public DateTime LastQuoteTime { get; set; }
}
