/*
 * Keeps the Market Watch rows in Symbols, matches them to the server's symbol list on each load,
 * and feeds them live ticks. LoadAsync fetches all symbols, rebuilds the rows on the UI thread,
 * hooks the current client's TickReceived and subscribes again whatever rows the view last
 * reported as visible. UpdateViewport subscribes each visible symbol once. OnTickReceived can run
 * off the UI thread: it finds the row by id and posts the quote to the UI thread. _rowsById and
 * _subscribed are shared under one lock.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The Market Watch's model: the symbols of the login with their live quotes.</summary>
public partial class SymbolsViewModel : ObservableObject
{
    /// <summary>
    /// Row lookup by symbol id for incoming ticks. It is read from the tick handler's thread, so
    /// every access takes a lock on this dictionary, and that lock also guards _subscribed.
    /// </summary>
    private readonly Dictionary<SymbolId, MarketSymbol> _rowsById = new();
    /// <summary>
    /// Symbols already asked for ticks. Each symbol is subscribed once until LoadAsync clears the
    /// set for a new login.
    /// </summary>
    private readonly HashSet<SymbolId> _subscribed = new();
    /// <summary>
    /// The client whose TickReceived is hooked. When a new client instance appears, the handler is
    /// moved to it rather than added a second time.
    /// </summary>
    private BriveTraClient? _tickClient;
    /// <summary>
    /// The rows last passed to UpdateViewport. LoadAsync subscribes them again, including rows that
    /// arrived while no one was logged in.
    /// </summary>
    private List<MarketSymbol> _visible = new();

    public SymbolsViewModel()
    {
        // A change to any column's IsChecked raises ColumnsChanged so the grid can rebuild its
        // columns; other property changes are ignored.
        foreach (var option in ColumnOptions)
            option.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ColumnOption.IsChecked)) ColumnsChanged?.Invoke();
            };
        // An account switch reloads the list without awaiting it.
        ManagerEventBus.Instance.AccountChanged += (_, _) => _ = LoadAsync();
    }

    public ObservableCollection<MarketSymbol> Symbols { get; } = new();

    /// <summary>The columns the user may show, in grid order; the checked ones are shown.</summary>
    public IReadOnlyList<ColumnOption> ColumnOptions { get; } = new[]
    {
        new ColumnOption(MarketWatchColumn.Bid, "Bid", true),
        new ColumnOption(MarketWatchColumn.Ask, "Ask", true),
        new ColumnOption(MarketWatchColumn.Spread, "Spread", true),
        new ColumnOption(MarketWatchColumn.High, "High", true),
        new ColumnOption(MarketWatchColumn.Low, "Low", true),
        new ColumnOption(MarketWatchColumn.DailyChange, "Daily Change", true),
        new ColumnOption(MarketWatchColumn.Time, "Time", true),
        new ColumnOption(MarketWatchColumn.Volume, "Volume", false),
        new ColumnOption(MarketWatchColumn.Source, "Source", false),
        new ColumnOption(MarketWatchColumn.TickSize, "Tick Size", false),
        new ColumnOption(MarketWatchColumn.TickValue, "Tick Value", false),
        new ColumnOption(MarketWatchColumn.FaceValue, "Face Value", false),
        new ColumnOption(MarketWatchColumn.AccruedInterest, "Accrued Interest", false),
        new ColumnOption(MarketWatchColumn.InitialMargin, "Initial Margin", false),
        new ColumnOption(MarketWatchColumn.MaintenanceMargin, "Maintenance Margin", false),
        new ColumnOption(MarketWatchColumn.InitialBuyMargin, "Initial Buy Margin", false),
        new ColumnOption(MarketWatchColumn.InitialSellMargin, "Initial Sell Margin", false),
        new ColumnOption(MarketWatchColumn.LowerLimit, "Lower Limit", false),
        new ColumnOption(MarketWatchColumn.UpperLimit, "Upper Limit", false),
        new ColumnOption(MarketWatchColumn.SettlementPrice, "Settlement Price", false),
        new ColumnOption(MarketWatchColumn.VolumeHigh, "Volume High", false),
        new ColumnOption(MarketWatchColumn.VolumeLow, "Volume Low", false),
        new ColumnOption(MarketWatchColumn.Deals, "Deals", false),
        new ColumnOption(MarketWatchColumn.DealsVolume, "Deals Volume", false),
        new ColumnOption(MarketWatchColumn.Turnover, "Turnover", false),
        new ColumnOption(MarketWatchColumn.OpenInterest, "Open Interest", false),
        new ColumnOption(MarketWatchColumn.BuyOrders, "Buy Orders", false),
        new ColumnOption(MarketWatchColumn.BuyVolume, "Buy Volume", false),
        new ColumnOption(MarketWatchColumn.SellOrders, "Sell Orders", false),
        new ColumnOption(MarketWatchColumn.SellVolume, "Sell Volume", false),
        new ColumnOption(MarketWatchColumn.OpenPrice, "Open Price", false),
        new ColumnOption(MarketWatchColumn.ClosePrice, "Close Price", false),
        new ColumnOption(MarketWatchColumn.AverageWeightedPrice, "Average Weighted Price", false),
        new ColumnOption(MarketWatchColumn.Volatility, "Volatility", false),
        new ColumnOption(MarketWatchColumn.TheoreticalPrice, "Theoretical Price", false),
        new ColumnOption(MarketWatchColumn.Delta, "Delta", false),
        new ColumnOption(MarketWatchColumn.Theta, "Theta", false),
        new ColumnOption(MarketWatchColumn.Gamma, "Gamma", false),
        new ColumnOption(MarketWatchColumn.Vega, "Vega", false),
        new ColumnOption(MarketWatchColumn.Rho, "Rho", false),
        new ColumnOption(MarketWatchColumn.Omega, "Omega", false),
        new ColumnOption(MarketWatchColumn.Sensitivity, "Sensitivity", false),
    };

    /// <summary>Raised when a column option is checked or unchecked.</summary>
    public event Action? ColumnsChanged;

    /// <summary>The row the user last selected (the Market Watch menu acts on it).</summary>
    [ObservableProperty] private MarketSymbol? _selectedSymbol;

    /// <summary>Raised with the symbol's name and id when a row is double-clicked.</summary>
    public event Action<string, SymbolId>? OnSymbolDoubleClicked;

    public Action<string, SymbolId>? AddCallback { get; set; }

    public void RaiseSymbolDoubleClicked(MarketSymbol symbol) => OnSymbolDoubleClicked?.Invoke(symbol.Symbol, symbol.SymbolId);

    public async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        // With no client nothing happens. A response without data gives an empty list, which
        // removes every existing row.
        if (client == null) return;
        var response = await client.MarketData.GetAllSymbolsAsync();
        var symbols = response.Data?.ToList() ?? new();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Rows of symbols the login still has are kept (with their selection and place in the
            // sort); the others go, and new symbols get a row.
            var names = symbols.ToDictionary(s => s.Id, s => s.Name);
            // A row is stale when its id is gone or when the same id now carries another name; a
            // renamed symbol therefore gets a fresh row. ToList lets the loop remove rows from
            // Symbols while iterating.
            foreach (var stale in Symbols.Where(r => !names.TryGetValue(r.SymbolId, out var n) || n != r.Symbol).ToList())
            {
                Symbols.Remove(stale);
                lock (_rowsById) _rowsById.Remove(stale.SymbolId);
            }
            foreach (var s in symbols)
            {
                MarketSymbol? existing;
                lock (_rowsById) _rowsById.TryGetValue(s.Id, out existing);
                // A kept row only takes the new quote; its tick size, margins and other fixed
                // fields stay as first built.
                if (existing != null)
                {
                    existing.ApplyQuote(s.Bid, s.Ask, s.High, s.Low, s.LastQuoteTime);
                    continue;
                }
                // Margins come from the account's cached symbol parameters; when none are cached,
                // both margin columns stay empty.
                var parameters = client.Account.GetCachedSymbolParameters(s.Id);
                // Formats a price with the symbol's digits in invariant culture, so Digits 3 turns
                // 1.23456 into '1.235' with a dot separator.
                string Price(double p) => p.ToString("F" + s.Digits, CultureInfo.InvariantCulture);
                // TickValue is TickSize times ContractSize with at most five decimals, so 0.00001
                // × 100000 shows as '1'. A settlement price of zero or less shows as empty.
                var row = new MarketSymbol
                {
                    SymbolId = s.Id, Symbol = s.Name, Digits = s.Digits, Open = s.Open,
                    Bid = s.Bid, Ask = s.Ask, High = s.High, Low = s.Low, LastQuoteTimeUtc = s.LastQuoteTime,
                    TickSize = Price(s.TickSize),
                    TickValue = (s.TickSize * s.ContractSize).ToString("0.#####", CultureInfo.InvariantCulture),
                    InitialMargin = parameters?.InitialMargin.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    MaintenanceMargin = parameters?.MaintenanceMargin.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    SettlementPrice = s.Settlement > 0 ? Price(s.Settlement) : string.Empty,
                    OpenPrice = Price(s.Open),
                    ClosePrice = Price(s.Close)
                };
                Symbols.Add(row);
                lock (_rowsById) _rowsById[s.Id] = row;
            }
        });

        // The tick handler is moved only when the client instance has changed, so repeated loads
        // on the same client never attach it twice.
        if (!ReferenceEquals(_tickClient, client))
        {
            if (_tickClient != null) _tickClient.MarketData.TickReceived -= OnTickReceived;
            client.MarketData.TickReceived += OnTickReceived;
            _tickClient = client;
        }

        // A new login starts with no subscriptions: the rows on screen are subscribed again.
        lock (_rowsById) _subscribed.Clear();
        // A copy of _visible is passed because UpdateViewport replaces that field.
        UpdateViewport(_visible.ToList());
    }

    /// <summary>Resets the list to the default symbols of the login.</summary>
    public Task ResetDisplayListAsync() => LoadAsync();

    /// <summary>The rows on screen: their symbols are subscribed for live ticks.</summary>
    public void UpdateViewport(IEnumerable<MarketSymbol> visible)
    {
        // Stored before the login check, so rows shown while logged out get subscribed by the next
        // LoadAsync.
        _visible = visible.ToList();
        var client = BriveTraClientService.Instance.Client;
        if (client is not { IsAuthenticated: true }) return;
        foreach (var row in _visible)
        {
            lock (_rowsById)
            {
                // HashSet.Add returns false for a symbol already subscribed, which skips it; the
                // subscribe call itself runs outside the lock.
                if (!_subscribed.Add(row.SymbolId)) continue;
            }
            client.MarketData.SubscribeToSymbol(row.SymbolId);
        }
    }

    /// <summary>
    /// Ticks for symbols that have no row are dropped.
    /// </summary>
    private void OnTickReceived(object? sender, MarketTickQuote tick)
    {
        MarketSymbol? row;
        lock (_rowsById)
        {
            if (!_rowsById.TryGetValue(tick.SymbolId, out row)) return;
        }
        // A missing timestamp becomes the current time. A local time is converted to UTC, and an
        // unspecified one is taken as UTC without shifting, so an unspecified 10:00 stays 10:00
        // UTC.
        var time = tick.Timestamp == default ? DateTime.UtcNow
            : tick.Timestamp.Kind == DateTimeKind.Local ? tick.Timestamp.ToUniversalTime()
            : DateTime.SpecifyKind(tick.Timestamp, DateTimeKind.Utc);
        // Row properties are bound to the grid, so the quote is applied on the UI thread.
        Dispatcher.UIThread.Post(() => row.ApplyQuote(tick.Bid, tick.Ask, tick.High, tick.Low, time));
    }
}
