/*
 * Keeps an armed position's stop loss trailing the market. SetTrailingStop and
 * RestoreTrailingStops fill a concurrent map from ticket to symbol, and OnTickForTrailingStop
 * reads that map on the tick thread so ticks of untrailed symbols are dropped before anything is
 * posted. On the UI thread, each armed position of the tick's symbol gets a candidate stop at the
 * chosen distance from the bid (buy) or ask (sell). A request starts only when that candidate
 * improves the current stop by more than half a point. The in-flight set lets one
 * MoveTrailingStopAsync run per ticket, which updates or creates the position's SL/TP order and
 * applies the result through HandleSLTPOrderUpsert.
 */
using Avalonia.Threading;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Trailing stop: an armed position's stop loss follows the price at the chosen distance (in points) once the
/// position is that far in profit, and never moves back. The armed tickets are kept by TrailingStopRegistry.
/// </summary>
public partial class TradePanelViewModel
{
    /// <summary>
    /// Tickets with a stop-loss request underway. A ticket is added before its request starts and
    /// removed in MoveTrailingStopAsync's finally, so a burst of ticks sends one request per ticket
    /// at a time.
    /// </summary>
    private readonly HashSet<TicketId> _trailingInFlight = new();
    // The symbols of armed positions, read on the tick thread so a tick of another symbol posts nothing.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TicketId, SymbolId> _armedTrailing = new();

    /// <summary>Arms the trailing stop of a position at the given distance in points; 0 disarms it.</summary>
    public void SetTrailingStop(PositionViewModel position, int points)
    {
        // Negative input is stored as 0, so the position counts as unarmed. The branches below
        // test the raw value, which gives the same result, since anything not above 0 disarms.
        position.TrailingStopPoints = Math.Max(0, points);
        if (points > 0) _armedTrailing[position.Ticket] = position.SymbolId;
        else _armedTrailing.TryRemove(position.Ticket, out _);
        if (points > 0)
        {
            // The registry keeps the raw ticket number, which RestoreTrailingStops checks with
            // WasArmed after a later load.
            TrailingStopRegistry.MarkArmed(position.Ticket.Value);
            Journal.Add(JournalSource.TradePanel, $"Trailing stop {points} points armed on {position.Symbol} #{position.Ticket}");
        }
        else
        {
            TrailingStopRegistry.Unmark(position.Ticket.Value);
            Journal.Add(JournalSource.TradePanel, $"Trailing stop removed from {position.Symbol} #{position.Ticket}");
        }
    }

    /// <summary>Asks for a custom trailing distance, then arms it.</summary>
    public void ShowCustomTrailingStopDialog(PositionViewModel position)
    {
        // The symbol's StopOffset, or 0 when the client or its cached parameters are absent, goes
        // to the dialog; the chosen points come back through the callback into SetTrailingStop.
        var prm = BriveTraClientService.Instance.Client?.Account.GetCachedSymbolParameters(position.SymbolId);
        TradingWindowManager.Instance.ShowTrailingStopCustomDialog(position.Symbol, position.TrailingStopPoints,
            points => SetTrailingStop(position, points), prm?.StopOffset ?? 0);
    }

    /// <summary>After a load, positions armed in an earlier run trail again at their present stop-loss distance.</summary>
    private void RestoreTrailingStops()
    {
        foreach (var position in Positions)
        {
            // Skips positions already trailing and those the registry never marked. The distance
            // itself isn't kept, so it is rebuilt from the live price and the present stop.
            if (position.TrailingStopPoints > 0 || !TrailingStopRegistry.WasArmed(position.Ticket.Value)) continue;
            var point = PointSize(position);
            var (bid, ask, _) = MarketWatchPriceLookup.GetPrices(position.Symbol, position.SymbolId, 0, 0);
            // A buy is measured from the bid and a sell from the ask, the same sides
            // OnTickForTrailingStop uses.
            var price = position.IsBuy ? bid : ask;
            if (position.StopLossValue is > 0 && price > 0)
            {
                // Example: a buy with bid 1.10500, stop 1.10300 and point 0.00001 gives
                // round(0.00200 / 0.00001) = 200 points. A position with no stop or no price stays
                // unarmed.
                position.TrailingStopPoints = (int)Math.Round(Math.Abs(price - position.StopLossValue.Value) / point);
                _armedTrailing[position.Ticket] = position.SymbolId;
            }
        }
    }

