/*
 * Clears a position's stop loss or take profit by finding the server-side SL/TP order for that
 * position, then either deleting it or updating it with one side nulled. After a successful clear,
 * the position's fields are reset on the UI thread. Each clear first asks the trade request
 * validator for permission and stops quietly if refused. Outcomes and exceptions go to the journal
 * instead of propagating. The upsert handler keeps the SLTPOrders view models, the raw order list
 * and the matching position's SL/TP fields in step with an incoming order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

public partial class TradePanelViewModel
{
    #region Clear Stop Loss
    /// <summary>
    /// A null position or a refused validation returns with no journal entry; volume 0 is passed
    /// because clearing a level opens no size.
    /// </summary>
    private async Task ClearStopLossAsync(PositionViewModel? position)
    {
        if (position == null) return;
        if (!await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance
                .EnsureAllowedAsync(position.SymbolId,
                    GARVARIA.UI.Services.Trading.TradeOperation.ClearStopLoss,
                    volume: 0,
                    symbolNameHint: position.Symbol)) return;

        try
        {
            var client = BriveTraClientService.Instance.Client;
            // With no connected client the method ends without a journal entry or any change to
            // the position.
            if (client == null) return;

            // Fetches every SL/TP order and takes the first whose PositionId equals the position's
            // ticket; a null response or null Data yields no match.
            var existingResponse = await client.Trading.GetAllSLTPOrdersAsync();
            var existing = existingResponse?.Data?.FirstOrDefault(s => s.PositionId == position.Ticket);

            // With no order on the server there is nothing to clear remotely, so only the local
            // fields are reset to match.
            if (existing == null)
            {
                // The awaits above may resume off the UI thread, so bound position properties are
                // set through the dispatcher.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.StopLoss = 0;
                    position.StopLossValue = 0;
                    position.StopLossDisplay = "-";
                });
                return;
            }

            // Removing the stop loss from an order with no positive take profit would leave it
            // empty, so the whole order is deleted; for example, SL 1.0850 with TP null goes down
            // this path.
            if (existing.TakeProfit == null || existing.TakeProfit <= 0)
            {
                var del = await client.Trading.DeleteSLTPOrderAsync(existing.Id);
                if (del?.Success == true)
                {
                    Journal.Add(JournalSource.TradePanel, $"✅ Stop Loss cleared for {position.Symbol} #{position.Ticket}");
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        position.StopLoss = 0;
                        position.StopLossValue = 0;
                        position.StopLossDisplay = "-";
                    });
                }
                else
                {
                    // On failure the position keeps its old stop loss values, so the display still
                    // shows the level.
                    Journal.Add(JournalSource.TradePanel, $"❌ Failed to clear Stop Loss for #{position.Ticket}: {del?.Message}");
                }
                return;
            }

            // Otherwise the order is rewritten with a null stop loss and the existing take profit
            // kept; Volume is a string parsed with the current culture, and a parse failure lands
            // in the catch below.
            var update = await client.Trading.UpdateSLTPOrderAsync(existing.Id, double.Parse(position.Volume), null, existing.TakeProfit);
            if (update?.Success == true)
            {
                Journal.Add(JournalSource.TradePanel, $"✅ Stop Loss cleared for {position.Symbol} #{position.Ticket}");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.StopLoss = 0;
                    position.StopLossValue = 0;
                    position.StopLossDisplay = "-";
                });
            }
            else
            {
                Journal.Add(JournalSource.TradePanel, $"❌ Failed to clear Stop Loss for #{position.Ticket}: {update?.Message}");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including from the client calls or parsing, is journaled and leaves
            // the position untouched.
            Journal.Add(JournalSource.TradePanel, $"Error clearing Stop Loss: {ex.Message}");
        }
    }
    #endregion

    #region Clear Take Profit
    /// <summary>
    /// Same flow as the stop-loss clear with the roles of stop loss and take profit swapped.
    /// </summary>
    private async Task ClearTakeProfitAsync(PositionViewModel? position)
    {
        if (position == null) return;
        if (!await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance
                .EnsureAllowedAsync(position.SymbolId,
                    GARVARIA.UI.Services.Trading.TradeOperation.ClearTakeProfit,
                    volume: 0,
                    symbolNameHint: position.Symbol)) return;

        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;

            var existingResponse = await client.Trading.GetAllSLTPOrdersAsync();
            var existing = existingResponse?.Data?.FirstOrDefault(s => s.PositionId == position.Ticket);

            if (existing == null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.TakeProfit = 0;
                    position.TakeProfitValue = 0;
                    position.TakeProfitDisplay = "-";
                });
                return;
            }

            // For example, TP 1.0900 with SL 0 has nothing left after clearing, so the order is
            // deleted rather than updated.
            if (existing.StopLoss == null || existing.StopLoss <= 0)
            {
                var del = await client.Trading.DeleteSLTPOrderAsync(existing.Id);
                if (del?.Success == true)
                {
                    Journal.Add(JournalSource.TradePanel, $"✅ Take Profit cleared for {position.Symbol} #{position.Ticket}");
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        position.TakeProfit = 0;
                        position.TakeProfitValue = 0;
                        position.TakeProfitDisplay = "-";
                    });
                }
                else
                {
                    Journal.Add(JournalSource.TradePanel, $"❌ Failed to clear Take Profit for #{position.Ticket}: {del?.Message}");
                }
                return;
            }

            // Keeps the existing stop loss and sends null for take profit.
            var update = await client.Trading.UpdateSLTPOrderAsync(existing.Id, double.Parse(position.Volume), existing.StopLoss, null);
            if (update?.Success == true)
            {
                Journal.Add(JournalSource.TradePanel, $"✅ Take Profit cleared for {position.Symbol} #{position.Ticket}");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.TakeProfit = 0;
                    position.TakeProfitValue = 0;
                    position.TakeProfitDisplay = "-";
                });
            }
            else
            {
                Journal.Add(JournalSource.TradePanel, $"❌ Failed to clear Take Profit for #{position.Ticket}: {update?.Message}");
            }
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"Error clearing Take Profit: {ex.Message}");
        }
    }
    #endregion

    #region Handlers
    /// <summary>
    /// Matches by order id and replaces the view model at the same index, so an updated order keeps
    /// its place in the list.
    /// </summary>
    private void HandleSLTPOrderUpsert(BriveTra.Core.Models.Trading.Orders.SLTPOrder order)
    {
        var existing = SLTPOrders.FirstOrDefault(s => s.OrderId == order.Id);
        if (existing != null)
        {
            var idx = SLTPOrders.IndexOf(existing);
            SLTPOrders[idx] = new SLTPOrderViewModel(order);
        }
        else
        {
            SLTPOrders.Add(new SLTPOrderViewModel(order));
        }

        // The raw copy is removed and re-added, so an updated order moves to the end of
        // _rawSltpOrders.
        var rawExisting = _rawSltpOrders.FirstOrDefault(s => s.Id == order.Id);
        if (rawExisting != null)
        {
            _rawSltpOrders.Remove(rawExisting);
        }
        _rawSltpOrders.Add(order);

        // If no position has this ticket, only the two order lists are updated.
        var position = Positions.FirstOrDefault(p => p.Ticket == order.PositionId);
        if (position != null)
        {
            // Only positive levels are applied; a null or zero stop loss in the order leaves the
            // position's current stop loss fields as they are.
            if (order.StopLoss.HasValue && order.StopLoss.Value > 0)
            {
                position.StopLoss = order.StopLoss.Value;
                position.StopLossValue = (double?)order.StopLoss.Value;
                // Digits come from the cached symbol, falling back to the position's own; with 5
                // digits 1.08504 shows as "1.08504", with 2 it rounds to "1.09".
                var digits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(position.SymbolId)?.Digits ?? position.SymbolDigits;
                position.StopLossDisplay = order.StopLoss.Value.ToString($"F{digits}");
            }
            if (order.TakeProfit.HasValue && order.TakeProfit.Value > 0)
            {
                position.TakeProfit = order.TakeProfit.Value;
                position.TakeProfitValue = (double?)order.TakeProfit.Value;
                // Same digit lookup as for the stop loss, repeated because each branch may run
                // alone.
                var digits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(position.SymbolId)?.Digits ?? position.SymbolDigits;
                position.TakeProfitDisplay = order.TakeProfit.Value.ToString($"F{digits}");
            }
        }
    }
    #endregion
}
