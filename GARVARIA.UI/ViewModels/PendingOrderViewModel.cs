/*
 * Turns a PendingOrder into a grid row made of fixed identity and type data, plus observable
 * volume, price, stop loss, take profit and comment. Prices are kept as numbers and exposed as
 * text with the symbol's digits. A change to a numeric value also raises a notification for its
 * text property.
 */
using System.Globalization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One pending order in the trade panel's grid; Type reads "Buy Limit", "Sell Stop"….</summary>
public partial class PendingOrderViewModel : ObservableObject
{
    public PendingOrderViewModel(PendingOrder order)
    {
        Ticket = order.Id;
        SymbolId = order.SymbolId;
        Symbol = order.SymbolName ?? string.Empty;
        PendingType = order.Type;
        Type = TypeText(order.Type);
        // Only the two buy types count as buy; every other value is a sell.
        IsBuy = order.Type is EnPendingType.BuyLimit or EnPendingType.BuyStop;
        // Digits come from the symbol repository, falling back to 5 when the symbol is unknown.
        Digits = BriveTra.Trading.Symbols.SymbolRepository.Instance.Get(order.SymbolId)?.Digits ?? 5;
        OpenTime = order.DateTime;
        _volume = order.Amount.ToString("F2", CultureInfo.InvariantCulture);
        _priceValue = order.Price;
        // A stop loss or take profit of zero or less is stored as null, meaning none, and its text
        // form then shows a dash.
        _stopLossValue = order.StopLoss is > 0 ? order.StopLoss : null;
        _takeProfitValue = order.TakeProfit is > 0 ? order.TakeProfit : null;
        _comment = string.IsNullOrEmpty(order.Comment) ? "-" : order.Comment;
    }

    public TicketId Ticket { get; }
    public SymbolId SymbolId { get; }
    public string Symbol { get; }
    public string Type { get; }
    public EnPendingType PendingType { get; }
    public bool IsBuy { get; }
    public int Digits { get; }
    public DateTime OpenTime { get; }

    [ObservableProperty] private string _volume;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Price))] private double _priceValue;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StopLoss))] private double? _stopLossValue;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TakeProfit))] private double? _takeProfitValue;
    [ObservableProperty] private string _comment;

    /// <summary>
    /// Example: a price of 1.2 with Digits 5 reads 1.20000.
    /// </summary>
    public string Price => PriceValue.ToString($"F{Digits}", CultureInfo.InvariantCulture);
    public string StopLoss => StopLossValue is > 0 ? StopLossValue.Value.ToString($"F{Digits}", CultureInfo.InvariantCulture) : "-";
    public string TakeProfit => TakeProfitValue is > 0 ? TakeProfitValue.Value.ToString($"F{Digits}", CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Any value other than the first three reads as Sell Stop.
    /// </summary>
    public static string TypeText(EnPendingType type) => type switch
    {
        EnPendingType.BuyLimit => "Buy Limit",
        EnPendingType.SellLimit => "Sell Limit",
        EnPendingType.BuyStop => "Buy Stop",
        _ => "Sell Stop"
    };
}
