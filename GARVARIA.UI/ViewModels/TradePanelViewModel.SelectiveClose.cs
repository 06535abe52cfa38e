/*
 * Bulk-closes open positions and bulk-deletes pending orders chosen by symbol or by order type
 * text, and reverses a single position through the trading client. Each bulk method copies the
 * matching items out of Positions or PendingOrders, writes a starting journal line, and runs one
 * deletion per item at the same time through DeletePositionAsync or DeletePendingOrderAsync. It
 * then journals how many succeeded and failed. Per-item exceptions are caught inside each task, so
 * one failure does not stop the others. Any other exception becomes a single journal line rather
 * than reaching the caller. The inverse path validates the request, calls the client, journals the
 * outcome with a sound, and starts a positions refresh on success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Orders;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Closes every open position whose SymbolId equals the argument. Position closes are
        /// counted differently from the order methods below: a close counts as a success when
        /// DeletePositionAsync completes without throwing, with no later check of the Positions
        /// list.
        /// </summary>
        public async Task ClosePositionsBySymbolAsync(SymbolId symbolId)
        {
            try
            {
                // ToList fixes the set of positions before any close can change Positions, so
                // later removals do not affect the tasks started below.
                var symbolPositions = Positions.Where(p => p.SymbolId == symbolId).ToList();
                // With no matching positions the method returns before writing any journal line.
                if (!symbolPositions.Any()) return;

                // Every item in the list shares the same SymbolId, so the first item's Symbol
                // serves as the display name for both journal lines.
                var symbolName = symbolPositions.First().Symbol;
                var positionCount = symbolPositions.Count;
                Journal.Add(JournalSource.Client, $"Closing all {symbolName} positions ({positionCount} total)");

                // Select starts one close per position and ToList forces them all to begin before
                // WhenAll waits. Each lambda catches its own exception and returns a (Success,
                // Ticket) tuple, so WhenAll never faults and collects one tuple per position in
                // input order.
                var results = await Task.WhenAll(symbolPositions.Select(async position =>
                {
                    try
                    {
                        await DeletePositionAsync(position);
                        return (Success: true, position.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, position.Ticket);
                    }
                }).ToList());

                // With 3 positions where one close throws, successCount is 2 and failCount is 1,
                // giving "Closed 2/3 ... positions, 1 failed". The ", N failed" suffix appears
                // only when failCount is above zero.
                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Closed {successCount}/{positionCount} {symbolName} positions" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the per-item lambdas. The method reports
                // through the journal and does not rethrow.
                Journal.Add(JournalSource.Client, "Failed to close positions by symbol: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every pending order regardless of symbol or type, in parallel.
        /// </summary>
        public async Task DeleteAllOrdersAsync()
        {
            try
            {
                var orderCount = PendingOrders.Count;
                // The starting line is written before the empty check. With no pending orders it
                // journals "(0 total)" and then returns without a result line.
                Journal.Add(JournalSource.Client, $"Deleting all orders ({orderCount} total)");

                // Snapshot taken so deletions that remove items from PendingOrders do not alter
                // the set being processed.
                var allOrders = PendingOrders.ToList();
                if (!allOrders.Any()) return;

                var results = await Task.WhenAll(allOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                // Success here comes from the membership check inside each task: an order still
                // present in PendingOrders after its delete counts as failed. For example, 5
                // orders with 4 removed gives "Deleted 4/5 orders, 1 failed".
                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{allOrders.Count} orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete all orders: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes pending orders whose Type text contains "Limit", ignoring case.
        /// </summary>
        public async Task DeleteLimitOrdersAsync()
        {
            try
            {
                // Contains also matches combined types. A type such as "Buy Stop Limit" is
                // selected here as well as by DeleteStopLimitOrdersAsync.
                var limitOrders = PendingOrders.Where(o => o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)).ToList();
                if (!limitOrders.Any()) return;

                var orderCount = limitOrders.Count;
                Journal.Add(JournalSource.Client, $"Deleting limit orders ({orderCount} total)");

                var results = await Task.WhenAll(limitOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{orderCount} limit orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete limit orders: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes pending orders whose Type contains "Stop" but not "Limit".
        /// </summary>
        public async Task DeleteStopOrdersAsync()
        {
            try
            {
                // The second condition keeps stop-limit types out. "Sell Stop" matches, while
                // "Sell Stop Limit" does not and is left for DeleteStopLimitOrdersAsync.
                var stopOrders = PendingOrders.Where(o => o.Type.Contains("Stop", StringComparison.OrdinalIgnoreCase) && 
                    !o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)).ToList();
                if (!stopOrders.Any()) return;

                var orderCount = stopOrders.Count;
                Journal.Add(JournalSource.Client, $"Deleting stop orders ({orderCount} total)");

                var results = await Task.WhenAll(stopOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{orderCount} stop orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete stop orders: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes pending orders whose Type contains both "Stop" and "Limit", in either order and
        /// any case.
        /// </summary>
        public async Task DeleteStopLimitOrdersAsync()
        {
            try
            {
                var stopLimitOrders = PendingOrders.Where(o => o.Type.Contains("Stop", StringComparison.OrdinalIgnoreCase) && 
                    o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)).ToList();
                if (!stopLimitOrders.Any()) return;

                var orderCount = stopLimitOrders.Count;
                Journal.Add(JournalSource.Client, $"Deleting stop limit orders ({orderCount} total)");

                var results = await Task.WhenAll(stopLimitOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{orderCount} stop limit orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete stop limit orders: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every pending order on one symbol, whatever its type.
        /// </summary>
        public async Task DeleteOrdersBySymbolAsync(SymbolId symbolId)
        {
            try
            {
                var symbolOrders = PendingOrders.Where(o => o.SymbolId == symbolId).ToList();
                if (!symbolOrders.Any()) return;

                // All items share the SymbolId, so the first order's Symbol names them in the
                // journal.
                var symbolName = symbolOrders.First().Symbol;
                var orderCount = symbolOrders.Count;
                Journal.Add(JournalSource.Client, $"Deleting all {symbolName} orders ({orderCount} total)");

                var results = await Task.WhenAll(symbolOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{orderCount} {symbolName} orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete orders by symbol: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes only the pending orders on one symbol whose Type is exactly "Sell Stop",
        /// ignoring case.
        /// </summary>
        public async Task DeleteSellStopOrdersBySymbolAsync(SymbolId symbolId)
        {
            try
            {
                // Equals rather than Contains, so "Sell Stop Limit" or any type with extra text is
                // not selected.
                var sellStopOrders = PendingOrders.Where(o => o.SymbolId == symbolId &&
                    o.Type.Equals("Sell Stop", StringComparison.OrdinalIgnoreCase)).ToList();
                if (!sellStopOrders.Any()) return;

                var symbolName = sellStopOrders.First().Symbol;
                var orderCount = sellStopOrders.Count;
                Journal.Add(JournalSource.Client, $"🔄 Deleting Sell Stop {symbolName} orders ({orderCount} total)");

                var results = await Task.WhenAll(sellStopOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        // DeletePendingOrderAsync never throws; a deleted order has left the list.
                        return (Success: !PendingOrders.Contains(order), order.Ticket);
                    }
                    catch (Exception)
                    {
                        return (Success: false, order.Ticket);
                    }
                }).ToList());

                var successCount = results.Count(r => r.Success);
                var failCount = results.Count(r => !r.Success);
                Journal.Add(JournalSource.Client, $"✅ Deleted {successCount}/{orderCount} Sell Stop {symbolName} orders" + 
                    (failCount > 0 ? $", {failCount} failed" : ""));
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Client, "Failed to delete Sell Stop orders by symbol: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the client to reverse one position by its ticket. On success it journals, plays the
        /// open sound and starts a positions refresh.
        /// </summary>
        public async Task InversePositionAsync(PositionViewModel position)
        {
            try
            {
                // The TryParse result is not checked. If Volume does not parse, magnitude is left
                // at 0 and that value goes to the validator.
                double.TryParse(position.Volume, NumberStyles.Any, CultureInfo.InvariantCulture, out var magnitude);

                // The check is the validator's Inverse operation, an opening one.
                // A false result returns here with no journal line and no sound.
                if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(
                    position.SymbolId,
                    TradeOperation.Inverse,
                    magnitude,
                    position.Symbol,
                    true))
                {
                    return;
                }

                // The client is read after validation, so a missing client is reported only for
                // requests the validator has allowed.
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.Client, "Inverse Position aborted: client not initialized");
                    return;
                }

                Journal.Add(JournalSource.Client, $"Inverse Position requested for {position.Symbol} #{position.Ticket}");

                ApiResponse<NewMarketOrder> updateResult;
                // CancellationToken.None means this call cannot be cancelled from here. It runs
                // until the client returns or throws, and a throw goes to the outer catch.
                updateResult = await client.Trading.ReversePositionAsync(
                    position.Ticket,
                    CancellationToken.None);

                // A null response counts as a failure, and its message then falls back to "Unknown
                // error".
                if (updateResult?.Success == true)
                {
                    Journal.Add(JournalSource.Client, $"✅ Inverse Position succeeded for {position.Symbol} #{position.Ticket}");
                    // Play success sound
                    try { SoundService.Instance.PlaySound(SoundType.PositionOpen); } catch { }
                    // The refresh is started but not awaited, so this method returns without
                    // waiting for it and does not observe its outcome.
                    _ = RefreshPositionsFromApiAsync();
                }
                else
                {
                    var errMsg = updateResult?.Message ?? "Unknown error";
                    Journal.Add(JournalSource.Client, $"❌ Inverse Position failed for {position.Symbol} #{position.Ticket}: {errMsg}");
                    // The empty catch keeps a sound failure from reaching the outer catch, which
                    // would add a second journal line after the failure already written.
                    try { SoundService.Instance.PlaySound(SoundType.Error); } catch { }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from validation, the client call or journaling. None of them
                // propagate to the caller.
                Journal.Add(JournalSource.Client, "Failed to inverse position: " + ex.Message);
            }
        }
    }
}
