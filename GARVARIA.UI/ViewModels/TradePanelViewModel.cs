/*
 * Keeps the trading panel's three lists (open positions, pending orders and SL/TP orders) in step
 * with the trading client and the back-office event bus. LoadInitialDataAsync fills them once,
 * with up to three attempts per list. RefreshAllDataAsync and the account-change handler reload
 * them without retries, and the session and tick event handlers patch single rows as events
 * arrive. The load flags, the raw SL/TP cache, the disposal flag and the context-menu pause flag
 * are shared by all of these paths. Collection changes are posted or invoked on the Avalonia UI
 * thread, and footer totals are recomputed through RequestFooterUpdate after each change.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Client.Session;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Reloads the three lists concurrently with no retry loop and sets no load flags itself,
        /// so any failure simply leaves that list as it was.
        /// </summary>
        private async Task RefreshAllDataAsync()
        {
            try
            {
                // Without a connected client there is nothing to query, so the refresh is skipped
                // silently.
                if (BriveTraClientService.Instance.Client == null)
                    return;

                // Task.WhenAll waits for all three reloads even if one fails; it then rethrows the
                // first failure, which the empty catch below discards.
                await Task.WhenAll(
                    RefreshPositionsFromApiAsync(),
                    RefreshPendingOrdersFromApiAsync(),
                    RefreshSLTPOrdersFromApiAsync());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Empties all lists and marks every source as not loaded. The collection clearing is only
        /// queued on the UI thread, but the flags are reset at once on the calling thread. So the
        /// flags can read false for a moment while the old rows are still shown.
        /// </summary>
        private void ClearAllData()
        {
            try
            {
                // Post queues the work and returns without waiting; footer values are reset
                // together with the lists so the totals never describe rows that are gone.
                Dispatcher.UIThread.Post(() =>
                {
                    Positions.Clear();
                    PendingOrders.Clear();
                    SLTPOrders.Clear();
                    ResetFooterValues();
                });

                // Ladezustand zurücksetzen
                _positionsLoaded = false;
                _ordersLoaded = false;
                _sltpLoaded = false;
                // After this, the initial-load flag must be set again by whoever reloads; the
                // account-change handler sets it right after calling this method.
                _initialDataLoaded = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Entry point for the first fill of the panel. It needs an authenticated session and a
        /// client, loads the three sources in parallel, pushes SL/TP values onto the positions, and
        /// finally refreshes the footer and the bindings on the UI thread. Errors are written to
        /// the journal instead of being thrown.
        /// </summary>
        public async Task LoadInitialDataAsync()
        {
            try
            {
                // Being unauthenticated is an expected state here, so it returns without a journal
                // entry, unlike the missing-client case below.
                if (!AuthenticationService.Instance.IsAuthenticated)
                    return;

                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.TradePanel, "TradePanel: Client not initialized");
                    return;
                }

                // Positionen, Pending Orders und SL/TP parallel laden
                var positionsTask = LoadPositionsWithRetryAsync(client);
                var pendingOrdersTask = LoadPendingOrdersWithRetryAsync(client);
                var sltpOrdersTask = LoadSLTPOrdersWithRetryAsync(client);
                // Each retry wrapper catches its own failures and ends by clearing its list, so
                // this await normally completes even when a source failed all three attempts.
                await Task.WhenAll(positionsTask, pendingOrdersTask, sltpOrdersTask);

                // The returned task is discarded on purpose. The helper only queues
                // ApplySltpOrdersToPositions on the UI thread and finishes before that work has
                // run.
                _ = UpdatePositionsFromSltpOrders();

                // Raising PropertyChanged for the collection properties themselves makes bindings
                // re-read them, in addition to the per-item change notifications.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateFooterInfoFromCurrentPositions();
                    OnPropertyChanged(nameof(Positions));
                    OnPropertyChanged(nameof(PendingOrders));
                    OnPropertyChanged(nameof(SLTPOrders));
                });
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.TradePanel, $"Failed to load TradePanel data: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes up to three attempts, waiting RetryDelayMs after the first and second failures, so
        /// the longest wait is 2 × RetryDelayMs. The flag is set after a success and also after the
        /// final failure. It therefore means "loading finished", not "loading succeeded", and the
        /// panel shows an empty list instead of waiting forever.
        /// </summary>
        private async Task LoadSLTPOrdersWithRetryAsync(BriveTraClient client)
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await LoadSLTPOrdersAsync(client);
                    // Set only after LoadSLTPOrdersAsync returned without throwing; the break
                    // stops further attempts.
                    _sltpLoaded = true;
                    break;
                }
                catch (Exception)
                {
                    // Attempts 1 and 2 wait and loop again; attempt 3 gives up.
                    if (attempt < 3)
                    {
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        // Letzter Versuch fehlgeschlagen — leere Liste anzeigen
                        _sltpLoaded = true;
                        await Dispatcher.UIThread.InvokeAsync(() => SLTPOrders.Clear());
                    }
                }
            }
        }

        /// <summary>
        /// Fetches every SL/TP order and rebuilds both the raw model cache and the displayed rows.
        /// On any exception it clears both and rethrows, so the retry wrapper counts the failed
        /// attempt. Callers that discard the task never see that exception.
        /// </summary>
        private async Task LoadSLTPOrdersAsync(BriveTraClient client)
        {
            try
            {
                var response = await client.Trading.GetAllSLTPOrdersAsync(default);

                // A null response, null Data or an empty sequence all count as "no SL/TP orders";
                // the display and the raw cache are emptied together so they stay consistent.
                if (response?.Data == null || !response.Data.Any())
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SLTPOrders.Clear();
                        _rawSltpOrders.Clear();
                    });
                    return;
                }

                // ToList takes a snapshot of the response, so later readers of the cache do not
                // enumerate the response sequence again. This assignment runs on the calling
                // thread, while the row rebuild below runs on the UI thread.
                _rawSltpOrders = response.Data.ToList();
                await Dispatcher.UIThread.InvokeAsync(() => UpdateSLTPOrdersUI(response.Data));
            }
            catch (Exception)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SLTPOrders.Clear();
                    _rawSltpOrders.Clear();
                });
                // Rethrowing after the cleanup lets the retry loop decide whether to wait and try
                // again or to give up.
                throw;
            }
        }

        /// <summary>
        /// Must run on the UI thread; its callers reach it through Dispatcher.UIThread.InvokeAsync.
        /// It replaces every row with a fresh SLTPOrderViewModel per model. Any exception is
        /// swallowed, which can leave only the rows added before the failure.
        /// </summary>
        private void UpdateSLTPOrdersUI(IEnumerable<SLTPOrder> orders)
        {
            try
            {
                SLTPOrders.Clear();
                foreach (var order in orders)
                {
                    SLTPOrders.Add(new SLTPOrderViewModel(order));
                }

                OnPropertyChanged(nameof(SLTPOrders));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Although declared async, it only queues ApplySltpOrdersToPositions; the returned task
        /// completes immediately, before the positions have been updated.
        /// </summary>
        private async Task UpdatePositionsFromSltpOrders()
        {
            try
            {
                Dispatcher.UIThread.Post(ApplySltpOrdersToPositions);
                await Task.CompletedTask;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same three-attempt pattern as the SL/TP loader. After the last failure the positions
        /// list is cleared and marked loaded, so the panel stops waiting.
        /// </summary>
        private async Task LoadPositionsWithRetryAsync(BriveTraClient client)
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await LoadPositionsAsync(client);
                    _positionsLoaded = true;
                    break;
                }
                catch (Exception)
                {
                    if (attempt < 3)
                    {
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        // Letzter Versuch fehlgeschlagen — leere Liste anzeigen
                        _positionsLoaded = true;
                        await Dispatcher.UIThread.InvokeAsync(() => Positions.Clear());
                    }
                }
            }
        }

        /// <summary>
        /// Same three-attempt pattern for pending orders, ending with an empty, loaded list if
        /// every attempt fails.
        /// </summary>
        private async Task LoadPendingOrdersWithRetryAsync(BriveTraClient client)
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await LoadPendingOrdersAsync(client);
                    _ordersLoaded = true;
                    break;
                }
                catch (Exception)
                {
                    if (attempt < 3)
                    {
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        // Letzter Versuch fehlgeschlagen — leere Liste anzeigen
                        _ordersLoaded = true;
                        await Dispatcher.UIThread.InvokeAsync(() => PendingOrders.Clear());
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to the manager event bus for back-office updates
        /// </summary>
        private void SubscribeToManagerBusEvents()
        {
            // Each handler is removed before it is added. Removing a handler that is not attached
            // does nothing, so calling this method repeatedly still leaves exactly one
            // subscription per handler.
            try
            {
                var bus = GARVARIA.Infrastructure.Services.ManagerEventBus.Instance;
                bus.AccountSummaryUpdated -= OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived -= OnBackOfficeAccountTransaction;
                bus.AccountChanged -= OnBackOfficeAccountChanged;
                bus.SymbolChanged -= OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged -= OnBackOfficeSymbolParametersChanged;

                bus.AccountSummaryUpdated += OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived += OnBackOfficeAccountTransaction;
                bus.AccountChanged += OnBackOfficeAccountChanged;
                bus.SymbolChanged += OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged += OnBackOfficeSymbolParametersChanged;

                // Footer Balance/Equity is back-office authoritative. Keep the
                // legacy service event wired as a fallback for initial startup
                // timing.
                GARVARIA.Infrastructure.Services.BackOfficeSyncService.Instance.AccountSummaryRefreshed -= OnBackOfficeBalanceRefreshed;
                // Same remove-then-add pattern on the sync service event, keeping it attached at
                // most once.
                GARVARIA.Infrastructure.Services.BackOfficeSyncService.Instance.AccountSummaryRefreshed += OnBackOfficeBalanceRefreshed;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirrors the subscribe method handler for handler, including the sync service event, so
        /// no back-office callback reaches this instance afterwards.
        /// </summary>
        private void UnsubscribeFromManagerBusEvents()
        {
            try
            {
                var bus = GARVARIA.Infrastructure.Services.ManagerEventBus.Instance;
                bus.AccountSummaryUpdated -= OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived -= OnBackOfficeAccountTransaction;
                bus.AccountChanged -= OnBackOfficeAccountChanged;
                bus.SymbolChanged -= OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged -= OnBackOfficeSymbolParametersChanged;
                GARVARIA.Infrastructure.Services.BackOfficeSyncService.Instance.AccountSummaryRefreshed -= OnBackOfficeBalanceRefreshed;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every back-office handler checks the disposal flag first, because the singleton sources
        /// can still raise events after this view model is gone.
        /// </summary>
        private void OnBackOfficeBalanceRefreshed(object? sender, EventArgs e)
        {
            if (_isDisposed)
                return;
            RequestFooterUpdate();
        }

        /// <summary>
        /// The summary payload is not read here; the event only prompts the footer to be
        /// recomputed.
        /// </summary>
        private void OnBackOfficeAccountSummary(object? sender, AccountSummary summary)
        {
            if (_isDisposed)
                return;

            try
            {
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null transactions are ignored. Otherwise the transaction is written to the journal with
        /// its amount in two decimals (for example 1500 becomes "1500.00"), the history panel is
        /// refreshed, and the footer is refreshed.
        /// </summary>
        private void OnBackOfficeAccountTransaction(object? sender, AccountHistory transaction)
        {
            if (_isDisposed || transaction == null)
                return;

            try
            {
                Journal.Add(JournalSource.TradePanel,
                    $"📥 Back-office transaction: {transaction.Type} {transaction.Amount:F2} (#{transaction.Ticket})");

                // Refresh the History panel asynchronously.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HistoryViewModel.RefreshLatestAsync();
                    }
                    catch (Exception) { }
                });

                // Footer Balance/Equity zieht per AccountSummaryUpdated
                // (siehe OnBackOfficeAccountSummary). Der Aufruf hier bleibt
                // nur als Sicherheitsnetz — falls der Server kein
                // AccountSummaryUpdated emittiert, wird die Footer-Anzeige
                // trotzdem aktualisiert.
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles an account switch as a full reset in a fixed order. It clears this panel and
        /// awaits the history reset. It then records the new account scope and marks initial data
        /// as loaded, and only then reloads positions, pending orders and SL/TP concurrently.
        /// History activation runs in the background and the footer is refreshed last. This is
        /// async void, so errors never reach the caller and the catch below discards them.
        /// </summary>
        private async void OnBackOfficeAccountChanged(object? sender, AccountChangedEventArgs e)
        {
            if (_isDisposed)
                return;

            try
            {
                Journal.Add(JournalSource.TradePanel,
                    $"Account switched to {e.AccountId} — reloading panels");

                ClearAllData();

                await HistoryViewModel.ResetForAccountChangeAsync();

                // The scope key is read after the clear and the history reset, so it names the
                // account whose data the following reloads bring in.
                _loadedAccountScopeKey = GetCurrentAccountScopeKey();
                _initialDataLoaded = true;
                await Task.WhenAll(
                    RefreshPositionsFromApiAsync(),
                    RefreshPendingOrdersFromApiAsync(),
                    RefreshSLTPOrdersFromApiAsync());

                // Reactivate the history panel in the background.
                _ = Task.Run(async () =>
                {
                    await HistoryViewModel.ActivateAsync();
                });
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Symbol changes are only used to refresh the footer; the lists are not reloaded.
        /// </summary>
        private void OnBackOfficeSymbolChanged(object? sender, SymbolChangeEventArgs e)
        {
            if (_isDisposed)
                return;
            RequestFooterUpdate();
        }

        /// <summary>
        /// Symbol parameter changes are treated the same way: only the footer is recomputed.
        /// </summary>
        private void OnBackOfficeSymbolParametersChanged(object? sender, SymbolParametersChangeEventArgs e)
        {
            if (_isDisposed)
                return;
            RequestFooterUpdate();
        }

        /// <summary>
        /// Attaches the session, order and tick handlers when a client exists. It always rewires
        /// the position-line refresh request, even without a client. Both steps detach first, so
        /// calling this again does not double every event.
        /// </summary>
        private void SubscribeToEvents()
        {
            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client != null)
                {
                    // Remove existing subscriptions first to prevent duplicates
                    UnsubscribeFromClientEvents(client);

                    client.Session.EventHandler.PositionUpdated += OnPositionUpdated;
                    client.Session.EventHandler.PositionClosed += OnPositionClosed;
                    client.Session.EventHandler.PositionProfitUpdated += OnPositionProfitUpdated;
                    client.Session.EventHandler.OrderExecuted += OnOrderExecuted;
                    client.Session.EventHandler.OrderClosed += OnOrderClosed;
                    client.Session.EventHandler.PendingOrderCreated += OnPendingOrderCreated;
                    client.Session.EventHandler.PendingOrderCancelled += OnPendingOrderCancelled;
                    client.Session.EventHandler.SLTPOrderUpdated += OnSLTPOrderUpdated;
                    client.Session.EventHandler.SLTPOrderDeleted += OnSLTPOrderDeleted;

                    // Live tick stream drives the synthetic LIMIT-order triggers.
                    client.MarketData.TickReceived += OnMarketTickReceivedForLimitTrigger;
                }

                PositionLineService.Instance.OnTradePanelRefreshRequested -= OnTradePanelRefreshRequested;
                PositionLineService.Instance.OnTradePanelRefreshRequested += OnTradePanelRefreshRequested;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared by subscribe and unsubscribe, so both use the same handler list. The caller must
        /// pass a non-null client.
        /// </summary>
        private void UnsubscribeFromClientEvents(BriveTraClient client)
        {
            client.Session.EventHandler.PositionUpdated -= OnPositionUpdated;
            client.Session.EventHandler.PositionClosed -= OnPositionClosed;
            client.Session.EventHandler.PositionProfitUpdated -= OnPositionProfitUpdated;
            client.Session.EventHandler.OrderExecuted -= OnOrderExecuted;
            client.Session.EventHandler.OrderClosed -= OnOrderClosed;
            client.Session.EventHandler.PendingOrderCreated -= OnPendingOrderCreated;
            client.Session.EventHandler.PendingOrderCancelled -= OnPendingOrderCancelled;
            client.Session.EventHandler.SLTPOrderUpdated -= OnSLTPOrderUpdated;
            client.Session.EventHandler.SLTPOrderDeleted -= OnSLTPOrderDeleted;
            client.MarketData.TickReceived -= OnMarketTickReceivedForLimitTrigger;
        }

        /// <summary>
        /// Detaches the client handlers only if a client is currently present; the position-line
        /// refresh handler is detached in every case.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client != null)
                {
                    UnsubscribeFromClientEvents(client);
                }

                PositionLineService.Instance.OnTradePanelRefreshRequested -= OnTradePanelRefreshRequested;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies streamed profit and price values to the positions of one symbol. Events are
        /// dropped while paused or disposed. A quick scan on the event thread avoids queuing UI
        /// work when no position has that symbol. The real update is posted at Background priority,
        /// so input and rendering run first.
        /// </summary>
        private void OnPositionProfitUpdated(object? sender, PositionProfitUpdate e)
        {
            // Server-Events nur verarbeiten, wenn die TradePanel-Aktualisierungen aktiv sind.
            if (_isPausedForContextMenu || _isDisposed) return;
            if (e.Positions == null)
                return;

            // Schnellprüfung: Haben wir überhaupt Positionen mit diesem SymbolId?
            var hasMatchingPositions = false;
            foreach (var existing in Positions)
            {
                if (existing.SymbolId == e.SymbolId)
                {
                    hasMatchingPositions = true;
                    break;
                }
            }

            if (!hasMatchingPositions)
                return;

            // UI-Update asynchron mit niedrigerer Priorität
            Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // Checked again because the posted work can run after disposal even though
                        // the event arrived before it.
                        if (_isDisposed)
                            return;
                        // Iteriere nur über Positionen mit passendem SymbolId
                        foreach (var existing in Positions)
                        {
                            if (existing.SymbolId != e.SymbolId)
                                continue;

                            foreach (var profitUpdate in e.Positions)
                            {
                                // Profit updates are matched to rows by position ticket; the break
                                // below stops at the first match for each row.
                                if (existing.Ticket != profitUpdate.PositionId)
                                    continue;

                                // The 0.001 threshold skips tiny changes. Going from 12.3456 to
                                // 12.3461 (a difference of 0.0005) keeps the old text, while going
                                // from 12.35 to 12.34 sets "12.34". A profit of exactly 0 gets the
                                // profit color.
                                var newProfitValue = profitUpdate.Profit;

                                // Profit nur setzen wenn sich Wert geändert hat (Epsilon-Vergleich)
                                if (Math.Abs(existing.ProfitValue - newProfitValue) > 0.001)
                                {
                                    existing.ProfitValue = newProfitValue;
                                    existing.Profit = profitUpdate.Profit.ToString("F2");
                                    existing.ProfitColor = profitUpdate.Profit >= 0 ? ColorProfit : ColorLoss;
                                }

                                // Current Price aus ProfitUpdate aktualisieren
                                if (profitUpdate.Value > 0)
                                {
                                    // Non-positive prices are ignored. A price is formatted with
                                    // the row's SymbolDigits, so with 5 digits 1.08345 becomes
                                    // "1.08345", and the text is only set when it differs.
                                    var newPriceStr = profitUpdate.Value.ToString($"F{existing.SymbolDigits}");
                                    if (existing.CurrentPrice != newPriceStr)
                                    {
                                        existing.CurrentPrice = newPriceStr;
                                    }
                                }

                                break; // Position gefunden, weiter mit nächster
                            }
                        }

                        // Footer synchronisieren
                        RequestFooterUpdate();
                    }
                    catch (Exception)
                    {
                    }
                },
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Updates an existing row in place, or adds a row for a newly opened position. It is
        /// skipped while paused, because the full refresh on resume covers these events. Ticket-0
        /// updates are rejected before any UI work.
        /// </summary>
        private async void OnPositionUpdated(object sender, Position e)
        {
            try
            {
                if (_isPausedForContextMenu) return;   // TradePanel pausiert (Kontextmenü offen) — das erledigt der Voll‑Refresh bei Resume nach.
                // Ignore invalid ticket=0 position updates that are unrelated to a real
                // order. Adding these to the UI spawns ghost rows that the next list
                // refresh then leaves stranded.
                if (!e.Id.IsValid)
                {
                    Journal.Add(JournalSource.TradePanel,
                        $"Ignored invalid position update for {e.SymbolName}: ticket 0");
                    return;
                }

                // In UI-Thread ausführen für ICollectionView-Unterstützung
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The lookup and all row changes run on the UI thread, so they cannot
                    // interleave with other UI-thread changes to Positions.
                    var existing = Positions.FirstOrDefault(p => p.Ticket == e.Id);
                    if (existing != null)
                    {
                        // Position existiert bereits — Werte aktualisieren
                        var newVolume = e.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                        var volumeChanged = existing.Volume != newVolume;
                        existing.Volume = newVolume;

                        // Re-sync SL/TP table when volume changes (e.g. after EditCapital)
                        if (volumeChanged)
                        {
                            var client = BriveTraClientService.Instance.Client;
                            if (client != null)
                            {
                                // The reload is not awaited, and because its exception is
                                // rethrown, a failure there goes unobserved rather than stopping
                                // this update.
                                _ = LoadSLTPOrdersAsync(client);
                            }
                        }

                        if (e.CurrentPrice.HasValue)
                            existing.CurrentPrice = e.CurrentPrice.Value.ToString($"F{existing.SymbolDigits}");

                        existing.Profit = e.ProfitLoss.ToString("F2");
                        existing.ProfitValue = e.ProfitLoss;
                        existing.ProfitColor = e.ProfitLoss >= 0 ? ColorProfit : ColorLoss;

                        existing.Interest = e.Interest.ToString("F2");
                        existing.Commission = e.OpenCommissionValue.ToString("F2");
                        existing.OpenPrice = e.OpenPrice.ToString($"F{existing.SymbolDigits}");
                        existing.Price = e.OpenPrice;
                        existing.Comment = string.IsNullOrEmpty(e.Comment) ? "-" : e.Comment;

                        // SL/TP: Server gibt aktuelle Werte oder nichts zurück
                        // Einfache Zuweisung ohne vorherige Überprüfung
                        if (e.StopLoss.HasValue)
                        {
                            // Only positive stop-loss values are applied; a missing or zero value
                            // leaves the previously shown stop loss in place.
                            if (e.StopLoss.Value > 0)
                            {
                                existing.StopLoss = e.StopLoss.Value;
                                existing.StopLossValue = e.StopLoss.Value;
                                existing.StopLossDisplay = e.StopLoss.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }

                        if (e.TakeProfit.HasValue)
                        {
                            // Same rule for take profit: the existing value stays when none or a
                            // non-positive value is sent.
                            if (e.TakeProfit.Value > 0)
                            {
                                existing.TakeProfit = e.TakeProfit.Value;
                                existing.TakeProfitValue = e.TakeProfit.Value;
                                existing.TakeProfitDisplay = e.TakeProfit.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }
                    }
                    else if (e.Status == EnPositionStatus.Open)
                    {
                        // Neue Position — zur Liste hinzufügen
                        Positions.Add(new PositionViewModel(e));

                        // Trigger PositionLine visual update
                        var isBuy = e.Side == EnSideType.Buy;
                        PositionLineService.Instance.NotifyTradeOpenedForHistory(
                            e.SymbolName ?? "",
                            e.OpenPrice,
                            isBuy,
                            e.Amount,
                            e.Id);  // Pass position ticket for correct SL/TP tracking
                    }

                    // Chart lines and footer are refreshed after every valid update, whether a row
                    // was changed or added.
                    PositionLineService.Instance.NotifyPositionsUpdated();
                    RequestFooterUpdate();
                });
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the stop-out comment for a liquidated position. The text
        /// depends on the account's liquidation type: equity-based accounts
        /// show the equity, all others the margin level.
        /// </summary>
        private static string BuildStopOutComment(
            BriveTra.Core.Enums.EnMinimumLiquidationType type,
            double liquidationPoint,
            double marginLevel,
            double equity)
        {
            // Worked example: with Equity, equity 1234.5 and limit 50, this gives "StopOut
            // (Equity 1234.50 / Limit 50)". With any other type, margin level 48.123 and limit
            // 50.5, it gives "StopOut %48.12 (Limit %50.5)". The "0.##" format drops trailing
            // zeros from the limit.
            return type == BriveTra.Core.Enums.EnMinimumLiquidationType.Equity
                ? $"StopOut (Equity {equity:F2} / Limit {liquidationPoint:0.##})"
                : $"StopOut %{marginLevel:F2} (Limit %{liquidationPoint:0.##})";
        }

        /// <summary>
        /// If a STOP_OUT breach was seen in the recent past, attribute it to
        /// this closing position and register the close reason so the History-
        /// and Journal-Tab can show the exact STOP_OUT comment instead of the
        /// generic fallback.
        /// </summary>
        private void RecordServerStopOutReasonIfApplicable(ulong ticket)
        {
            // Attributes a recent stop-out breach to this ticket. It does nothing for ticket 0 or
            // a ticket that already has a close reason, so the first recorded reason wins. It also
            // does nothing when general parameters are missing, when the liquidation point is zero
            // or negative, or when the last breach is more than 30 seconds old.
            try
            {
                if (ticket == 0) return;
                // TryGet is only used as an existence check here; the existing reason is not read.
                if (CloseReasonRegistry.TryGet(ticket, out var existing)) return;

                var general = BriveTra.Account.Parameters.ParametersCache.Instance.GetGeneralParameters();
                if (general == null) return;
                double liquidationPoint = general.MinimumLiquidationPoint;
                if (liquidationPoint <= 0) return;

                // 30-second window covers the case where several positions are
                // cut in a single sweep without resetting on every event.
                if ((DateTime.UtcNow - _lastStopOutBreachUtc).TotalSeconds > 30) return;

                // Reached only within the 30-second window. A breach 25 seconds ago passes (25 ≤
                // 30); one 31 seconds ago was already rejected. The text depends on the
                // liquidation type, as shown in BuildStopOutComment.
                string reason = BuildStopOutComment(
                    general.MinimumLiquidationType,
                    liquidationPoint,
                    _lastStopOutBreachMarginLevel,
                    _lastStopOutBreachEquity);

                CloseReasonRegistry.Record(ticket, reason);
                Journal.Add(JournalSource.TradePanel, $"⚠️ {reason} — position #{ticket} closed by server");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes a closed position. The close reason and chart notification come first, and the
        /// row removal on the UI thread comes last. It is skipped while paused, because the full
        /// refresh on resume removes such rows.
        /// </summary>
        private async void OnPositionClosed(object sender, Position e)
        {
            try
            {
                if (_isPausedForContextMenu) return;   // TradePanel pausiert (Kontextmenü offen) — das erledigt der Voll‑Refresh bei Resume nach.
                // Attribute a STOP_OUT breach (if one just happened) before the
                // external-close fallback claims a generic reason.
                RecordServerStopOutReasonIfApplicable(e.Id.Value);
                // Mark this ticket as "closed externally". The actual UI remove runs
                // below on the UI thread.
                CloseReasonRegistry.RecordExternalClose(e.Id.Value);
                // Drop any pending-LIMIT-trigger bookkeeping tied to this ticket.
                _limitTriggeredTickets.Remove(e.Id);
                Journal.Add(JournalSource.TradePanel,
                    $"Position closed: {e.SymbolName} #{e.Id}");

                // PositionLine-Visual synchronisieren
                var closePrice = e.CurrentPrice ?? e.OpenPrice;
                var isBuy = e.Side == EnSideType.Buy;
                PositionLineService.Instance.NotifyTradeClosedForHistory(
                    e.SymbolName ?? "",
                    closePrice,
                    isBuy,
                    e.Id);  // Pass position ticket so only this specific position's lines are hidden

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var existing = Positions.FirstOrDefault(p => p.Ticket == e.Id);
                    // A close for a ticket that is not shown changes nothing, and in that case the
                    // footer is not recomputed.
                    if (existing != null)
                    {
                        Positions.Remove(existing);
                        // Update the chart lines immediately so the panel row and the
                        // chart price line vanish at the same instant.
                        PositionLineService.Instance.ForcePositionsUpdatedImmediate();
                        RequestFooterUpdate();
                    }
                });

            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.TradePanel,
                    $"Error closing position: {ex.Message}");
            }
        }

        /// <summary>
        /// An executed market order triggers a full positions reload instead of patching a single
        /// row; a failure is written to the journal.
        /// </summary>
        private async void OnOrderExecuted(object sender, MarketOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;   // TradePanel pausiert (Kontextmenü offen) — das erledigt der Voll‑Refresh bei Resume nach.
                Journal.Add(JournalSource.TradePanel,
                    $"Market order executed: #{e.Id}");
                await RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.TradePanel,
                    $"Order execution error: {ex.Message}");
            }
        }

        /// <summary>
        /// A closed market order also reloads all positions from the server, so every row and the
        /// footer reflect the server's list.
        /// </summary>
        private async void OnOrderClosed(object sender, MarketOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;   // TradePanel pausiert (Kontextmenü offen) — das erledigt der Voll‑Refresh bei Resume nach.
                Journal.Add(JournalSource.TradePanel,
                    $"Market order closed: #{e.Id}");
                await RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.TradePanel,
                    $"Order close error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a row for a new pending order unless one with the same ticket already exists. This
        /// keeps a repeated event, or an order already added by a refresh, from appearing twice.
        /// The chart is only notified when a row was actually added.
        /// </summary>
        private async void OnPendingOrderCreated(object sender, PendingOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;   // TradePanel pausiert (Kontextmenü offen) — das erledigt der Voll‑Refresh bei Resume nach.
                Journal.Add(JournalSource.TradePanel,
                    $"Pending order created: {e.SymbolName} {e.Type} #{e.Id}");

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var existing = PendingOrders.FirstOrDefault(p => p.Ticket == e.Id);
                    if (existing == null)
                    {
                        PendingOrders.Add(new PendingOrderViewModel(e));
                        // Blue guide line on chart (no SL/TP at creation).
                        PositionLineService.Instance.NotifyPendingOrdersUpdated();
                    }
                });
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.TradePanel,
                    $"Pending order creation error: {ex.Message}");
            }
        }
    }
}
