using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Views;
using BriveTra.Account;
using BriveTra.Account.Parameters;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;

namespace GARVARIA.UI.ViewModels;

public partial class TradePanelViewModel : ObservableObject, IDisposable
{
    private async void OnPendingOrderCancelled(object? sender, PendingOrder e)
    {
        try
        {
            // Skip updates during context menu
            if (_isPausedForContextMenu) return;

            Journal.Add(JournalSource.Workspace, $"Pending order cancelled: {e.SymbolName} #{e.Id}");

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Cancellations for orders not in the list are ignored. A duplicate cancel event
                // is therefore harmless.
                var orderToRemove = PendingOrders.FirstOrDefault(p => p.Ticket == e.Id);
                if (orderToRemove != null)
                {
                    PendingOrders.Remove(orderToRemove);
                    PositionLineService.Instance.NotifyPendingOrdersUpdated();
                }
            });
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Workspace, $"Pending order cancellation error: {ex.Message}");
        }
    }

    private async void OnSLTPOrderUpdated(object? sender, SLTPOrder e)
    {
        try
        {
            // Skip updates during context menu
            if (_isPausedForContextMenu) return;

            Journal.Add(JournalSource.Workspace, $"SL/TP updated: Position #{e.PositionId} SL={e.StopLoss} TP={e.TakeProfit}");

            // Read position data directly from WebSocket event - no API calls needed
            await Dispatcher.UIThread.InvokeAsync(() => HandleSLTPOrderUpsert(e));

            // Force immediate update for chart watermark
            PositionLineService.Instance.ForceSLTPOrdersUpdatedImmediate();
        }
        catch (Exception)
        {
        }
    }

    private void UpdatePositionsData(List<Position> latestPositions)
    {
        try
        {
            // Entries with zero amount count as closed, so they are removed from the grid below,
            // not shown.
            var latestOpenPositions = latestPositions.Where(p => p.Amount > 0).ToList();
            int openPositionsCount = latestOpenPositions.Count;
            int totalPositionsCount = latestPositions.Count;

            // Start with API data as base (source of truth for core data)
            var latestPositionsDict = latestOpenPositions.ToDictionary(p => p.Id);
// Remove closed positions
            var positionsToRemove = Positions
                .Where(existing => !latestPositionsDict.ContainsKey(existing.Ticket)).ToList();
            foreach (var closedPosition in positionsToRemove)
            {
                Positions.Remove(closedPosition);
            }

            foreach (var latestPosition in latestOpenPositions)
            {
                var existingPosition = Positions.FirstOrDefault(p => p.Ticket == latestPosition.Id);
                if (existingPosition != null)
                {
                    existingPosition.Volume = latestPosition.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    // Prices are formatted with the symbol's digit count. A missing current price
                    // shows as "-".
                    existingPosition.CurrentPrice = latestPosition.CurrentPrice?.ToString($"F{existingPosition.SymbolDigits}") ?? "-";
                    existingPosition.Profit = latestPosition.ProfitLoss.ToString("F2");
                    existingPosition.ProfitValue = latestPosition.ProfitLoss;
                    existingPosition.ProfitColor = latestPosition.ProfitLoss >= 0 ? ColorProfit : ColorLoss;

                    // SL/TP from API is only applied when set
                    if (latestPosition.StopLoss.HasValue && latestPosition.StopLoss.Value > 0)
                    {
                        existingPosition.StopLoss = latestPosition.StopLoss.Value;
                        existingPosition.StopLossValue = latestPosition.StopLoss.Value;
                        existingPosition.StopLossDisplay = latestPosition.StopLoss.Value.ToString($"F{existingPosition.SymbolDigits}");
                    }

                    if (latestPosition.TakeProfit.HasValue && latestPosition.TakeProfit.Value > 0)
                    {
                        existingPosition.TakeProfit = latestPosition.TakeProfit.Value;
                        existingPosition.TakeProfitValue = latestPosition.TakeProfit.Value;
                        existingPosition.TakeProfitDisplay = latestPosition.TakeProfit.Value.ToString($"F{existingPosition.SymbolDigits}");
                    }
                }
                else
                {
                    // Add new position with API data
                    Positions.Add(new PositionViewModel(latestPosition));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async void OnSLTPOrderDeleted(object? sender, SLTPOrder e)
    {
        try
        {
            // Skip updates during context menu
            if (_isPausedForContextMenu) return;

            Journal.Add(JournalSource.Workspace, $"SL/TP deleted: Position #{e.PositionId}");

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var sltpToRemove = SLTPOrders.FirstOrDefault(s => s.OrderId == e.Id);
                if (sltpToRemove != null)
                    SLTPOrders.Remove(sltpToRemove);

                // Also remove from internal list to prevent SetupSLTPEvents from restoring
                var rawOrder = _rawSltpOrders.FirstOrDefault(s => s.Id == e.Id);
                if (rawOrder != null)
                    _rawSltpOrders.Remove(rawOrder);

                // Check if position has OTHER SL/TP orders before deleting
                var position = Positions.FirstOrDefault(p => p.Ticket == e.PositionId);
                if (position != null)
                {
                    // The deleted order is already gone from SLTPOrders, so any match here is a
                    // different order still protecting this position.
                    var hasOtherOrders = SLTPOrders.Any(s => s.Ticket == e.PositionId);

                    // Only delete if NO other SL/TP orders exist
                    if (!hasOtherOrders)
                    {
                        position.StopLoss = 0;
                        position.StopLossValue = 0;
                        position.StopLossDisplay = "-";
                        position.TakeProfit = 0;
                        position.TakeProfitValue = 0;
                        position.TakeProfitDisplay = "-";
                    }
                }
            });

            PositionLineService.Instance.ForceSLTPOrdersUpdatedImmediate();
        }
        catch (Exception)
        {
        }
    }

    private void StartUIUpdateTimer()
    {
        // Runs on a thread-pool thread, so work that touches bound properties is posted to the UI
        // thread.
        _uiUpdateTimer = new System.Timers.Timer(16); // ~60Hz UI updates
        _uiUpdateTimer.Elapsed += OnUIUpdateTimerElapsed;
        _uiUpdateTimer.AutoReset = true;
        _uiUpdateTimer.Start();
    }

    private void OnUIUpdateTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Skip updates during context menu
            if (_isPausedForContextMenu) return;

            var now = DateTime.UtcNow;
            var timeSinceLastUpdate = (now - _lastFooterUpdateTime).TotalMilliseconds;

            // Refresh the footer when requested, or at least every 2 seconds
            if (_hasPendingFooterUpdate || timeSinceLastUpdate >= 2000)
            {
                // A negative gap means the clock stepped backwards. The refresh is skipped and the
                // stored time is left unchanged.
                if (timeSinceLastUpdate >= 0)
                {
                    // The pending flag and timestamp are cleared before posting. A request that
                    // arrives during the posted refresh therefore schedules another refresh and is
                    // not lost.
                    _hasPendingFooterUpdate = false;
                    _lastFooterUpdateTime = now;

                    // Post footer update to UI thread (non-blocking)
                    Dispatcher.UIThread.Post(() =>
                    {
                        UpdateFooterInfoFromCurrentPositions();
                    });
                }
            }
        }
        catch (Exception)
        {
            // Swallow exceptions to prevent breaking the timer
        }
    }

    private void UpdateFooterInfoFromCurrentPositions()
    {
        try
        {
            // SKIP updates if disposed
            if (_isDisposed) return;

            var client = BriveTraClientService.Instance.Client;
            if (client?.Account == null)
            {
                ResetFooterValues();
                return;
            }

            // Calculate totals from current open positions
            double totalPL = 0;
            double totalCommission = 0;
            double totalInterest = 0;
            double totalFees = 0;
            double totalHoldingsValue = 0;

            // With no positions, the totals are zero, so the balance is read directly. Equity and
            // free margin fall back to the balance when missing.
            if (Positions.Count == 0)
            {
                // No positions - getAccountBalance handles this gracefully
                var accountSummary = client.Account.GetAccountBalance(0, 0, 0, 0);
                if (accountSummary != null)
                {
                    Balance = accountSummary.Balance;
                    Credit = accountSummary.Credit ?? 0;
                    Equity = accountSummary.Equity ?? accountSummary.Balance;
                    UsedMargin = 0;
                    FreeMargin = accountSummary.FreeMargin ?? accountSummary.Balance;
                    MarginLevel = 0;
                    Profit = 0;
                    HoldingsValue = 0;
                }
                else
                {
                    ResetFooterValues();
                }

                // No positions means no margin in use: clear the warning and any breach tracking.
                IsMarginCallWarning = false;
                _stopOutBreachStartUtc = null;
                _stopOutBreachTicks = 0;
                return;
            }

            // Calculate from positions
            foreach (var position in Positions)
            {
                totalPL += position.ProfitValue;

                // Calculate holdings value (volume * price)
                if (double.TryParse(position.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var volume))
                {
                    // Holdings value uses the position's Price property. A volume that fails to
                    // parse contributes nothing.
                    totalHoldingsValue += volume * position.Price;
                }

                // Thousands separators are stripped before parsing. Example: "1,234.50" parses as
                // 1234.5; unparseable text adds nothing.
                if (!string.IsNullOrEmpty(position.Commission) &&
                    double.TryParse(position.Commission.Replace(",", string.Empty), out var commission))
                {
                    // Charges reach GetAccountBalance as negative values, so they lower equity.
                    totalCommission -= commission;
                }

                if (!string.IsNullOrEmpty(position.Interest) &&
                    double.TryParse(position.Interest.Replace(",", string.Empty), out var interest))
                {
                    totalInterest += interest;
                }
            }


            // Now get account summary with calculated totals
            var summary = client.Account.GetAccountBalance(totalPL, totalCommission, totalInterest, totalFees);
            if (summary == null)
            {
                ResetFooterValues();
                return;
            }

            // Update all values including HoldingsValue
            SetIfChanged(ref _holdingsValue, totalHoldingsValue, nameof(HoldingsValue));
            SetIfChanged(ref _profit, totalPL, nameof(Profit));
            SetIfChanged(ref _balance, summary.Balance, nameof(Balance));
            SetIfChanged(ref _credit, summary.Credit ?? 0, nameof(Credit));
            SetIfChanged(ref _equity, summary.Equity ?? 0, nameof(Equity));
            SetIfChanged(ref _usedMargin, summary.UsedMargin ?? 0, nameof(UsedMargin));
            SetIfChanged(ref _freeMargin, summary.FreeMargin ?? 0, nameof(FreeMargin));
            SetIfChanged(ref _marginLevel, summary.MarginLevel ?? 0, nameof(MarginLevel));
            // TotalProfitColor is derived from Profit, so it is raised explicitly after the fields
            // are set directly.
            OnPropertyChanged(nameof(TotalProfitColor));

            EvaluateMarginRisk();
        }
        catch (Exception)
        {
            ResetFooterValues();
        }
    }

    private void EvaluateMarginRisk()
    {
        try
        {
            GeneralParameters general = ParametersCache.Instance.GetGeneralParameters();
            if (general == null)
            {
                IsMarginCallWarning = false;
                return;
            }

            double warningThreshold = general.MarginCallPoint > 0 ? general.MarginCallPoint : 100.0;
            // Warning range is above 0 and below the threshold. A margin level of 0 means no
            // margin is in use, so it never warns; a threshold that is not set defaults to 100.
            IsMarginCallWarning = _marginLevel > 0 && _marginLevel < warningThreshold;

            double liquidationPoint = general.MinimumLiquidationPoint;
            if (liquidationPoint <= 0)
            {
                // Clear breach tracking when stop-out isn't configured.
                _stopOutBreachStartUtc = null;
                _stopOutBreachTicks = 0;
                return;
            }

            // The compared value depends on the configured MinimumLiquidationType:
            //   MarginLevel — MarginLevel (Equity/Margin*100) is compared.
            //   Equity      — Equity (currency) is compared directly.
            EnMinimumLiquidationType liquidationType = general.MinimumLiquidationType;
            // Selects the breach test by liquidation type: margin level (percent) for
            // MarginLevel, raw equity in account currency for Equity. Any other type
            // never counts as a breach, so no stop-out fires for it.
            bool levelBreached = liquidationType switch
            {
                EnMinimumLiquidationType.MarginLevel => _marginLevel > 0 && _marginLevel <= liquidationPoint,
                EnMinimumLiquidationType.Equity => _equity > 0 && _equity <= liquidationPoint,
                _ => false
            };

            // Require Balance > 0, and Margin > 0 for the margin-level check,
            // so a zero-margin account doesn't fire the stop-out check spuriously.
            bool balancePresent = _balance > 0;
            // The used-margin requirement applies only to the margin-level test. An equity
            // comparison needs no margin in use.
            bool marginInUse = (general.MinimumLiquidationType == EnMinimumLiquidationType.MarginLevel)
                ? _usedMargin > 0
                : true;

            bool isBreach = levelBreached && balancePresent && marginInUse;

            if (!isBreach)
            {
                // Any "not in breach" tick resets the confirmation window so the next
                // breach has to re-earn its streak.
                _stopOutBreachStartUtc = null;
                _stopOutBreachTicks    = 0;
                return;
            }

            // Breach detected. Start / continue the confirmation window.
            DateTime now = DateTime.UtcNow;
            // The last-breach snapshot is only recorded while positions are open. A breach seen
            // with an empty list keeps the previous snapshot.
            if (Positions.Count > 0)
            {
                _lastStopOutBreachUtc        = now;
                _lastStopOutBreachMarginLevel = _marginLevel;
                _lastStopOutBreachEquity      = _equity;
            }

            // The first breach tick opens the confirmation window and queues a delayed footer
            // refresh. That refresh produces the second reading the confirmation needs.
            if (_stopOutBreachStartUtc == null)
            {
                _stopOutBreachStartUtc = now;
                _stopOutBreachTicks    = 1;
                ScheduleStopOutVerification();
            }
            else
            {
                _stopOutBreachTicks++;
            }

            // Breach tracking above still runs when auto-liquidation is off or a liquidation is in
            // flight. Only the close step is skipped here.
            if (!general.AutoLiquidation || _isLiquidating || Positions.Count == 0)
            {
                return;
            }

            // If we already asked the server to close a position and haven't seen the
            // margin/balance impact yet, hold off. Otherwise the confirmation window
            // would fire a second liquidation for the state the server simply hasn't
            // refreshed into our broadcast cache yet.
            if (_stopOutSentinelUsedMargin is double sentinelMargin &&
                _stopOutSentinelBalance is double sentinelBalance)
            {
                // Both UsedMargin and Balance must match the values captured before the last close
                // for the reading to count as stale. If either moves by more than 1e-6, the
                // reading is treated as fresh.
                bool stillStale = Math.Abs(_usedMargin - sentinelMargin) < 1e-6 &&
                                  Math.Abs(_balance    - sentinelBalance) < 1e-6;
                if (stillStale)
                {
                    return;
                }
            }

            // Release the sentinel and let normal breach evaluation proceed.
            _stopOutSentinelUsedMargin = null;
            _stopOutSentinelBalance    = null;

            double elapsedMs = (now - _stopOutBreachStartUtc.Value).TotalMilliseconds;
            // Both conditions must hold: at least STOP_OUT_CONFIRM_MS since the first breach tick,
            // and at least two breach ticks. A single spike seen twice in quick succession
            // therefore does not liquidate.
            if (elapsedMs < STOP_OUT_CONFIRM_MS || _stopOutBreachTicks < 2)
            {
                return;
            }

            // Breach persisted — confirmed stop out.
            Journal.Add(
                JournalSource.Workspace,
                $"⚠️ Stop-out confirmed after {elapsedMs:F0}ms / {_stopOutBreachTicks} ticks " +
                (liquidationType == EnMinimumLiquidationType.Equity
                    ? $"(Equity {_equity:F2} ≤ {liquidationPoint:0.##}) — auto-liquidating"
                    : $"(MarginLevel {_marginLevel:F2}% ≤ {liquidationPoint:0.##}%) — auto-liquidating"));
            // Fire-and-forget. _isLiquidating keeps overlapping evaluations from starting a second
            // close.
            _ = LiquidateLargestLosingPositionAsync(general, liquidationPoint);
        }
        catch (Exception)
        {
            // Intentionally swallow - risk evaluation must not interrupt the UI pipeline
        }
    }

    /// <summary>
    /// Queue a single delayed refresh of the footer balance. Coalesces repeated
    /// calls so only one refresh is pending at a time.
    /// </summary>
    private void ScheduleStopOutVerification()
    {
        // The flag is cleared in the finally block, so at most one delayed refresh is ever queued.
        // Calls that arrive while one is pending are dropped rather than deferred.
        if (_stopOutVerifyScheduled)
        {
            return;
        }

        _stopOutVerifyScheduled = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // The 350 ms delay gives the account state time to change before the re-read that
                // supplies the second confirmation tick.
                await Task.Delay(350);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Disposal or the context-menu pause is checked after the delay, because
                    // either may have happened while waiting.
                    if (!_isDisposed && !_isPausedForContextMenu)
                    {
                        UpdateFooterInfoFromCurrentPositions();
                    }
                });
            }
            catch (Exception)
            {
                // Footer refresh is best-effort.
            }
            finally
            {
                _stopOutVerifyScheduled = false;
            }
        });
    }

    /// <summary>
    /// Close the single worst-P/L open position in response to a margin-level breach
    /// below the configured stop-out threshold.
    /// </summary>
    /// <remarks>
    /// Closes one position per breach entry, then relies on the next balance update
    /// to either find the margin level recovered or re-enter a breach.
    /// </remarks>
    /// <param name="liquidationPoint">Configured level that caused the breach.</param>
    /// <param name="general">General trading parameters providing MinimumLiquidationType.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task LiquidateLargestLosingPositionAsync(GeneralParameters general, double liquidationPoint)
    {
        // Re-entrancy guard. Only one stop-out close runs at a time, and the flag is cleared in
        // the finally block however the method exits.
        if (_isLiquidating)
        {
            return;
        }

        _isLiquidating = true;

        try
        {
            PositionViewModel worst = null;
            foreach (PositionViewModel position in Positions)
            {
                // Strict less-than means that on equal P/L, the position earliest in the list is
                // chosen.
                if (worst == null || position.ProfitValue < worst.ProfitValue)
                {
                    worst = position;
                }
            }

            if (worst is null)
            {
                return;
            }

            // Only a position that is actually losing is closed. If every position is flat or in
            // profit, the method returns without closing anything.
            if (worst.ProfitValue >= 0)
            {
                // Over-limit margin usage with no losing positions, nothing for us
                // to liquidate. Broker-side remediation is out of this client's scope.
                return;
            }

            string label = BuildStopOutComment(general.MinimumLiquidationType, liquidationPoint, _marginLevel, _equity);
            Journal.Add(
                JournalSource.Workspace,
                $"⚠️ {label} — closing worst position {worst.Symbol} #{worst.Ticket} (P/L {worst.ProfitValue:F2})");

            // Arm the cascade sentinel BEFORE sending the close. Any breach-evaluation
            // call that still sees unchanged UsedMargin/Balance treats them as stale
            // and holds until the server pushes fresh numbers.
            _stopOutSentinelUsedMargin = _usedMargin;
            _stopOutSentinelBalance    = _balance;

            await CloseForStopOutAsync(worst, label);

            // Best-effort wait for the server to push the post-close balance.
            // CloseForStopOutAsync already triggered RefreshPositionsFromApiAsync.
            var client = BriveTraClientService.Instance.Client;
            var start = DateTime.UtcNow;
            var settleUntil = start.AddMilliseconds(1500);
            bool refreshed = false;
            // First settle window, up to 1500 ms: polling stops early once the local list empties
            // or the margin or balance differs from the sentinel. With UsedMargin null, only a
            // balance change counts.
            while (!_isDisposed && DateTime.UtcNow < settleUntil)
            {
                await Task.Delay(STOP_OUT_CASCADE_POLL_MS);

                if (Positions.Count == 0)
                {
                    // Local list drained — treat as fresh.
                    refreshed = true;
                    break;
                }

                var latest = client?.Account?.GetAccountBalance(0, 0, 0, 0);
                if (latest != null)
                {
                    bool marginMoved  = latest.UsedMargin is double latestMargin &&
                                        Math.Abs(latestMargin - (_stopOutSentinelUsedMargin ?? latestMargin)) > 1e-6;
                    bool balanceMoved = Math.Abs(latest.Balance - (_stopOutSentinelBalance ?? latest.Balance)) > 1e-6;

                    // Each poll overwrites the flag, so only the last reading before the deadline
                    // decides whether the second wait runs.
                    refreshed = marginMoved || balanceMoved;
                }
            }

            // No fresh numbers yet — wait a little longer before re-evaluating.
            if (!refreshed)
            {
                // Second wait, up to a further 1500 ms. It exits on the first moved reading, so
                // the total wait is at most about 3 s plus one poll interval.
                start = DateTime.UtcNow;
                var hardDeadline = start.AddMilliseconds(1500);
                while (!_isDisposed && DateTime.UtcNow < hardDeadline)
                {
                    await Task.Delay(STOP_OUT_CASCADE_POLL_MS);
                    if (Positions.Count == 0)
                    {
                        break;
                    }

                    var latest = client?.Account?.GetAccountBalance(0, 0, 0, 0);
                    if (latest != null)
                    {
                        bool marginMoved  = latest.UsedMargin is double latestMargin &&
                                            Math.Abs(latestMargin - (_stopOutSentinelUsedMargin ?? latestMargin)) > 1e-6;
                        bool balanceMoved = Math.Abs(latest.Balance - (_stopOutSentinelBalance ?? latest.Balance)) > 1e-6;

                        if (marginMoved || balanceMoved)
                        {
                            break;
                        }
                    }
                }
            }

            // Reset the confirmation window and schedule a fresh evaluation.
            _stopOutBreachStartUtc = null;
            _stopOutBreachTicks    = 0;
            ScheduleStopOutVerification();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Workspace, $"Stop-out liquidation error: {ex.Message}");
        }
        finally
        {
            _isLiquidating = false;
        }
    }

    private void OnMarketTickReceivedForLimitTrigger(object? sender, MarketTickQuote tick)
    {
        if (_isPausedForContextMenu || _isDisposed || tick == null)
        {
            return;
        }

        double bid = tick.Bid;
        double ask = tick.Ask;

        if (bid <= 0 || ask <= 0)
        {
            return;
        }

        foreach (PositionViewModel position in Positions)
        {
            if (position.SymbolId != tick.SymbolId)
            {
                continue;
            }

            // A ticket stays in this set while its close is in flight, so repeated ticks at the
            // trigger price send only one close. The set entry is removed only on rejection or
            // exception.
            if (_limitTriggeredTickets.Contains(position.Ticket))
            {
                continue;
            }

            // BriveTra bid/ask conventions — mirrors the server's own native trigger.
            //   BUY  position, TP hit  → bid >= TP           (exit at long's bid side)
            //   BUY  position, SL hit  → bid <= SL
            //   SELL position, TP hit  → ask <= TP           (exit at short's ask side)
            //   SELL position, SL hit  → ask >= SL
            string limitName = null;
            double? limitPrice = null;

            if (position.IsBuy)
            {
                // Both bid and ask must be past the level, not just the side named in the table
                // above. Example: a buy with TP 1.1000 and quotes 1.1001/1.0999 does not trigger.
                if (position.TakeProfitValue is { } tpValue && tpValue > 0 && bid >= tpValue && ask >= tpValue)
                {
                    limitName = "Take Profit";
                    limitPrice = tpValue;
                }
                else if (position.StopLossValue is { } slValue && slValue > 0 && bid <= slValue && ask <= slValue)
                {
                    limitName = "Stop Loss";
                    limitPrice = slValue;
                }
            }
            else
            {
                if (position.TakeProfitValue is { } tpValue && tpValue > 0 && ask <= tpValue && bid <= tpValue)
                {
                    limitName = "Take Profit";
                    limitPrice = tpValue;
                }
                else if (position.StopLossValue is { } slValue && slValue > 0 && ask >= slValue && bid >= slValue)
                {
                    limitName = "Stop Loss";
                    limitPrice = slValue;
                }
            }

            if (limitName == null || limitPrice == null)
            {
                continue;
            }

            // This check runs after price matching, so a position with a server-side order never
            // enters _limitTriggeredTickets here.
            if (HasServerSideSltpProtection(position))
            {
                // Server-side SL/TP (a rawSltpOrders entry for this ticket) means the
                // platform closes this itself; a client-side close would race it.
                continue;
            }

            _limitTriggeredTickets.Add(position.Ticket);
            _ = CloseForLimitHitAsync(position, limitName, limitPrice.Value, bid, ask);
        }
    }

    /// <summary>
    /// True when a server-side SL/TP order exists for this position in the most
    /// recently observed SLTP order list. When true, the platform will handle the
    /// close itself, so the client-side limit watchdog must back off to avoid a
    /// race where two close paths attempt to exit the same ticket.
    /// </summary>
    private bool HasServerSideSltpProtection(PositionViewModel position)
    {
        foreach (var sltp in _rawSltpOrders)
        {
            if (sltp.PositionId == position.Ticket)
            {
                return true;
            }
        }

        return false;
    }

    private async Task CloseForLimitHitAsync(
        PositionViewModel position,
        string limitName,
        double limitPrice,
        double bid,
        double ask)
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client is null)
                return;

            string priceLabel = limitPrice.ToString($"F{position.SymbolDigits}");
            string comment = $"{limitName} hit at {priceLabel}";

            // The close reason is recorded before the close is sent, so it is already available
            // when the close is reported back.
            CloseReasonRegistry.Record(position.Ticket.Value, comment);

            Journal.Add(JournalSource.Workspace,
                $"🎯 {limitName} hit on {position.Symbol} #{position.Ticket} at {priceLabel} (bid {bid}/ask {ask}) — closing");

            // Optimistic removal, so the grid and chart lines drop the position at once. A
            // rejected close re-adds it below.
            await Dispatcher.UIThread.InvokeAsync(() => Positions.Remove(position));
            PositionLineService.Instance.ForcePositionsUpdatedImmediate();
            RequestFooterUpdate();

            var closeRequest = new CloseMarketOrderRequest
            {
                AccountId = SessionContextManager.Instance.AccountId,
                PositionId = position.Ticket,
                Amount = ParseVolume(position.Volume),
                Comment = comment
            };

            ApiResponse<CloseMarketOrder> result = await client.Trading.CloseMarketOrderAsync(closeRequest);

            // On success the ticket stays in _limitTriggeredTickets, which keeps any later tick
            // from retrying a close on it.
            if (result?.Success == true)
            {
                Journal.Add(JournalSource.Workspace,
                    $"✅ {comment} — closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
                SoundService.Instance.PlaySound(SoundType.PositionClose);
                _ = RefreshPositionsFromApiAsync();
            }
            else
            {
                Journal.Add(JournalSource.Workspace,
                    $"❌ Limit close rejected for #{position.Ticket}: {result?.Message}");
                SoundService.Instance.PlaySound(SoundType.Error);

                // The refreshes run before re-adding so current server data and SL/TP orders are
                // in place first. The re-add is skipped if the refresh already restored the
                // ticket, which avoids a duplicate row.
                await RefreshPositionsFromApiAsync();
                await RefreshSLTPOrdersFromApiAsync();
                UpdatePositionsFromSltpOrders();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (Positions.All(p => p.Ticket != position.Ticket))
                        Positions.Add(position);
                });

                PositionLineService.Instance.ForcePositionsUpdatedImmediate();
                // Releasing the ticket lets a later tick retry the close if the price is still
                // past the level.
                _limitTriggeredTickets.Remove(position.Ticket);
            }
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Workspace,
                $"Limit close exception #{position.Ticket}: {ex.Message}");
            // After an exception the ticket is released and a reconcile is started, because
            // whether the server closed the position is unknown.
            _limitTriggeredTickets.Remove(position.Ticket);
            _ = RefreshPositionsFromApiAsync();
        }
    }

    /// <summary>
    /// Issue a close command as part of a margin stop-out response.
    ///
    /// The comment is stamped with the stop-out type so the journal attributes
    /// the fill to the margin call rather than a user-initiated close.
    ///
    /// Removes the position optimistically and restores it only when the server
    /// rejects the close.
    /// </summary>
    private async Task CloseForStopOutAsync(PositionViewModel position, string comment)
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client is null)
            {
                Journal.Add(JournalSource.Workspace, "Stop-out close aborted: client not initialized");
                return;
            }

            // Optimistic UI removal — restored on failure.
            await Dispatcher.UIThread.InvokeAsync(() => Positions.Remove(position));
            PositionLineService.Instance.ForcePositionsUpdatedImmediate();
            RequestFooterUpdate();

            // Record the close reason before sending the close.
            CloseReasonRegistry.Record(position.Ticket.Value, comment);

            var closeRequest = new CloseMarketOrderRequest
            {
                AccountId = SessionContextManager.Instance.AccountId,
                PositionId = position.Ticket,
                Amount = ParseVolume(position.Volume),
                Comment = comment
            };

            ApiResponse<CloseMarketOrder> result = await client.Trading.CloseMarketOrderAsync(closeRequest);

            if (result?.Success == true)
            {
                Journal.Add(
                    JournalSource.Workspace,
                    $"✅ {comment} — closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
                SoundService.Instance.PlaySound(SoundType.PositionClose);
            }
            else
            {
                Journal.Add(
                    JournalSource.Workspace,
                    $"❌ Stop-out close rejected for #{position.Ticket}: {result?.Message}");
                SoundService.Instance.PlaySound(SoundType.Error);

                // Server rejected — restore the position so local UI doesn't lag behind
                // the broker.
                await Dispatcher.UIThread.InvokeAsync(() => Positions.Add(position));
                PositionLineService.Instance.ForcePositionsUpdatedImmediate();
            }

            // Follow-up pull to reconcile the authoritative state — supersedes whatever
            // local optimistic edits we made above.
            _ = RefreshPositionsFromApiAsync();
        }
        catch (Exception ex)
        {
            Journal.Add(
                JournalSource.Workspace,
                $"Stop-out close exception #{position.Ticket}: {ex.Message}");
            _ = RefreshPositionsFromApiAsync();
        }
    }

    private void SetIfChanged(ref double field, double value, string propertyName)
    {
        // Changes smaller than 0.0001 are ignored to avoid property-change noise from recomputed
        // doubles. Example: 1000.00004 against 1000.0 raises no notification.
        if (Math.Abs(field - value) < 0.0001)
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    #region Throttled Update Methods

    private void RequestFooterUpdate()
    {
        _hasPendingFooterUpdate = true;
    }

    #endregion

    #region Context Menu Pause Control

    /// <summary>
    /// Pause all updates when context menu is open to prevent crashes
    /// </summary>
    public void PauseUpdates()
    {
        _isPausedForContextMenu = true;
    }

    /// <summary>
    /// Resume updates when context menu closes
    /// </summary>
    public void ResumeUpdates()
    {
        _isPausedForContextMenu = false;
    }

    #endregion
}
