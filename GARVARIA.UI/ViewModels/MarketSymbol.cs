/*
 * Represents one Market Watch row: fixed symbol data set at creation, plus a live quote that
 * ApplyQuote updates. Each quote colours bid and ask by the direction of their move, extends the
 * high and low, and stamps the time. It then raises change notifications for the computed Spread,
 * DailyChange and TimeText values and their text forms, which have no backing fields of their own.
 */
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One row of the Market Watch: a symbol and its live quote.</summary>
public partial class MarketSymbol : ObservableObject
{
    /// <summary>
    /// Shared immutable brushes, so every row reuses the same three instances.
    /// </summary>
    private static readonly IBrush UpBrush = new ImmutableSolidColorBrush(0xFF2F6FE0);
    private static readonly IBrush DownBrush = new ImmutableSolidColorBrush(0xFFE03A3A);
    private static readonly IBrush NeutralBrush = new ImmutableSolidColorBrush(0xFF5C5C5C);

    public SymbolId SymbolId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    /// <summary>
    /// Digits defaults to 5 and sets both the price format and the point size used by Spread.
    /// </summary>
    public int Digits { get; init; } = 5;

    /// <summary>The day's opening bid, the base of the daily change.</summary>
    public double Open { get; init; }

    public string TickSize { get; init; } = string.Empty;
    public string TickValue { get; init; } = string.Empty;
    public string InitialMargin { get; init; } = string.Empty;
    public string MaintenanceMargin { get; init; } = string.Empty;
    public string SettlementPrice { get; init; } = string.Empty;
    public string OpenPrice { get; init; } = string.Empty;
    public string ClosePrice { get; init; } = string.Empty;

    [ObservableProperty] private double _bid;
    [ObservableProperty] private double _ask;
    [ObservableProperty] private double _high;
    [ObservableProperty] private double _low;
    [ObservableProperty] private IBrush _bidColor = NeutralBrush;
    [ObservableProperty] private IBrush _askColor = NeutralBrush;
    [ObservableProperty] private IBrush _highColor = NeutralBrush;
    [ObservableProperty] private IBrush _lowColor = NeutralBrush;
    [ObservableProperty] private IBrush _timeColor = NeutralBrush;
    [ObservableProperty] private IBrush _dailyChangeColor = NeutralBrush;
    [ObservableProperty] private DateTime _lastQuoteTimeUtc;

    /// <summary>Spread in points.</summary>
    public double Spread => Math.Round((Ask - Bid) * Math.Pow(10, Digits));
    public string SpreadText => Spread.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>Change of the bid since the day's open, in percent.</summary>
    public double DailyChange => Open > 0 ? (Bid - Open) / Open * 100 : 0;
    public string DailyChangeText => DailyChange.ToString("0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Empty until the first quote sets the time; after that, the UTC stamp is shown in local time.
    /// </summary>
    public string TimeText => LastQuoteTimeUtc == default ? string.Empty : LastQuoteTimeUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>A price with the symbol's digits.</summary>
    public string FormatPrice(double price) => price.ToString("F" + Digits, CultureInfo.InvariantCulture);

    /// <summary>Takes a quote: bid/ask coloured by their move, high/low, time, spread and daily change.</summary>
    public void ApplyQuote(double bid, double ask, double? high, double? low, DateTime timeUtc)
    {
        // New prices are compared with the previous ones before they are overwritten, and an
        // unchanged price keeps its last colour.
        BidColor = bid > Bid ? UpBrush : bid < Bid ? DownBrush : BidColor;
        AskColor = ask > Ask ? UpBrush : ask < Ask ? DownBrush : AskColor;
        Bid = bid;
        Ask = ask;
        // A missing high or low is tracked from the bid alone. A Low of 0 counts as unset, so the
        // first bid becomes the low.
        High = high ?? Math.Max(High, bid);
        Low = low ?? (Low == 0 ? bid : Math.Min(Low, bid));
        LastQuoteTimeUtc = timeUtc;
        // DailyChange reads the new Bid set above, so this line must come after that assignment.
        DailyChangeColor = DailyChange >= 0 ? UpBrush : DownBrush;
        // These computed values have no setters, so their notifications are raised by hand.
        OnPropertyChanged(nameof(Spread));
        OnPropertyChanged(nameof(SpreadText));
        OnPropertyChanged(nameof(DailyChange));
        OnPropertyChanged(nameof(DailyChangeText));
        OnPropertyChanged(nameof(TimeText));
    }
}
