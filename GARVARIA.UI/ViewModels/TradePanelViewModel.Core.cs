/*
 * Holds the trade panel's positions, pending orders and server SL/TP orders, its account footer
 * figures and the commands of its context menus. The loaders fetch from the client's Trading API,
 * throw when a reply is not a success, and rebuild the collections on the UI thread. The Refresh
 * wrappers catch those failures and write them to the journal. After positions or SL/TP orders
 * load, each SL/TP order's levels are copied onto its position row. Client event handlers follow
 * the current client instance: they move on each account change and are removed in Dispose.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels;

/// <summary>The trade panel's model: open positions, pending orders, the account footer.</summary>
public partial class TradePanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The total profit's colors. TotalProfitColor picks ColorProfit for zero as well as for gains.
    /// </summary>
    public static readonly IBrush ColorProfit = new SolidColorBrush(Color.Parse("#1E88E5"));
    public static readonly IBrush ColorLoss = new SolidColorBrush(Color.Parse("#E53935"));

    private const int RetryDelayMs = 1000;
    private const int STOP_OUT_CONFIRM_MS = 300;
    private const int STOP_OUT_CASCADE_POLL_MS = 100;

    [ObservableProperty] private TerminalTab _activeTab = TerminalTab.Trade;
    [ObservableProperty] private bool _isMarginCallWarning;

    /// <summary>
    /// Backing fields of the footer properties, which raise change notifications only when a value
    /// differs.
    /// </summary>
    private double _balance, _credit, _equity, _usedMargin, _freeMargin, _marginLevel, _profit, _holdingsValue;

    /// <summary>
    /// The server SL/TP orders last loaded; each one is matched to a position row by its
    /// PositionId.
    /// </summary>
    private List<SLTPOrder> _rawSltpOrders = new();
    private readonly HashSet<TicketId> _limitTriggeredTickets = new();
    private System.Timers.Timer? _uiUpdateTimer;
    private DateTime _lastFooterUpdateTime = DateTime.MinValue;
    private volatile bool _hasPendingFooterUpdate;
    private volatile bool _isDisposed;
    private volatile bool _isPausedForContextMenu;

    private bool _positionsLoaded, _ordersLoaded, _sltpLoaded, _initialDataLoaded;
    /// <summary>
    /// Key of the server URL and account the panel loaded, built by GetCurrentAccountScopeKey.
    /// </summary>
    private string? _loadedAccountScopeKey;

    private DateTime? _stopOutBreachStartUtc;
    private int _stopOutBreachTicks;
    private DateTime _lastStopOutBreachUtc = DateTime.MinValue;
    private double _lastStopOutBreachMarginLevel, _lastStopOutBreachEquity;
    private double? _stopOutSentinelUsedMargin, _stopOutSentinelBalance;
    private volatile bool _stopOutVerifyScheduled;
    private volatile bool _isLiquidating;

    /// <summary>The client whose events the panel is subscribed to (a login to another server builds a new one).</summary>
    private BriveTraClient? _subscribedClient;

    public TradePanelViewModel(HistoryViewModel historyViewModel)
    {
        HistoryViewModel = historyViewModel;
        // Runs before the bus handlers below, so the reload after a switch reads the new client.
        ManagerEventBus.Instance.AccountChanged += OnAccountChangedResubscribe;
        SubscribeToManagerBusEvents();
        SubscribeClient();
        StartUIUpdateTimer();
        // The key and the flag are set before the first load begins. The constructor returns
        // without waiting for that load or for the back-office refresh.
        _loadedAccountScopeKey = GetCurrentAccountScopeKey();
        _initialDataLoaded = true;
        _ = LoadInitialDataAsync();
        _ = BackOfficeSyncService.Instance.RefreshAsync();
    }

    public HistoryViewModel HistoryViewModel { get; }

    public ObservableCollection<PositionViewModel> Positions { get; } = new();
    public ObservableCollection<PendingOrderViewModel> PendingOrders { get; } = new();
    public ObservableCollection<SLTPOrderViewModel> SLTPOrders { get; } = new();

    public double Balance { get => _balance; set => SetProperty(ref _balance, value); }
    public double Credit { get => _credit; set => SetProperty(ref _credit, value); }
    public double Equity { get => _equity; set => SetProperty(ref _equity, value); }
    public double UsedMargin { get => _usedMargin; set => SetProperty(ref _usedMargin, value); }
    public double FreeMargin { get => _freeMargin; set => SetProperty(ref _freeMargin, value); }
    public double MarginLevel { get => _marginLevel; set => SetProperty(ref _marginLevel, value); }
    public double HoldingsValue { get => _holdingsValue; set => SetProperty(ref _holdingsValue, value); }

    public double Profit
    {
        get => _profit;
        set
        {
            // TotalProfitColor is announced again only when Profit actually changes, since the
            // brush depends on its sign.
            if (SetProperty(ref _profit, value))
                OnPropertyChanged(nameof(TotalProfitColor));
        }
    }

    public IBrush TotalProfitColor => _profit >= 0 ? ColorProfit : ColorLoss;

    /// <summary>ActiveTab as the tab control's index.</summary>
    public int ActiveTabIndex
    {
        get => (int)ActiveTab;
        // Negative indexes, such as -1 when a tab control has no selection, map to Trade; larger
        // values are cast without a range check.
        set => ActiveTab = (TerminalTab)Math.Max(0, value);
    }

    /// <summary>
    /// Keeps bindings on ActiveTabIndex in step when ActiveTab is set directly.
    /// </summary>
    partial void OnActiveTabChanged(TerminalTab value) => OnPropertyChanged(nameof(ActiveTabIndex));

    #region Loading

    private async Task LoadPositionsAsync(BriveTraClient client)
    {
        var response = await client.Trading.GetAllPositionsAsync();
        // Throws on a failed reply so the caller decides how to report it. The grid update,
        // trailing-stop restore and chart-line notice then run together on the UI thread.
        if (response?.Success != true)
            throw new InvalidOperationException(response?.Message ?? "Positions could not be loaded");
        var positions = response.Data?.ToList() ?? new List<Position>();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            UpdatePositionsData(positions);
            RestoreTrailingStops();
            PositionLineService.Instance.NotifyPositionsUpdated();
        });
    }

    private async Task LoadPendingOrdersAsync(BriveTraClient client)
    {
        var response = await client.Trading.GetAllPendingOrdersAsync();
        if (response?.Success != true)
            throw new InvalidOperationException(response?.Message ?? "Pending orders could not be loaded");
        // A reply with no data gives an empty list, which empties the grid, because the grid is
        // rebuilt from scratch on every load.
        var orders = response.Data?.ToList() ?? new List<PendingOrder>();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            PendingOrders.Clear();
            foreach (var order in orders)
                PendingOrders.Add(new PendingOrderViewModel(order));
            PositionLineService.Instance.NotifyPendingOrdersUpdated();
        });
    }

    /// <summary>
    /// Reloads positions, applies the server SL/TP levels again to the fresh rows and asks for a
    /// footer update. Any failure is logged, not thrown.
    /// </summary>
    private async Task RefreshPositionsFromApiAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null || _isDisposed) return;
            await LoadPositionsAsync(client);
            await Dispatcher.UIThread.InvokeAsync(ApplySltpOrdersToPositions);
            RequestFooterUpdate();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"Positions refresh failed: {ex.Message}");
        }
    }

    private async Task RefreshPendingOrdersFromApiAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null || _isDisposed) return;
            await LoadPendingOrdersAsync(client);
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"Pending orders refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reloads the SL/TP orders, copies their levels onto the rows and pushes them to the chart
    /// lines at once. A failure is only logged.
    /// </summary>
    private async Task RefreshSLTPOrdersFromApiAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null || _isDisposed) return;
            await LoadSLTPOrdersAsync(client);
            await Dispatcher.UIThread.InvokeAsync(ApplySltpOrdersToPositions);
            PositionLineService.Instance.ForceSLTPOrdersUpdatedImmediate();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"SL/TP refresh failed: {ex.Message}");
        }
    }

    /// <summary>Shows each server SL/TP order's levels on its position's row.</summary>
    private void ApplySltpOrdersToPositions()
    {
        // Works on a copy of the list. An order whose position has no row is skipped.
        foreach (var order in _rawSltpOrders.ToList())
        {
            var position = Positions.FirstOrDefault(p => p.Ticket == order.PositionId);
            if (position == null) continue;
            // Only levels above zero are applied, so a null or zero level leaves the row's value
            // as it was. Values are formatted in the current culture, so SymbolDigits 3 shows
            // 1.23456 as '1.235'.
            if (order.StopLoss is > 0)
            {
                position.StopLoss = order.StopLoss.Value;
                position.StopLossValue = order.StopLoss.Value;
                position.StopLossDisplay = order.StopLoss.Value.ToString($"F{position.SymbolDigits}");
            }
            if (order.TakeProfit is > 0)
            {
                position.TakeProfit = order.TakeProfit.Value;
                position.TakeProfitValue = order.TakeProfit.Value;
                position.TakeProfitDisplay = order.TakeProfit.Value.ToString($"F{position.SymbolDigits}");
            }
        }
    }

    private void ResetFooterValues()
    {
        Balance = 0;
        Credit = 0;
        Equity = 0;
        UsedMargin = 0;
        FreeMargin = 0;
        MarginLevel = 0;
        Profit = 0;
        HoldingsValue = 0;
        IsMarginCallWarning = false;
    }

    /// <summary>
    /// Joins the client service's base URL and the session's account id with a bar. With no client
    /// or no account, the id part is empty.
    /// </summary>
    private string GetCurrentAccountScopeKey()
    {
        var client = BriveTraClientService.Instance.Client;
        return $"{BriveTraClientService.Instance.BaseUrl}|{client?.Session.AccountId?.Value}";
    }

    private void OnTradePanelRefreshRequested()
    {
        // Ignored after Dispose; otherwise all data is reloaded without waiting.
        if (_isDisposed) return;
        _ = RefreshAllDataAsync();
    }

    #endregion

    #region Closing

    /// <summary>Closes a whole position (Close / Close by symbol): checks, then the close request.</summary>
    private async Task DeletePositionAsync(PositionViewModel? position)
    {
        // A null row does nothing. When the validator refuses, the method returns without sending
        // a request or playing a sound.
        if (position == null) return;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, TradeOperation.Close,
                symbolNameHint: position.Symbol))
            return;

        var client = BriveTraClientService.Instance.Client;
        if (client == null)
        {
            Journal.Add(JournalSource.TradePanel, "Close aborted: client not initialized");
            return;
        }

        if (await CloseSinglePositionAsync(client, position))
            SoundService.Instance.PlaySound(SoundType.PositionClose);
        else
            SoundService.Instance.PlaySound(SoundType.Error);
    }

    /// <summary>
    /// Closes one position in full. A position the client no longer holds (already closed, e.g. by the Close All
    /// batch) counts as closed. On success the row leaves the grid at once, whether or not the socket's close
    /// event has come yet.
    /// </summary>
    private async Task<bool> CloseSinglePositionAsync(BriveTraClient client, PositionViewModel position)
    {
        try
        {
            // A ticket missing from the client's cached positions counts as already closed: the
            // close is recorded and the row removed without sending a request.
            if (client.Trading.GetCachedPositions().All(p => p.Id != position.Ticket))
            {
                CloseReasonRegistry.RecordClientClose(position.Ticket.Value);
                await RemovePositionRowAsync(position.Ticket);
                return true;
            }

            // The amount is the row's whole volume parsed from its text; text that does not parse
            // sends 0.
            var response = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest
            {
                AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId,
                PositionId = position.Ticket,
                Amount = ParseVolume(position.Volume)
            });
            if (response?.Success != true)
            {
                // A rejection is logged and shown as a toast, falling back to 'Close rejected'
                // when the server gives no message.
                Journal.Add(JournalSource.TradePanel, $"❌ Close rejected for {position.Symbol} #{position.Ticket}: {response?.Message}");
                ToastService.Instance.ShowError(response?.Message ?? "Close rejected", "Close Position");
                return false;
            }

            // The close is recorded as the client's own, and the ticket's trailing stop is
            // dropped, before the row goes.
            CloseReasonRegistry.RecordClientClose(position.Ticket.Value);
            TrailingStopRegistry.Unmark(position.Ticket.Value);
            Journal.Add(JournalSource.TradePanel, $"✅ Closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
            // A reply without data, or with nothing left, removes the row. A remaining amount
            // above zero means a partial close, so positions are reloaded instead.
            if (response.Data == null || response.Data.RemainingAmount <= 0)
                await RemovePositionRowAsync(position.Ticket);
            else
                _ = RefreshPositionsFromApiAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception counts as a failed close, so DeletePositionAsync plays the error
            // sound.
            Journal.Add(JournalSource.TradePanel, $"Close exception #{position.Ticket}: {ex.Message}");
            return false;
        }
    }

    private async Task RemovePositionRowAsync(TicketId ticket)
    {
        // Runs on the UI thread. If the row is already gone, for example removed by another close,
        // the grid and lines stay unchanged.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var row = Positions.FirstOrDefault(p => p.Ticket == ticket);
            if (row == null) return;
            Positions.Remove(row);
            PositionLineService.Instance.ForcePositionsUpdatedImmediate();
            RequestFooterUpdate();
        });
    }

    /// <summary>
    /// Uses invariant culture with NumberStyles.Any, so '1,000.5' reads as 1000.5; null or
    /// unparsable text gives 0.
    /// </summary>
    private static double ParseVolume(string? text)
        => double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    #endregion

    #region Commands (the grid's context menus)

    /// <summary>
    /// Each command takes the row its menu was opened on, and a command with a row parameter does
    /// nothing when that row is null.
    /// </summary>
    [RelayCommand] private Task ClosePosition(PositionViewModel? p) => DeletePositionAsync(p);
    [RelayCommand] private Task CloseAllPositions() => CloseAllPositionsAsync();
    [RelayCommand] private Task CloseBySymbol(PositionViewModel? p) => p == null ? Task.CompletedTask : ClosePositionsBySymbolAsync(p.SymbolId);
    [RelayCommand] private Task CloseAllByHedge(PositionViewModel? p) => p == null ? Task.CompletedTask : CloseAllByHedgeAsync(p.SymbolId);
    [RelayCommand] private Task Inverse(PositionViewModel? p) => p == null ? Task.CompletedTask : InversePositionAsync(p);
    [RelayCommand] private Task ClearStopLoss(PositionViewModel? p) => ClearStopLossAsync(p);
    [RelayCommand] private Task ClearTakeProfit(PositionViewModel? p) => ClearTakeProfitAsync(p);
    [RelayCommand] private Task DeletePendingOrder(PendingOrderViewModel? o) => DeletePendingOrderAsync(o);
    [RelayCommand] private Task DeleteAllOrders() => DeleteAllOrdersAsync();
    [RelayCommand] private Task DeleteLimitOrders() => DeleteLimitOrdersAsync();
    [RelayCommand] private Task DeleteStopOrders() => DeleteStopOrdersAsync();
    [RelayCommand] private Task DeleteStopLimitOrders() => DeleteStopLimitOrdersAsync();
    [RelayCommand] private Task DeleteOrdersBySymbol(PendingOrderViewModel? o) => o == null ? Task.CompletedTask : DeleteOrdersBySymbolAsync(o.SymbolId);
    [RelayCommand] private Task DeleteSellStopOrdersBySymbol(PendingOrderViewModel? o) => o == null ? Task.CompletedTask : DeleteSellStopOrdersBySymbolAsync(o.SymbolId);

    [RelayCommand]
    private void NewOrder(PositionViewModel? p)
    {
        // Without a row, a blank order window opens; with one, the window opens on the row's
        // symbol.
        if (p == null) TradingWindowManager.Instance.ShowNewTradeWindow();
        else TradingWindowManager.Instance.ShowNewTradeWindow(p.Symbol, p.SymbolId);
    }

    [RelayCommand] private void ClosePartially(PositionViewModel? p) { if (p != null) TradingWindowManager.Instance.ShowMarketExecutionWindow(p); }
    [RelayCommand] private void ModifyPosition(PositionViewModel? p) { if (p != null) TradingWindowManager.Instance.ShowModifyPositionWindow(p); }
    [RelayCommand] private void PartialTpSl(PositionViewModel? p) { if (p != null) TradingWindowManager.Instance.ShowPartialTpSlWindow(p); }
    [RelayCommand] private void PendingPartialTpSl(PendingOrderViewModel? o) { if (o != null) TradingWindowManager.Instance.ShowPartialTpSlWindow(o); }
    [RelayCommand] private void PositionDetails(PositionViewModel? p) { if (p != null) TradingWindowManager.Instance.ShowPositionDetailsWindow(p); }

    [RelayCommand]
    private void ModifyPendingOrder(PendingOrderViewModel? o)
    {
        if (o == null) return;
        // Looks up the current bid and ask, passing the order's own price as the fallback for
        // both.
        var (bid, ask, _) = MarketWatchPriceLookup.GetPrices(o.Symbol, o.SymbolId, o.PriceValue, o.PriceValue);
        TradingWindowManager.Instance.ShowModifyPendingOrderWindow(o, bid, ask);
    }

    #endregion

    #region Account and client events

    /// <summary>Subscribes to the current client's events, leaving those of a client the panel followed before.</summary>
    private void SubscribeClient()
    {
        var client = BriveTraClientService.Instance.Client;
        // Handlers leave the previous client only when the current one is a different instance;
        // errors while removing them are ignored.
        if (_subscribedClient != null && !ReferenceEquals(_subscribedClient, client))
        {
            try
            {
                UnsubscribeFromClientEvents(_subscribedClient);
                _subscribedClient.MarketData.TickReceived -= OnTickForTrailingStop;
            }
            catch (Exception) { }
        }
        SubscribeToEvents();
        if (client != null)
        {
            // Removing the handler before adding it keeps it attached only once when the same
            // client is subscribed again.
            client.MarketData.TickReceived -= OnTickForTrailingStop;
            client.MarketData.TickReceived += OnTickForTrailingStop;
            // Trailing stops are scoped to the account id, or to an empty id when the session has
            // none.
            TrailingStopRegistry.SetClientId(client.Session.AccountId?.Value.ToString() ?? string.Empty);
        }
        // Stored even when null, so the next call has no earlier client to leave.
        _subscribedClient = client;
    }

    private void OnAccountChangedResubscribe(object? sender, AccountChangedEventArgs e)
    {
        // Ignored after Dispose. Otherwise handlers move to the new client and the back-office
        // data is refreshed without waiting.
        if (_isDisposed) return;
        SubscribeClient();
        _ = BackOfficeSyncService.Instance.RefreshAsync();
    }

    public void Dispose()
    {
        // A second call returns at once. The flag is set first, so handlers that check it stop
        // acting during teardown.
        if (_isDisposed) return;
        _isDisposed = true;
        ManagerEventBus.Instance.AccountChanged -= OnAccountChangedResubscribe;
        UnsubscribeFromManagerBusEvents();
        UnsubscribeFromEvents();
        if (_subscribedClient != null)
        {
            try { _subscribedClient.MarketData.TickReceived -= OnTickForTrailingStop; } catch (Exception) { }
        }
        // The timer is stopped, disposed and cleared so nothing is left pointing at it.
        _uiUpdateTimer?.Stop();
        _uiUpdateTimer?.Dispose();
        _uiUpdateTimer = null;
    }

    #endregion
}
