/*
 * Keeps, per symbol, the chart overlay lines (entry, stop loss, take profit) and trade markers
 * built from the trading client, and sends line drags back to the server. Notifications are
 * debounced into RefreshAsync, which builds fresh dictionaries one rebuild at a time and swaps
 * them in under _gate, so readers always copy a complete snapshot. Open and close notifications
 * patch the markers and lines between rebuilds. Closed trades come from the account history,
 * loaded once per account. ModifyFromChartAsync sends the dragged price as an SL/TP or
 * pending-order update, then rebuilds and asks the trade panel to reload.
 */
using System.Globalization;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Services;

/// <summary>
/// Bridges the trade panel and the charts: the panel notifies it when positions, pending orders or SL/TP orders
/// change and when trades open or close; each chart reads the lines and trade markers of its symbol.
/// </summary>
public sealed class PositionLineService
{
    public static PositionLineService Instance { get; } = new();

    /// <summary>Notifications closer together than this make one rebuild.</summary>
    private const int DebounceMs = 150;
    /// <summary>How far back the closed trades of the account history are marked.</summary>
    private static readonly TimeSpan HistoryLookBack = TimeSpan.FromDays(30);

    private const string BuyColor = "#2196F3";
    private const string SellColor = "#EF5350";
    private const string TakeProfitColor = "#26A69A";
    private const string StopLossColor = "#EF5350";

    /// <summary>
    /// Guards the line, marker and history dictionaries; it is held only for in-memory work, never
    /// across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets one RefreshAsync run at a time, so two rebuilds cannot interleave their swaps; a second
    /// caller waits for its turn rather than being skipped.
    /// </summary>
    private readonly SemaphoreSlim _rebuildGate = new(1, 1);
    /// <summary>
    /// Replaced whole by each rebuild; between rebuilds only NotifyTradeClosedForHistory edits it,
    /// by removing one ticket's lines. Symbol keys ignore case.
    /// </summary>
    private Dictionary<string, List<PositionOverlayLine>> _lines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<TradeHistoryItem>> _closedTrades = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entry markers of open positions by ticket; each rebuild replaces it with the server's
    /// positions, and open/close notifications patch it in between.
    /// </summary>
    private Dictionary<TicketId, (string Symbol, TradeHistoryItem Item)> _openTrades = new();
    /// <summary>
    /// The account whose history currently fills _closedTrades; a different signed-in account makes
    /// the next rebuild reload it.
    /// </summary>
    private AccountId? _historyAccount;
    /// <summary>
    /// Token source of the debounce delay now waiting; each ScheduleRefresh swaps in a new one and
    /// cancels this one.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>Asks the trade panel to reload its rows (e.g. after a chart changed an order).</summary>
    public event Action? OnTradePanelRefreshRequested;

    /// <summary>Raised with a symbol name when that symbol's lines or markers changed.</summary>
    public event Action<string>? LinesChanged;

    public IReadOnlyList<PositionOverlayLine> GetLines(string symbolName)
    {
        // Returns a copy, so a caller can iterate while a rebuild or a close notification changes
        // the stored list; an unknown symbol gives an empty array.
        lock (_gate) return _lines.TryGetValue(symbolName, out var lines) ? lines.ToList() : Array.Empty<PositionOverlayLine>();
    }

    /// <summary>The symbol's trade markers: closed trades of the account history and the open positions' entries.</summary>
    public IReadOnlyList<TradeHistoryItem> GetTradeHistory(string symbolName)
    {
        lock (_gate)
        {
            // Closed markers are copied first, then the open ones whose symbol matches ignoring
            // case are appended.
            var items = _closedTrades.TryGetValue(symbolName, out var closed) ? closed.ToList() : new List<TradeHistoryItem>();
            items.AddRange(_openTrades.Values.Where(t => string.Equals(t.Symbol, symbolName, StringComparison.OrdinalIgnoreCase)).Select(t => t.Item));
            return items;
        }
    }

