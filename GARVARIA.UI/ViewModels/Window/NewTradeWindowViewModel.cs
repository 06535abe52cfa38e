/*
 * Drives the order window. SetSymbol, or one of the position and pending-order entry points, fills
 * the fields and locks the picker, and OrderMode decides which layout and commands apply. Each
 * relay command routes to one async request. All requests pass TradeRequestValidator, and all but
 * the SL/TP change and a full close pass VolumeGuard first. Every request then runs through
 * RunAsync, which holds IsBusy, treats a null result as success and raises CloseRequested, and
 * otherwise shows the refusal. Choosing a symbol resubscribes to its ticks, and each tick, moved
 * onto the UI thread, updates bid and ask and re-prices the 11-row price ladder around them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.ViewModels.Window;

/// <summary>What the order window does: a new market order, a new pending order, or a change to an existing one.</summary>
public enum OrderMode
{
    /// <summary>
    /// A new market buy or sell. With a position ticket set, the same mode closes that position
    /// instead.
    /// </summary>
    MarketExecution,
    /// <summary>
    /// A new pending order; switching into it seeds an empty pending price from the ask.
    /// </summary>
    PendingOrder,
    /// <summary>
    /// An SL/TP change of an open position.
    /// </summary>
    ModifyPosition,
    /// <summary>
    /// A change of a pending order's price, volume, levels and comment; IsPendingMode is true here
    /// as well.
    /// </summary>
    ModifyPendingOrder
}

/// <summary>One row of the order window's price ladder: a price level, or the live bid/ask strip between them.</summary>
public partial class DomLevelRow : ObservableObject
{
    /// <summary>
    /// True for price rows; false for the single middle row, which shows the live bid and ask.
    /// </summary>
    public bool IsLevelRow { get; init; }
    public bool IsSpreadRow => !IsLevelRow;
    public IBrush? RowBackground { get; init; }
    public IBrush? VolumeBarBrush { get; init; }
    public double VolumeBarWidth { get; init; }
    public string VolumeText { get; init; } = string.Empty;

    /// <summary>
    /// Price and its text change on every tick, so they notify, while the row objects are created
    /// only in BuildDomRows.
    /// </summary>
    [ObservableProperty] private double _price;
    [ObservableProperty] private string _priceText = string.Empty;
    [ObservableProperty] private string _liveBidText = string.Empty;
    [ObservableProperty] private string _liveAskText = string.Empty;
}

/// <summary>
/// The order window: market buy/sell, a pending order, a change of a pending order, SL/TP of a position, and the
/// close (full or partial) of a position. Every request passes the volume and trade checks first.
/// </summary>
public partial class NewTradeWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The display strings of the pending types. ParsePendingType maps them back, so the two must
    /// stay in step; an unknown text becomes Buy Limit.
    /// </summary>
    public static readonly string[] PendingTypes = ["Buy Limit", "Sell Limit", "Buy Stop", "Sell Stop"];
    /// <summary>
    /// Price rows above and below the spread row; UpdateDomRows expects exactly 2 × 5 + 1 = 11
    /// rows.
    /// </summary>
    private const int DomLevelsPerSide = 5;

    /// <summary>
    /// Shared by every window. It stays null while no visible symbols exist, so a later call builds
    /// it.
    /// </summary>
    private static List<SymbolPickerNode>? _symbolTreeCache;

    /// <summary>
    /// Set only through SetPosition. Its validity is what tells closing from opening in
    /// MarketExecution mode, and it stops the minimum-volume bump.
    /// </summary>
    private TicketId _positionTicket;
    /// <summary>
    /// Ticket of the pending order being changed; it also stops the minimum-volume bump.
    /// </summary>
    private TicketId _pendingTicket;
    /// <summary>
    /// The position's volume when the window opened. A close of 0, or of this much or more, closes
    /// the whole position, and a new SL/TP order is created for this volume.
    /// </summary>
    private double _originalVolume;
    /// <summary>
    /// Tick feed of the selected symbol; replaced on every symbol change and released in Dispose.
    /// </summary>
    private MarketDataSubscription? _ticks;

    public NewTradeWindowViewModel()
    {
        // When no symbols are visible yet, the cache stays null and the picker starts empty.
        PrewarmSymbolTreeCache();
        foreach (var node in _symbolTreeCache ?? new List<SymbolPickerNode>())
            SymbolTree.Add(node);
    }

    public ObservableCollection<SymbolPickerNode> SymbolTree { get; } = new();
    public ObservableCollection<DomLevelRow> DomRows { get; } = new();
    public IReadOnlyList<string> PendingTypeOptions => PendingTypes;

    [ObservableProperty] private Symbol? _selectedSymbol;
    [ObservableProperty] private bool _isSymbolPickerEnabled = true;
    /// <summary>
    /// Every mode-derived flag and the title depend on this value, so all are re-announced when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMarketMode), nameof(IsPendingMode), nameof(IsModifyPositionMode),
        nameof(IsModifyPendingMode), nameof(IsNewMarketOrder), nameof(IsClosingPosition), nameof(IsNewPendingOrder), nameof(Title))]
    private OrderMode _orderMode = OrderMode.MarketExecution;

    [ObservableProperty] private string _symbolName = string.Empty;
    [ObservableProperty] private SymbolId _symbolId;
    [ObservableProperty] private int _digits = 5;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BidText))] private double _bid;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AskText))] private double _ask;
    [ObservableProperty] private decimal? _volume = 0.01m;
    [ObservableProperty] private decimal? _stopLoss;
    [ObservableProperty] private decimal? _takeProfit;
    [ObservableProperty] private decimal? _pendingPrice;
    [ObservableProperty] private string _selectedPendingType = PendingTypes[0];
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private string _positionType = string.Empty;
    [ObservableProperty] private double _openPrice;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Raised after a request succeeded; the window closes.</summary>
    public event Action? CloseRequested;

    public bool IsMarketMode => OrderMode == OrderMode.MarketExecution;
    public bool IsPendingMode => OrderMode is OrderMode.PendingOrder or OrderMode.ModifyPendingOrder;
    public bool IsModifyPositionMode => OrderMode == OrderMode.ModifyPosition;
    public bool IsModifyPendingMode => OrderMode == OrderMode.ModifyPendingOrder;
    /// <summary>
    /// Ticket validity splits MarketExecution into opening a new order or closing a position.
    /// </summary>
    public bool IsNewMarketOrder => OrderMode == OrderMode.MarketExecution && !_positionTicket.IsValid;
    public bool IsClosingPosition => OrderMode == OrderMode.MarketExecution && _positionTicket.IsValid;
    public bool IsNewPendingOrder => OrderMode == OrderMode.PendingOrder;
    public string BidText => Bid > 0 ? Bid.ToString($"F{Digits}") : "-";
    public string AskText => Ask > 0 ? Ask.ToString($"F{Digits}") : "-";

    public string Title => OrderMode switch
    {
        OrderMode.PendingOrder => $"Pending Order – {SymbolName}",
        OrderMode.ModifyPosition => $"Modify Position #{_positionTicket} – {SymbolName}",
        OrderMode.ModifyPendingOrder => $"Modify Order #{_pendingTicket} – {SymbolName}",
        _ => _positionTicket.IsValid ? $"Close Position #{_positionTicket} – {SymbolName}" : $"New Order – {SymbolName}"
    };

    /// <summary>Builds the symbol picker's tree from the client's symbols once, so the window opens at once.</summary>
    public static void PrewarmSymbolTreeCache()
    {
        // A cache that already holds a folder is reused as it is.
        if (_symbolTreeCache is { Count: > 0 }) return;
        var symbols = BriveTra.Trading.Symbols.SymbolRepository.Instance.GetAll()
            .Where(s => s.IsVisible).OrderBy(s => s.Name).ToList();
        if (symbols.Count == 0) return;
        var folder = new SymbolPickerNode { Name = "Market Watch", IsFolder = true, IsExpanded = true };
        foreach (var symbol in symbols)
        {
            // All visible symbols go into one folder sorted by name. A symbol whose trade mode is
            // Disabled is still listed but flagged as not tradable.
            folder.Children.Add(new SymbolPickerNode
            {
                Name = symbol.Name,
                Symbol = symbol,
                IsTradeAllowed = symbol.TradeMode != EnTradeMode.Disabled
            });
        }
        _symbolTreeCache = [folder];
    }

    /// <summary>The symbol and its quote the window opens with.</summary>
    public void SetSymbol(string symbolName, SymbolId symbolId, double bid, double ask)
    {
        // Falls back to a bare symbol with 5 digits when the client is absent or hasn't cached the
        // symbol, so the window still opens.
        var symbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(symbolId)
                     ?? new Symbol { Id = symbolId, Name = symbolName, Digits = 5 };
        // Assigning the symbol runs OnSelectedSymbolChanged, which loads lookup prices and
        // subscribes. A positive bid or ask passed in then overrides those prices.
        SelectedSymbol = symbol;
        if (bid > 0) Bid = bid;
        if (ask > 0) Ask = ask;
        // When SelectedSymbol receives an equal value, its change handler doesn't run, so this
        // rebuild is what prices the ladder with the passed quote.
        BuildDomRows();
    }

    partial void OnSelectedSymbolChanged(Symbol? value)
    {
        if (value == null) return;
        SymbolName = value.Name;
        SymbolId = value.Id;
        // Non-positive digits fall back to 5, so the F-formats and rounding get a usable
        // precision.
        Digits = value.Digits > 0 ? value.Digits : 5;
        var (bid, ask, _) = MarketWatchPriceLookup.GetPrices(value.Name, value.Id, value.Bid, value.Ask);
        Bid = bid;
        Ask = ask;
        // Returns 0 when the client or the cached parameters are missing, which leaves the volume
        // unchanged.
        var minimum = BriveTraClientService.Instance.Client?.Account.GetCachedSymbolParameters(value.Id)?.MinimumAmountPerDeal ?? 0;
        // Only a new order is raised to the symbol's minimum deal; for example, the default 0.01
        // with a minimum of 0.1 becomes 0.1. The edit entry points store their ticket before
        // SetSymbol, which is what exempts them here.
        if (minimum > 0 && !_positionTicket.IsValid && !_pendingTicket.IsValid && (Volume ?? 0) < (decimal)minimum)
            Volume = (decimal)minimum;
        // Replaces any earlier tick subscription with one for this symbol.
        Subscribe(value.Id);
        BuildDomRows();
        OnPropertyChanged(nameof(Title));
    }

    public void SetPositionForMarketExecution(TicketId ticketNumber, TicketId ticket, string symbol, SymbolId symbolId, double lotSize,
        double originalOpenPrice, string originalTradeType, double? originalSl, double? originalTp, double bid, double ask)
    {
        SetPosition(ticket, symbol, symbolId, lotSize, originalOpenPrice, originalTradeType, originalSl, originalTp, bid, ask);
        OrderMode = OrderMode.MarketExecution;
        // The mode is usually MarketExecution already, so its change notifications don't come: the layout follows the ticket.
        OnPropertyChanged(nameof(IsNewMarketOrder));
        OnPropertyChanged(nameof(IsClosingPosition));
        OnPropertyChanged(nameof(Title));
    }

    public void SetPositionForModify(TicketId ticketNumber, TicketId ticket, string symbol, SymbolId symbolId, double lotSize,
        double openPrice, double? stopLoss, double? takeProfit, double bid, double ask, string positionType)
    {
        SetPosition(ticket, symbol, symbolId, lotSize, openPrice, positionType, stopLoss, takeProfit, bid, ask);
        // The mode is set after the fields, so the re-announced flags and title already see the
        // stored ticket.
        OrderMode = OrderMode.ModifyPosition;
    }

    public void SetPendingOrderForModify(TicketId ticket, string symbol, SymbolId symbolId, string orderType, double lotSize,
        double price, double? stopLoss, double? takeProfit, string? comment, double bid, double ask)
    {
        // Stored before SetSymbol so OnSelectedSymbolChanged leaves the order's volume alone.
        _pendingTicket = ticket;
        IsSymbolPickerEnabled = false;
        SetSymbol(symbol, symbolId, bid, ask);
        // The order type is matched case-insensitively against the display strings; anything else
        // shows as Buy Limit.
        SelectedPendingType = PendingTypes.FirstOrDefault(t => t.Equals(orderType, StringComparison.OrdinalIgnoreCase)) ?? PendingTypes[0];
        Volume = (decimal)lotSize;
        PendingPrice = (decimal)price;
        // A missing or non-positive level shows as an empty field, which Levels later turns into
        // null.
        StopLoss = stopLoss is > 0 ? (decimal)stopLoss.Value : null;
        TakeProfit = takeProfit is > 0 ? (decimal)takeProfit.Value : null;
        Comment = comment;
        OrderMode = OrderMode.ModifyPendingOrder;
    }

    private void SetPosition(TicketId ticket, string symbol, SymbolId symbolId, double lotSize, double openPrice, string type,
        double? stopLoss, double? takeProfit, double bid, double ask)
    {
        // The ticket and original volume are stored before SetSymbol, so the minimum-volume bump
        // is skipped and the title can show the ticket.
        _positionTicket = ticket;
        _originalVolume = lotSize;
        IsSymbolPickerEnabled = false;
        SetSymbol(symbol, symbolId, bid, ask);
        Volume = (decimal)lotSize;
        OpenPrice = openPrice;
        PositionType = type;
        StopLoss = stopLoss is > 0 ? (decimal)stopLoss.Value : null;
        TakeProfit = takeProfit is > 0 ? (decimal)takeProfit.Value : null;
    }

    partial void OnOrderModeChanged(OrderMode value)
    {
        // Only a switch into a new pending order seeds the price. For example, an empty or 0 field
        // with ask 1.23456 becomes 1.23456, while an entered price or a missing ask leaves the
        // field as it is.
        if (value == OrderMode.PendingOrder && PendingPrice is null or 0 && Ask > 0)
            PendingPrice = (decimal)Ask;
    }

    #region Requests

    [RelayCommand] private Task Buy() => SendMarketOrderAsync(EnSideType.Buy);
    [RelayCommand] private Task Sell() => SendMarketOrderAsync(EnSideType.Sell);
    /// <summary>
    /// A missing pending price becomes 0, which PlacePendingOrderAsync refuses with a status
    /// message.
    /// </summary>
    [RelayCommand] private Task PlaceOrder() => PlacePendingOrderAsync(ParsePendingType(SelectedPendingType), (double)(PendingPrice ?? 0));
    [RelayCommand] private Task ClosePosition() => ClosePositionAsync();
    /// <summary>
    /// One Modify command serves both edit modes; the current mode picks the request.
    /// </summary>
    [RelayCommand] private Task Modify() => IsModifyPendingMode ? ModifyPendingOrderAsync() : ModifyPositionAsync();

    /// <summary>A price ladder chevron: buy or sell at the row's price, as a limit or stop order from where the price is.</summary>
    public Task PlaceOrderAtPriceAsync(bool isBuy, double price)
    {
        // A buy below the ask is a Buy Limit, and at or above it a Buy Stop. A sell above the bid
        // is a Sell Limit, and at or below it a Sell Stop. Example: with bid 1.1000 and ask
        // 1.1002, a buy at 1.0990 is a Buy Limit and a sell at 1.0990 is a Sell Stop.
        var type = isBuy
            ? price < Ask ? EnPendingType.BuyLimit : EnPendingType.BuyStop
            : price > Bid ? EnPendingType.SellLimit : EnPendingType.SellStop;
        return PlacePendingOrderAsync(type, price);
    }

    private async Task SendMarketOrderAsync(EnSideType side)
    {
        var label = side == EnSideType.Buy ? "Buy" : "Sell";
        var volume = (double)(Volume ?? 0);
        // Either refusal returns before RunAsync, so IsBusy and the status line aren't touched.
        if (await VolumeGuard.IsInvalidAsync(SymbolId, volume, label, true, SymbolName)) return;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId,
                side == EnSideType.Buy ? TradeOperation.OpenBuy : TradeOperation.OpenSell, volume, SymbolName))
            return;
        await RunAsync(label, async client =>
        {
            var response = await client.Trading.CreateNewOrderAsync(new NewMarketOrderRequest
            {
                AccountId = SessionContextManager.Instance.AccountId,
                SymbolId = SymbolId,
                Side = side,
                Amount = volume,
                Comment = Comment
            });
            // A response without data counts as a refusal, since the fill price and position id
            // are needed below.
            if (response?.Success != true || response.Data == null)
                return response?.Message ?? $"{label} rejected";

            Journal.Add(JournalSource.TradePanel, $"✅ {label} {volume:0.##} {SymbolName} at {response.Data.Price.ToString($"F{Digits}")} (#{response.Data.Id})");
            SoundService.Instance.PlaySound(SoundType.PositionOpen);
            // SL/TP aren't part of the market order; they are attached by a second request once
            // the position id is known.
            var (sl, tp) = Levels();
            if (sl != null || tp != null)
            {
                // A failed attach is only a warning: the position is already open, so the body
                // still returns null and the window closes.
                var sltp = await client.Trading.CreateSLTPOrderAsync(response.Data.Id, volume, sl, tp);
                if (sltp?.Success != true)
                    ToastService.Instance.ShowWarning(sltp?.Message ?? "SL/TP not set", $"{label} #{response.Data.Id}");
            }
            return null;
        });
    }

    private async Task PlacePendingOrderAsync(EnPendingType type, double price)
    {
        var label = PendingOrderViewModel.TypeText(type);
        var volume = (double)(Volume ?? 0);
        // Checked before the volume guard, so a missing price gives a plain status message and
        // sends nothing.
        if (price <= 0)
        {
            StatusMessage = "Enter the order price";
            return;
        }
        if (await VolumeGuard.IsInvalidAsync(SymbolId, volume, label, true, SymbolName)) return;
        var isBuy = type is EnPendingType.BuyLimit or EnPendingType.BuyStop;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId,
                isBuy ? TradeOperation.CreatePendingBuy : TradeOperation.CreatePendingSell, volume, SymbolName))
            return;
        await RunAsync(label, async client =>
        {
            var (sl, tp) = Levels();
            // Here SL/TP travel in the same request as the pending order, unlike the market path.
            var response = await client.Trading.CreatePendingOrderAsync(SymbolId, type, volume, price, sl, tp, Comment);
            if (response?.Success != true)
                return response?.Message ?? $"{label} rejected";
            Journal.Add(JournalSource.TradePanel, $"✅ {label} {volume:0.##} {SymbolName} at {price.ToString($"F{Digits}")} placed (#{response.Data?.Id})");
            SoundService.Instance.PlaySound(SoundType.Success);
            return null;
        });
    }

    private async Task ModifyPendingOrderAsync()
    {
        var volume = (double)(Volume ?? 0);
        var price = (double)(PendingPrice ?? 0);
        if (await VolumeGuard.IsInvalidAsync(SymbolId, volume, "Modify Pending", true, SymbolName)) return;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, TradeOperation.ModifyPending, volume, SymbolName))
            return;
        await RunAsync("Modify Pending", async client =>
        {
            var (sl, tp) = Levels();
            var response = await client.Trading.UpdatePendingOrderAsync(_pendingTicket, price, volume, sl, tp, Comment ?? string.Empty);
            if (response?.Success != true)
                return response?.Message ?? "Modify rejected";
            Journal.Add(JournalSource.TradePanel, $"✅ Pending order #{_pendingTicket} modified: {volume:0.##} at {price.ToString($"F{Digits}")}");
            SoundService.Instance.PlaySound(SoundType.Success);
            // Asks the trade panel to reload so the changed order shows there.
            PositionLineService.Instance.RequestTradePanelRefresh();
            return null;
        });
    }

    /// <summary>Sets, changes or removes the SL/TP of the position through its one SL/TP order.</summary>
    private async Task ModifyPositionAsync()
    {
        // Volume 0 is passed because an SL/TP change sends no volume, and no VolumeGuard runs for
        // this request.
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, TradeOperation.ModifySLTP, 0, SymbolName))
            return;
        await RunAsync("Modify SL/TP", async client =>
        {
            var (sl, tp) = Levels();
            // The position's SL/TP order is fetched from the server on each request, and only the
            // first order matching the ticket is used.
            var existing = (await client.Trading.GetAllSLTPOrdersAsync())?.Data?.FirstOrDefault(o => o.PositionId == _positionTicket);
            bool ok;
            string? message;
            // Both levels empty means removal: the order is deleted, or, when there is none,
            // nothing is sent and the window closes as a success.
            if (sl == null && tp == null)
            {
                if (existing == null) return null;
                var deleted = await client.Trading.DeleteSLTPOrderAsync(existing.Id);
                (ok, message) = (deleted?.Success == true, deleted?.Message);
            }
            else if (existing != null)
            {
                // The existing order keeps its amount; only the levels change.
                var updated = await client.Trading.UpdateSLTPOrderAsync(existing.Id, existing.Amount, sl, tp);
                (ok, message) = (updated?.Success == true, updated?.Message);
            }
            else
            {
                // With no order yet, one is created for the volume the window opened with.
                var created = await client.Trading.CreateSLTPOrderAsync(_positionTicket, _originalVolume, sl, tp);
                (ok, message) = (created?.Success == true, created?.Message);
            }
            if (!ok)
                return message ?? "SL/TP change rejected";
            Journal.Add(JournalSource.TradePanel, $"✅ SL/TP of #{_positionTicket} set: SL {Text(sl)} TP {Text(tp)}");
            // An emptied leg leaves the row as Clear Stop Loss / Clear Take Profit do: the panel copies only positive levels.
            if (App.Services?.GetService<TradePanelViewModel>()?.Positions.FirstOrDefault(p => p.Ticket == _positionTicket) is { } row)
            {
                if (sl == null) (row.StopLoss, row.StopLossValue, row.StopLossDisplay) = (0, 0, "-");
                if (tp == null) row.HasTakeProfit = false;
            }
            SoundService.Instance.PlaySound(SoundType.Success);
            PositionLineService.Instance.RequestTradePanelRefresh();
            return null;
        });
    }

    /// <summary>Closes the window's volume of the position: all of it, or part.</summary>
    private async Task ClosePositionAsync()
    {
        var volume = (double)(Volume ?? 0);
        // A close is partial only for a positive volume below the original by more than 1e-9,
        // which absorbs decimal-to-double rounding. Example: 0.3 of 1.0 is partial, while 0, 1.0
        // or 1.5 each close the whole 1.0.
        var partial = volume > 0 && volume < _originalVolume - 1e-9;
        if (!partial) volume = _originalVolume;
        var label = partial ? "Partial Close" : "Close Position";
        // A full close sends the position's own volume and skips the volume guard.
        if (partial && await VolumeGuard.IsInvalidAsync(SymbolId, volume, label, true, SymbolName)) return;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId,
                partial ? TradeOperation.PartialClose : TradeOperation.Close, volume, SymbolName))
            return;
        await RunAsync(label, async client =>
        {
            var response = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest
            {
                AccountId = SessionContextManager.Instance.AccountId,
                PositionId = _positionTicket,
                Amount = volume,
                Comment = Comment
            });
            if (response?.Success != true)
                return response?.Message ?? $"{label} rejected";
            // Recorded only after the server accepted the close, so the registry marks this ticket
            // as closed from the client.
            CloseReasonRegistry.RecordClientClose(_positionTicket.Value);
            Journal.Add(JournalSource.TradePanel, $"✅ {label}: {volume:0.##} of {SymbolName} #{_positionTicket} closed");
            SoundService.Instance.PlaySound(SoundType.PositionClose);
            PositionLineService.Instance.RequestTradePanelRefresh();
            return null;
        });
    }

    /// <summary>Runs one request: null from the body is success (the window closes), else the refusal is shown.</summary>
    private async Task RunAsync(string label, Func<BriveTra.Client.TradeClient.BriveTraClient, Task<string?>> body)
    {
        var client = BriveTraClientService.Instance.Client;
        // A request made while another runs is dropped, as is any request with no client; nothing
        // is shown in either case.
        if (client == null || IsBusy) return;
        IsBusy = true;
        StatusMessage = null;
        try
        {
            var error = await body(client);
            if (error == null)
            {
                // On success the status line stays cleared and the window is asked to close.
                CloseRequested?.Invoke();
                return;
            }
            StatusMessage = error;
            Journal.Add(JournalSource.Error, $"❌ {label} {SymbolName}: {error}");
            SoundService.Instance.PlaySound(SoundType.Error);
            ToastService.Instance.ShowError(error, $"{label} {SymbolName}");
        }
        catch (Exception ex)
        {
            // Exceptions are reported through TradeOperationGuard rather than the status line, and
            // IsBusy is released in finally either way.
            TradeOperationGuard.ReportException(label, true, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only positive values count as levels. An empty field or 0 becomes null, and
    /// ModifyPositionAsync treats two nulls as removal.
    /// </summary>
    private (double? StopLoss, double? TakeProfit) Levels()
        => (StopLoss is > 0 ? (double)StopLoss.Value : null, TakeProfit is > 0 ? (double)TakeProfit.Value : null);

    private string Text(double? level) => level?.ToString($"F{Digits}") ?? "-";

    /// <summary>
    /// The default arm also covers "Buy Limit" itself.
    /// </summary>
    private static EnPendingType ParsePendingType(string text) => text switch
    {
        "Sell Limit" => EnPendingType.SellLimit,
        "Buy Stop" => EnPendingType.BuyStop,
        "Sell Stop" => EnPendingType.SellStop,
        _ => EnPendingType.BuyLimit
    };

    #endregion

    #region Live prices and the price ladder

    private void Subscribe(SymbolId symbolId)
    {
        // The old subscription is disposed first, even when the new one can't start, so ticks of
        // the previous symbol stop reaching this window.
        _ticks?.Dispose();
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !symbolId.IsValid) return;
        _ticks = new MarketDataSubscription(client, symbolId, OnTick);
    }

    private void OnTick(MarketTickQuote tick)
    {
        // Ticks arrive on the client's thread; the bound prices and ladder rows are changed only
        // on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            Bid = tick.Bid;
            Ask = tick.Ask;
            UpdateDomRows();
        });
    }

    private double LadderStep
    {
        get
        {
            // Example: a tick size of 0.00001 gives a ladder step of 0.0001, ten ticks per row.
            // Without a tick size, 5 digits give the same step.
            var tick = SelectedSymbol?.TickSize is > 0 ? SelectedSymbol.TickSize : Math.Pow(10, -Digits);
            return tick * 10;
        }
    }

    private void BuildDomRows()
    {
        // The rows are recreated only here, on a symbol or quote set; each tick re-prices the
        // existing rows in UpdateDomRows.
        DomRows.Clear();
        var askBrush = new SolidColorBrush(Color.Parse("#1AE53935"));
        var bidBrush = new SolidColorBrush(Color.Parse("#1A1E88E5"));
        // Top to bottom: 5 ask-side rows, the spread row at index 5, then 5 bid-side rows.
        for (var i = DomLevelsPerSide; i >= 1; i--)
            DomRows.Add(new DomLevelRow { IsLevelRow = true, RowBackground = askBrush });
        DomRows.Add(new DomLevelRow { IsLevelRow = false });
        for (var i = 1; i <= DomLevelsPerSide; i++)
            DomRows.Add(new DomLevelRow { IsLevelRow = true, RowBackground = bidBrush });
        UpdateDomRows();
    }

    private void UpdateDomRows()
    {
        // Waits until the ladder is complete and both sides of the quote are known, so no row is
        // priced from 0.
        if (DomRows.Count != DomLevelsPerSide * 2 + 1 || Bid <= 0 || Ask <= 0) return;
        var step = LadderStep;
        for (var i = 0; i < DomLevelsPerSide; i++)
        {
            var up = DomRows[i];
            // Row i above the spread sits (5 − i) steps over the ask, so the farthest row is on
            // top. Example: with ask 1.10020 and step 0.0001, row 0 is 1.10070 and row 4 is
            // 1.10030.
            up.Price = Math.Round(Ask + (DomLevelsPerSide - i) * step, Digits);
            up.PriceText = up.Price.ToString($"F{Digits}", CultureInfo.InvariantCulture);
            var down = DomRows[DomLevelsPerSide + 1 + i];
            // Row 6 + i sits (i + 1) steps under the bid, nearest first. The invariant culture
            // keeps a decimal point whatever the user's locale.
            down.Price = Math.Round(Bid - (i + 1) * step, Digits);
            down.PriceText = down.Price.ToString($"F{Digits}", CultureInfo.InvariantCulture);
        }
        // The middle row shows the live quote as text, or "-" for a side that is not above 0.
        var spread = DomRows[DomLevelsPerSide];
        spread.LiveBidText = BidText;
        spread.LiveAskText = AskText;
    }

    #endregion

    public void Dispose()
    {
        // Stops tick delivery to this window; clearing the field lets a later Subscribe start
        // fresh.
        _ticks?.Dispose();
        _ticks = null;
    }

    /// <summary>Live ticks of one symbol from the client, until disposed.</summary>
    private sealed class MarketDataSubscription : IDisposable
    {
        private readonly BriveTra.Client.TradeClient.BriveTraClient _client;
        private readonly SymbolId _symbolId;
        private readonly Action<MarketTickQuote> _onTick;

        public MarketDataSubscription(BriveTra.Client.TradeClient.BriveTraClient client, SymbolId symbolId, Action<MarketTickQuote> onTick)
        {
            _client = client;
            _symbolId = symbolId;
            _onTick = onTick;
            // The handler is attached before the symbol subscription, so ticks that follow the
            // subscription already have a receiver.
            client.MarketData.TickReceived += OnTick;
            client.MarketData.SubscribeToSymbol(symbolId);
        }

        private void OnTick(object? sender, MarketTickQuote tick)
        {
            // The client event carries ticks of every subscribed symbol; only this symbol's ticks
            // with both sides positive pass.
            if (tick.SymbolId == _symbolId && tick.Bid > 0 && tick.Ask > 0)
                _onTick(tick);
        }

        /// <summary>
        /// Only the handler is detached; the client's subscription to the symbol is left as it is.
        /// </summary>
        public void Dispose() => _client.MarketData.TickReceived -= OnTick;
    }
}
