/*
 * Pairs the open buy and sell positions of one symbol and closes them against each other with the
 * client's hedge-close call, one request per pair. A validator check and a client check come
 * first. Volumes are then parsed from text, each side is sorted by volume, largest first, and two
 * cursors walk the lists. Each request closes the smaller remaining volume of the current pair.
 * Results are counted, written to the journal, reported by sound or toast, and a position refresh
 * is started without being awaited.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using BriveTra.Core.Models.Trading;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using BriveTra.Core.Models.ValueObject;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;
using Avalonia.Platform;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Closes the buy and sell positions of a symbol against each other in pairs,
        /// largest volumes first.
        /// </summary>
        private async Task CloseAllByHedgeAsync(SymbolId symbolId)
        {
            try
            {
                // If the validator refuses, the method returns without writing anything to the
                // journal here.
                if (!await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(
                        symbolId, GARVARIA.UI.Services.Trading.TradeOperation.CloseByHedge))
                {
                    return;
                }

                var client = BriveTraClientService.Instance.Client;
                if (client is null)
                {
                    Journal.Add(JournalSource.UI, "Close All By Hedge aborted: client not initialized");
                    return;
                }

                var positions = Positions.Where(p => p.SymbolId.Equals(symbolId)).ToList();
                if (positions.Count == 0)
                {
                    return;
                }

                // The symbol is read from the first match only and is used just in messages.
                var symbol = positions[0].Symbol;

                // Volume text is parsed with the invariant culture. Unparsable volumes become 0
                // and, like any non-positive volume, are dropped, so those positions are never
                // paired.
                var buys = positions
                    .Where(p => p.IsBuy)
                    .Select(p => (ticket: p.Ticket, remaining: double.TryParse(p.Volume, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0d))
                    .Where(t => t.remaining > 0)
                    .ToList();

                var sells = positions
                    .Where(p => !p.IsBuy)
                    .Select(p => (ticket: p.Ticket, remaining: double.TryParse(p.Volume, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0d))
                    .Where(t => t.remaining > 0)
                    .ToList();

                // A hedge close needs at least one position on each side.
                if (buys.Count == 0 || sells.Count == 0)
                {
                    Journal.Add(JournalSource.UI, $"Close All By Hedge skipped on {symbol}: no opposite-side positions");
                    return;
                }

                Journal.Add(JournalSource.UI, $"Close All By Hedge on {symbol}: pairing {buys.Count} buy(s) with {sells.Count} sell(s)");

                int okCount = 0, failCount = 0;
                // Example with buys 3 and 1 and sells 2 and 2: the first request closes 2 and the
                // sell cursor moves on. The second closes 1, using the first buy's remaining 1,
                // and the buy cursor moves on. The third pairs the second buy with the 1 left on
                // the second sell, and both cursors finish.
                buys = buys.OrderByDescending(t => t.remaining).ToList();
                sells = sells.OrderByDescending(t => t.remaining).ToList();

                int bi = 0, si = 0;
                while (bi < buys.Count && si < sells.Count)
                {
                    var buy = buys[bi];
                    var sell = sells[si];
                    var amount = Math.Min(buy.remaining, sell.remaining);
                    // Guards against a zero amount, which would make no progress.
                    if (amount <= 0)
                    {
                        if (buy.remaining <= 0) bi++;
                        if (sell.remaining <= 0) si++;
                        continue;
                    }

                    try
                    {
                        var response = await client.Trading.CloseByHedge(new BriveTra.Core.Models.Trading.Orders.CloseMarketOrdersByHedgeRequest
                        {
                            FirstPositionId = buy.ticket,
                            SecondPositionId = sell.ticket,
                            Amount = amount
                        });
                        // Both tickets are recorded once the call returns, whether or not the
                        // response reports success. They are not recorded if the call throws.
                        GARVARIA.UI.Services.CloseReasonRegistry.RecordClientClose(buy.ticket.Value);
                        GARVARIA.UI.Services.CloseReasonRegistry.RecordClientClose(sell.ticket.Value);
                        if (response?.Success == true)
                        {
                            okCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    catch
                    {
                        // A thrown call counts as a failed pair. The volumes below are still
                        // reduced, so that pair is not retried.
                        failCount++;
                    }

                    // The tuples are value copies, so the reduced values must be written back for
                    // a position that stays current into the next iteration.
                    buy.remaining -= amount;
                    sell.remaining -= amount;
                    buys[bi] = buy;
                    sells[si] = sell;
                    if (buy.remaining <= 0) bi++;
                    if (sell.remaining <= 0) si++;
                }

                // This journal line is written even when every pair failed.
                Journal.Add(JournalSource.UI, $"✅ Close All By Hedge on {symbol}: {okCount} pair(s) succeeded{(failCount > 0 ? $", {failCount} failed" : "")}");
                try
                {
                    if (okCount > 0)
                    {
                        SoundService.Instance.PlaySound(SoundType.PositionClose);
                        if (failCount > 0)
                        {
                            ToastService.Instance.ShowWarning($"Close All By Hedge on {symbol}: {okCount} pair(s) succeeded, {failCount} failed");
                        }
                    }
                    else
                    {
                        // Reaching here means every attempted pair failed, because the loop ran at
                        // least once.
                        ToastService.Instance.ShowError($"Close All By Hedge on {symbol} failed for all {failCount} pair(s)");
                    }
                }
                catch
                {
                    // UI toast/sound is best-effort.
                }
                // The refresh task is discarded, so its errors are not observed here.
                _ = RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-pair calls, such as the validator call or
                // building the lists.
                Journal.Add(JournalSource.UI, $"Failed to close all by hedge: {ex.Message}");
                ToastService.Instance.ShowError($"Close All By Hedge failed: {ex.Message}");
            }
        }
    }
}