    /// <summary>
    /// The Notify methods are debounced; the Force methods start a rebuild at once without awaiting
    /// it, though it still waits behind a running rebuild and leaves any pending debounced one
    /// scheduled.
    /// </summary>
    public void NotifyPositionsUpdated() => ScheduleRefresh();
    public void NotifyPendingOrdersUpdated() => ScheduleRefresh();
    public void ForcePositionsUpdatedImmediate() => _ = RefreshAsync();
    public void ForceSLTPOrdersUpdatedImmediate() => _ = RefreshAsync();

    /// <summary>
    /// Shows the entry marker right away, stamped with the current UTC time, instead of waiting for
    /// a rebuild; a repeated ticket overwrites the earlier marker. The next rebuild replaces it
    /// with the server's position data.
    /// </summary>
    public void NotifyTradeOpenedForHistory(string symbolName, double openPrice, bool isBuy, double amount, TicketId ticket)
    {
        lock (_gate)
            _openTrades[ticket] = (symbolName, new TradeHistoryItem { OpenTime = DateTime.UtcNow, IsOpenPosition = true, IsBuy = isBuy, OpenPrice = openPrice });
        LinesChanged?.Invoke(symbolName);
    }

    /// <summary>The position's entry marker becomes a closed trade, and only its lines go from the chart.</summary>
    public void NotifyTradeClosedForHistory(string symbolName, double closePrice, bool isBuy, TicketId ticket)
    {
        lock (_gate)
        {
            // Only a ticket known as open becomes a closed marker, keeping its open time and
            // price; for an unknown ticket no marker is added, but its lines are still removed
            // below.
            if (_openTrades.Remove(ticket, out var open))
            {
                if (!_closedTrades.TryGetValue(symbolName, out var closed)) _closedTrades[symbolName] = closed = new();
                closed.Add(new TradeHistoryItem
                {
                    OpenTime = open.Item.OpenTime, OpenPrice = open.Item.OpenPrice, IsBuy = isBuy,
                    CloseTime = DateTime.UtcNow, ClosePrice = closePrice
                });
            }
            // Edits the current list in place; safe for readers because GetLines hands out copies.
            // Lines of other tickets on the symbol stay.
            if (_lines.TryGetValue(symbolName, out var lines)) lines.RemoveAll(l => l.Ticket == ticket);
        }
        LinesChanged?.Invoke(symbolName);
    }

    public void RequestTradePanelRefresh() => OnTradePanelRefreshRequested?.Invoke();