    private void OnTickForTrailingStop(object? sender, MarketTickQuote tick)
    {
        // Runs on the client's tick thread. A tick missing either side is ignored.
        if (_isDisposed || tick == null || tick.Bid <= 0 || tick.Ask <= 0) return;
        // A scan of the map's values keeps ticks of symbols nobody trails from posting work to the
        // UI thread.
        if (!_armedTrailing.Values.Contains(tick.SymbolId)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Tickets whose position has left the panel (closed, or another account) are disarmed here.
            foreach (var ticket in _armedTrailing.Keys.Where(t => Positions.All(p => p.Ticket != t)).ToList())
                _armedTrailing.TryRemove(ticket, out _);
            // A list copy is iterated while requests are started.
            foreach (var position in Positions.ToList())
            {
                if (position.SymbolId != tick.SymbolId || position.TrailingStopPoints <= 0) continue;
                var point = PointSize(position);
                var distance = position.TrailingStopPoints * point;
                double candidate;
                if (position.IsBuy)
                {
                    // The stop moves only once the bid is more than the distance above the open
                    // price. Example: open 1.10000 and 200 points of 0.00001 give 0.00200, so the
                    // bid must exceed 1.10200.
                    if (tick.Bid - position.Price <= distance) continue;
                    candidate = Math.Round(tick.Bid - distance, position.SymbolDigits);
                    // Only a rise of more than half a point over the current stop is sent, so the
                    // stop never moves back. Example: bid 1.10350 gives candidate 1.10150, which
                    // replaces a stop of 1.10100 but not one of 1.10150.
                    if (position.StopLossValue is > 0 && candidate <= position.StopLossValue.Value + point / 2) continue;
                }
                else
                {
                    // Mirror of the buy case: profit is open price minus ask, the candidate sits
                    // above the ask, and only a drop of more than half a point below the current
                    // stop is sent.
                    if (position.Price - tick.Ask <= distance) continue;
                    candidate = Math.Round(tick.Ask + distance, position.SymbolDigits);
                    if (position.StopLossValue is > 0 && candidate >= position.StopLossValue.Value - point / 2) continue;
                }
                // Add returns false while this ticket's request still runs, so the tick is
                // skipped. The task isn't awaited; its errors are journaled inside it.
                if (_trailingInFlight.Add(position.Ticket))
                    _ = MoveTrailingStopAsync(position, candidate);
            }
        });
    }

    private async Task MoveTrailingStopAsync(PositionViewModel position, double stopLoss)
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;
            // An SL/TP order already tied to the position is updated with its own amount.
            // Otherwise a new order is created for the position's parsed volume.
            var existing = _rawSltpOrders.FirstOrDefault(o => o.PositionId == position.Ticket);
            // A take profit already on the existing order takes precedence over the row's value; a
            // missing or non-positive one is sent as null.
            double? takeProfit = position.TakeProfitValue is > 0 ? position.TakeProfitValue : null;
            var response = existing != null
                ? await client.Trading.UpdateSLTPOrderAsync(existing.Id, existing.Amount, stopLoss, existing.TakeProfit ?? takeProfit)
                : await client.Trading.CreateSLTPOrderAsync(position.Ticket, ParseVolume(position.Volume), stopLoss, takeProfit);
            if (response?.Success == true && response.Data != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() => HandleSLTPOrderUpsert(response.Data));
                Journal.Add(JournalSource.TradePanel, $"Trailing stop moved SL of {position.Symbol} #{position.Ticket} to {stopLoss.ToString($"F{position.SymbolDigits}")}");
            }
            else
            {
                Journal.Add(JournalSource.TradePanel, $"Trailing stop could not move SL of #{position.Ticket}: {response?.Message}");
            }
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.TradePanel, $"Trailing stop error #{position.Ticket}: {ex.Message}");
        }
        finally
        {
            // Runs after success, refusal and exceptions alike, so a failed move leaves later
            // ticks free to try again.
            _trailingInFlight.Remove(position.Ticket);
        }
    }

    private static double PointSize(PositionViewModel position)
    {
        var symbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(position.SymbolId);
        // The symbol's tick size is used when positive; otherwise a point is 10^-digits, so 5
        // digits give 0.00001.
        return symbol is { TickSize: > 0 } ? symbol.TickSize : Math.Pow(10, -position.SymbolDigits);
    }
}
