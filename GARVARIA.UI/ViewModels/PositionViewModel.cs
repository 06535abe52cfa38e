/*
 * Turns an open Position into a trade-panel grid row. The constructor fixes the identity data and
 * fills observable fields with both raw numbers and preformatted text. Prices use the symbol's
 * digits and money values use two decimals. A stop loss or take profit is stored only when
 * positive; otherwise its text stays a dash. HasTakeProfit is derived from TakeProfitValue, and
 * its setter can only clear the take profit.
 */
using System.Globalization;
using Avalonia.Media;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One open position in the trade panel's grid; prices are shown with the symbol's digits.</summary>
public partial class PositionViewModel : ObservableObject
{
    public PositionViewModel(Position position)
    {
        Ticket = position.Id;
        // Ticket and TicketNumber both hold the position id.
        TicketNumber = position.Id;
        SymbolId = position.SymbolId;
        Symbol = position.SymbolName ?? string.Empty;
        IsBuy = position.Side == EnSideType.Buy;
        Type = IsBuy ? "Buy" : "Sell";
        // A digit count of zero or less falls back to 5.
        SymbolDigits = position.SymbolDigits > 0 ? position.SymbolDigits : 5;
        OpenTime = position.DateTime;
        _volume = position.Amount.ToString("F2", CultureInfo.InvariantCulture);
        _price = position.OpenPrice;
        _openPrice = position.OpenPrice.ToString($"F{SymbolDigits}", CultureInfo.InvariantCulture);
        // A missing current price shows as a dash.
        _currentPrice = position.CurrentPrice?.ToString($"F{SymbolDigits}", CultureInfo.InvariantCulture) ?? "-";
        _profitValue = position.ProfitLoss;
        _profit = position.ProfitLoss.ToString("F2", CultureInfo.InvariantCulture);
        // A profit of exactly 0 gets the profit colour.
        _profitColor = position.ProfitLoss >= 0 ? TradePanelViewModel.ColorProfit : TradePanelViewModel.ColorLoss;
        _interest = position.Interest.ToString("F2", CultureInfo.InvariantCulture);
        _commission = position.OpenCommissionValue.ToString("F2", CultureInfo.InvariantCulture);
        _comment = string.IsNullOrEmpty(position.Comment) ? "-" : position.Comment;
        // Only a positive stop loss fills the three stop fields; otherwise StopLoss stays 0,
        // StopLossValue stays null and the text stays a dash.
        if (position.StopLoss is > 0)
        {
            _stopLoss = position.StopLoss.Value;
            _stopLossValue = position.StopLoss.Value;
            _stopLossDisplay = position.StopLoss.Value.ToString($"F{SymbolDigits}", CultureInfo.InvariantCulture);
        }
        // The take profit follows the same rule as the stop loss.
        if (position.TakeProfit is > 0)
        {
            _takeProfit = position.TakeProfit.Value;
            _takeProfitValue = position.TakeProfit.Value;
            _takeProfitDisplay = position.TakeProfit.Value.ToString($"F{SymbolDigits}", CultureInfo.InvariantCulture);
        }
    }

    public TicketId Ticket { get; }
    public TicketId TicketNumber { get; }
    public SymbolId SymbolId { get; }
    public string Symbol { get; }
    public string Type { get; }
    public bool IsBuy { get; }
    public int SymbolDigits { get; }
    public DateTime OpenTime { get; }

    [ObservableProperty] private string _volume;
    [ObservableProperty] private string _openPrice;
    [ObservableProperty] private double _price;
    [ObservableProperty] private string _currentPrice;
    [ObservableProperty] private string _profit;
    [ObservableProperty] private double _profitValue;
    [ObservableProperty] private IBrush _profitColor;
    [ObservableProperty] private string _interest;
    [ObservableProperty] private string _commission;
    [ObservableProperty] private string _comment;
    [ObservableProperty] private double _stopLoss;
    [ObservableProperty] private double? _stopLossValue;
    [ObservableProperty] private string _stopLossDisplay = "-";
    [ObservableProperty] private double _takeProfit;
    [ObservableProperty] private double? _takeProfitValue;
    [ObservableProperty] private string _takeProfitDisplay = "-";

    /// <summary>The trailing-stop distance in points while a trailing stop is armed, else 0.</summary>
    [ObservableProperty] private int _trailingStopPoints;

    public bool HasTakeProfit
    {
        // True only for a take profit above 0, so both null and 0 read as none.
        get => TakeProfitValue is > 0;
        set
        {
            // Setting true does nothing. Setting false clears the number, the nullable value and
            // the text, and leaves TakeProfitValue at 0 rather than null.
            if (value) return;
            TakeProfit = 0;
            TakeProfitValue = 0;
            TakeProfitDisplay = "-";
        }
    }

    /// <summary>
    /// Raised on every TakeProfitValue change, including the one the setter above makes, so
    /// bindings to HasTakeProfit read it again.
    /// </summary>
    partial void OnTakeProfitValueChanged(double? value) => OnPropertyChanged(nameof(HasTakeProfit));
}