    /// <summary>
    /// Rebuilds every symbol's lines from the client's positions, pending orders and SL/TP orders (and the account's
    /// closed trades once per account), then raises LinesChanged for each symbol that had or has lines or markers.
    /// </summary>
    public async Task RefreshAsync()
    {
        // With a null or signed-out client, lines and openTrades stay empty, so the swap below
        // clears every line and open marker and notifies each symbol that had them; closed trades
        // are kept.
        var client = BriveTraClientService.Instance.Client;
        await _rebuildGate.WaitAsync();
        try
        {
            var lines = new Dictionary<string, List<PositionOverlayLine>>(StringComparer.OrdinalIgnoreCase);
            var openTrades = new Dictionary<TicketId, (string, TradeHistoryItem)>();
            if (client is { IsAuthenticated: true })
            {
                // A failure here throws into the catch below, so the whole rebuild is dropped and
                // the old lines remain.
                await LoadClosedTradesAsync(client);
                var positions = client.Trading.GetCachedPositions().Where(p => p.Status == EnPositionStatus.Open && p.Amount > 0).ToList();
                // A response without Data gives an empty list rather than a failure.
                var pending = (await client.Trading.GetAllPendingOrdersAsync()).Data?.ToList() ?? new();
                var sltp = (await client.Trading.GetAllSLTPOrdersAsync()).Data?.ToList() ?? new();

                foreach (var p in positions)
                {
                    // The name falls back from the position's own name to the cached symbol's
                    // name, and then to an empty string, which becomes a key like any other.
                    var symbol = p.SymbolName ?? client.MarketData.GetCachedSymbol(p.SymbolId)?.Name ?? string.Empty;
                    var list = LinesOf(lines, symbol);
                    bool isBuy = p.Side == EnSideType.Buy;
                    list.Add(new PositionOverlayLine
                    {
                        Ticket = p.Id, LineType = PositionOverlayLineType.EntryPrice, Price = p.OpenPrice, IsBuy = isBuy,
                        ColorHex = isBuy ? BuyColor : SellColor, Label = $"{(isBuy ? "BUY" : "SELL")} {Volume(p.Amount)} #{p.Id}"
                    });
                    // Without SL/TP orders, the position's own stop loss and take profit are
                    // drawn. Otherwise each order draws its own pair, and an order covering less
                    // than the position is partial: a 1.0 position with a 0.4 order gives lines
                    // labelled "SL 0.4" and "TP 0.4", while a 1.0 order gives plain "SL" and "TP".
                    var orders = sltp.Where(o => o.PositionId == p.Id).ToList();
                    if (orders.Count == 0)
                        AddTpSl(list, p.Id, isBuy, false, p.StopLoss, p.TakeProfit, null);
                    foreach (var o in orders)
                    {
                        // The 1e-9 tolerance keeps floating-point noise from marking a full-size
                        // order as partial.
                        bool partial = o.Amount < p.Amount - 1e-9;
                        AddTpSl(list, p.Id, isBuy, false, o.StopLoss, o.TakeProfit, partial ? o.Amount : null);
                    }
                    // The marker's time comes from the position and is normalised to UTC,
                    // replacing any time stamped by NotifyTradeOpenedForHistory.
                    openTrades[p.Id] = (symbol, new TradeHistoryItem { OpenTime = ToUtc(p.DateTime), IsOpenPosition = true, IsBuy = isBuy, OpenPrice = p.OpenPrice });
                }

                foreach (var o in pending)
                {
                    var symbol = o.SymbolName ?? client.MarketData.GetCachedSymbol(o.SymbolId)?.Name ?? string.Empty;
                    var list = LinesOf(lines, symbol);
                    // BuyLimit and BuyStop count as buys; any other pending type is drawn as a
                    // sell.
                    bool isBuy = o.Type is EnPendingType.BuyLimit or EnPendingType.BuyStop;
                    list.Add(new PositionOverlayLine
                    {
                        Ticket = o.Id, LineType = PositionOverlayLineType.EntryPrice, Price = o.Price, IsBuy = isBuy, IsPendingOrder = true,
                        ColorHex = isBuy ? BuyColor : SellColor, Label = $"{PendingName(o.Type)} {Volume(o.Amount)} #{o.Id}"
                    });
                    // A pending order's own SL/TP is never partial.
                    AddTpSl(list, o.Id, isBuy, true, o.StopLoss, o.TakeProfit, null);
                }
            }

            HashSet<string> changed;
            lock (_gate)
            {
                // Symbols from both the old and the new snapshots are included, so a symbol whose
                // lines or markers have all gone is notified too and can clear them.
                changed = new HashSet<string>(_lines.Keys.Concat(lines.Keys).Concat(_openTrades.Values.Select(t => t.Symbol))
                    .Concat(openTrades.Values.Select(t => t.Item1)), StringComparer.OrdinalIgnoreCase);
                _lines = lines;
                _openTrades = openTrades;
            }
            // Events are raised outside the lock, so a handler can call GetLines or
            // GetTradeHistory right away.
            foreach (var symbol in changed) LinesChanged?.Invoke(symbol);
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Error, $"Chart lines could not be refreshed: {ex.Message}");
        }
        finally
        {
            // Released in finally, so a failed rebuild never blocks the later ones.
            _rebuildGate.Release();
        }
    }

    /// <summary>
    /// A TP/SL line dragged on a chart: an open position's SL/TP order is updated (created if it has none); a pending
    /// order is updated with its new entry, stop loss or take profit. The lines and the trade panel then reload.
    /// </summary>
    public async Task ModifyFromChartAsync(TicketId ticket, PositionOverlayLineType lineType, double price)
    {
        var client = BriveTraClientService.Instance.Client;
        // A null client or a line of type None does nothing, not even a refresh.
        if (client == null || lineType == PositionOverlayLineType.None) return;
        try
        {
            var position = client.Trading.GetCachedPositions().FirstOrDefault(p => p.Id == ticket);
            if (position != null)
            {
                // An open position's entry line cannot be moved; the method returns without
                // refreshing.
                if (lineType == PositionOverlayLineType.EntryPrice) return;
                // Rounds to the symbol's digits before anything is sent or logged.
                price = Round(client, position.SymbolId, price);
                var orders = (await client.Trading.GetAllSLTPOrdersAsync()).Data?.Where(o => o.PositionId == ticket).ToList() ?? new();
                // Prefers an order covering the whole position, otherwise the first partial one. A
                // 1.0 position with orders of 0.3 and 1.0 updates the 1.0 order; with only the 0.3
                // order, only that order's values change.
                var order = orders.FirstOrDefault(o => o.Amount >= position.Amount - 1e-9) ?? orders.FirstOrDefault();
                // The side that was not dragged keeps its current value, so moving the stop loss
                // leaves the take profit as it was.
                double? stopLoss = order != null ? order.StopLoss : position.StopLoss;
                double? takeProfit = order != null ? order.TakeProfit : position.TakeProfit;
                if (lineType == PositionOverlayLineType.StopLoss) stopLoss = price;
                else takeProfit = price;
                // An update keeps the order's own amount; a newly created order covers the whole
                // position.
                var response = order != null
                    ? await client.Trading.UpdateSLTPOrderAsync(order.Id, order.Amount, stopLoss, takeProfit)
                    : await client.Trading.CreateSLTPOrderAsync(ticket, position.Amount, stopLoss, takeProfit);
                Journal.Add(JournalSource.TradePanel, response.Success
                    ? $"✅ {(lineType == PositionOverlayLineType.StopLoss ? "Stop Loss" : "Take Profit")} of #{ticket} moved to {price.ToString(CultureInfo.InvariantCulture)} from the chart"
                    : $"❌ SL/TP of #{ticket} not changed from the chart: {response.Message}");
            }
            else if ((await client.Trading.GetAllPendingOrdersAsync()).Data?.FirstOrDefault(o => o.Id == ticket) is { } order)
            {
                price = Round(client, order.SymbolId, price);
                // Only the dragged value is replaced; the default arm is TakeProfit, and its cast
                // gives the tuple a nullable third member.
                var (entry, stopLoss, takeProfit) = lineType switch
                {
                    PositionOverlayLineType.EntryPrice => (price, order.StopLoss, order.TakeProfit),
                    PositionOverlayLineType.StopLoss => (order.Price, price, order.TakeProfit),
                    _ => (order.Price, order.StopLoss, (double?)price)
                };
                var response = await client.Trading.UpdatePendingOrderAsync(order.Id, entry, order.Amount, stopLoss, takeProfit, order.Comment ?? string.Empty);
                Journal.Add(JournalSource.TradePanel, response.Success
                    ? $"✅ Pending order #{ticket} modified from the chart: price {entry.ToString(CultureInfo.InvariantCulture)}, SL {stopLoss?.ToString(CultureInfo.InvariantCulture) ?? "-"}, TP {takeProfit?.ToString(CultureInfo.InvariantCulture) ?? "-"}"
                    : $"❌ Pending order #{ticket} not modified from the chart: {response.Message}");
            }

            // Runs after either branch, even when the server refused the change, so the chart
            // snaps back to the server's values; it is skipped when an exception is thrown.
            await RefreshAsync();
            RequestTradePanelRefresh();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"Error changing #{ticket} from the chart: {ex.Message}");
        }
    }

    private void ScheduleRefresh()
    {
        var cts = new CancellationTokenSource();
        // Swaps in the new token atomically and cancels the previous delay. Three notifications 50
        // ms apart cancel the first two delays and give one rebuild 150 ms after the last.
        Interlocked.Exchange(ref _debounce, cts)?.Cancel();
        _ = Task.Delay(DebounceMs, cts.Token).ContinueWith(t => { if (!t.IsCanceled) _ = RefreshAsync(); }, TaskScheduler.Default);
    }

    /// <summary>The closed trades of the last days, read once for each account.</summary>
    private async Task LoadClosedTradesAsync(BriveTraClient client)
    {
        var account = client.Session.AccountId;
        // A null account or one already loaded skips the reload, so history is fetched once per
        // account, not on every rebuild.
        if (account == null || account == _historyAccount) return;
        var now = DateTime.UtcNow;
        // The window runs from the look-back start to a day past now.
        var history = await client.Account.GetAccountHistoryAsync(now - HistoryLookBack, now.AddDays(1));
        lock (_gate)
        {
            // Cleared before refilling, so closed markers added by notifications for the earlier
            // account go away.
            _closedTrades.Clear();
            // Only close entries that carry a symbol name become markers.
            foreach (var h in history.Where(h => h.Type == EnHistoryType.Close && !string.IsNullOrEmpty(h.SymbolName)))
            {
                if (!_closedTrades.TryGetValue(h.SymbolName!, out var list)) _closedTrades[h.SymbolName!] = list = new();
                list.Add(new TradeHistoryItem
                {
                    OpenTime = ToUtc(h.OpenTime ?? h.OpenPositionTime ?? h.DateTime), OpenPrice = h.OpenPrice ?? 0,
                    CloseTime = ToUtc(h.DateTime), ClosePrice = h.ClosePrice ?? 0, IsBuy = h.Side == EnSideType.Buy
                });
            }
            // Set only after a successful load, so when the history call throws, the next rebuild
            // tries again.
            _historyAccount = account;
        }
    }

    private static List<PositionOverlayLine> LinesOf(Dictionary<string, List<PositionOverlayLine>> lines, string symbol)
    {
        // Gets the symbol's list, creating and storing it on first use.
        if (!lines.TryGetValue(symbol, out var list)) lines[symbol] = list = new();
        return list;
    }

    /// <summary>The SL and TP lines of one order; a partial one (its volume given) is labelled with it.</summary>
    private static void AddTpSl(List<PositionOverlayLine> list, TicketId ticket, bool isBuy, bool pending, double? stopLoss, double? takeProfit, double? partialVolume)
    {
        // A null, zero or negative stop loss or take profit draws no line.
        if (stopLoss is > 0)
            list.Add(new PositionOverlayLine
            {
                Ticket = ticket, LineType = PositionOverlayLineType.StopLoss, Price = stopLoss.Value, IsBuy = isBuy, IsPendingOrder = pending,
                ColorHex = StopLossColor, IsPartial = partialVolume != null, Label = partialVolume is { } v ? $"SL {Volume(v)}" : "SL"
            });
        if (takeProfit is > 0)
            list.Add(new PositionOverlayLine
            {
                Ticket = ticket, LineType = PositionOverlayLineType.TakeProfit, Price = takeProfit.Value, IsBuy = isBuy, IsPendingOrder = pending,
                ColorHex = TakeProfitColor, IsPartial = partialVolume != null, Label = partialVolume is { } v ? $"TP {Volume(v)}" : "TP"
            });
    }

    /// <summary>
    /// Any type not matched above is named "SELL STOP".
    /// </summary>
    private static string PendingName(EnPendingType type) => type switch
    {
        EnPendingType.BuyLimit => "BUY LIMIT",
        EnPendingType.BuyStop => "BUY STOP",
        EnPendingType.SellLimit => "SELL LIMIT",
        _ => "SELL STOP"
    };

    /// <summary>
    /// Up to two decimals with no trailing zeros, always with a dot: 2 gives "2" and 1.25 gives
    /// "1.25".
    /// </summary>
    private static string Volume(double amount) => amount.ToString("0.##", CultureInfo.InvariantCulture);

    private static double Round(BriveTraClient client, SymbolId symbolId, double price)
        => client.MarketData.GetCachedSymbol(symbolId)?.Digits is int digits ? Math.Round(price, digits) : price;

    private static DateTime ToUtc(DateTime time)
        => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
}
