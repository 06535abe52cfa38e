/*
 * Closes every open position and deletes single pending orders for the trade panel, journaling
 * each outcome. Close All snapshots Positions and calls CloseAllMarketOrdersBatchAsync for the
 * session account, treating a successful response as approval. Only then does it close each
 * snapshot position in parallel through CloseSinglePositionAsync, play a sound and refresh
 * positions from the API. Deleting a pending order passes a validator check, looks up the
 * server-side order by ticket to get its Id, deletes it, and removes the row on the UI thread.
 * Both paths stop early when the client is not initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Core.Models;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Trading;
using BriveTra.Trading;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;
using GARVARIA.Infrastructure.Services;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the Trade panel
    /// </summary>
    public partial class TradePanelViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Close all positions asynchronously using bulk close API (close all market orders)
        /// </summary>
        private async Task CloseAllPositionsAsync()
        {
            try
            {
                // ToList takes a fixed snapshot, so the count and the close loop stay stable even
                // if Positions changes during the awaits below; an empty snapshot returns without
                // journaling anything.
                var toClose = Positions.ToList();
                if (toClose.Count == 0)
                    return;

                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.UI, "Close All aborted: client not initialized");
                    return;
                }

                var accountId = SessionContextManager.Instance.AccountId;
                int positionCount = toClose.Count;

                // ---- SERVER APPROVAL (enforced) ----
                Journal.Add(JournalSource.UI, $"Close All: requesting server approval for {positionCount} positions");
                var serverSw = System.Diagnostics.Stopwatch.StartNew();
                bool serverApproved = false;
                string? serverMessage = null;
                try
                {
                    var resp = await client.Trading.CloseAllMarketOrdersBatchAsync(accountId);
                    // Approval requires a non-null response whose Success is true; a null response
                    // counts as a rejection.
                    serverApproved = resp?.Success == true;
                    serverMessage = resp?.Message;
                }
                catch (Exception exServer)
                {
                    serverSw.Stop();
                    // A failure of the approval call is reported through the guard with an error
                    // shown and returns here, so no position is closed and the outer catch is not
                    // reached.
                    TradeOperationGuard.ReportException("Close All Positions", showError: true, exServer);
                    return;
                }

                serverSw.Stop();

                if (!serverApproved)
                {
                    // On rejection the server's message and a fallback text go to the guard, and
                    // nothing is closed.
                    TradeOperationGuard.ReportResult("Close All Positions", showError: true, success: false,
                        serverMessage: serverMessage, defaultFailure: $"Server rejected closing {positionCount} positions");
                    return;
                }

                Journal.Add(JournalSource.UI, $"✅ Server approved Close All for {positionCount} positions in {serverSw.Elapsed.TotalMilliseconds:F3}ms — closing now");

                // ---- EXECUTE CLOSES IN PARALLEL ----
                var closeSw = System.Diagnostics.Stopwatch.StartNew();
                // Every close task is started before any is awaited, so the closes run
                // concurrently; the list is presized to the snapshot count.
                var tasks = new List<Task<bool>>(toClose.Count);
                foreach (var position in toClose)
                {
                    tasks.Add(CloseSinglePositionAsync(client, position));
                }

                var results = await Task.WhenAll(tasks);
                closeSw.Stop();

                // Each bool is one position's close result; for example, 5 positions with 4 true
                // results give closed 4 and failed 1, journaled as "4/5 closed ... , 1 failed".
                int closed = results.Count(r => r);
                int failed = results.Length - closed;
                Journal.Add(JournalSource.UI,
                    $"✅ Close All complete: {closed}/{positionCount} closed in {closeSw.Elapsed.TotalMilliseconds:F3}ms" +
                    (failed > 0 ? $", {failed} failed" : ""));

                // ---- SOUND (after positions closed) ----
                try { SoundService.Instance.PlaySound(SoundType.PositionClose); } catch { }

                // The refresh runs after the sound, and Close All does not await it.
                RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                // Unexpected errors are only journaled here, with no error dialog, unlike the
                // approval failure above.
                Journal.Add(JournalSource.UI, $"Failed to close all positions: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a pending order via API and removes it from the list
        /// </summary>
        private async Task DeletePendingOrderAsync(PendingOrderViewModel? orderViewModel)
        {
            if (orderViewModel == null)
                return;

            // Deleting passes volume 0 and lets the validator show its own dialog; a false result
            // aborts before any client call.
            if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(
                orderViewModel.SymbolId,
                TradeOperation.DeletePending,
                volume: 0,
                symbolNameHint: orderViewModel.Symbol,
                showDialog: true))
                return;

            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.UI, "Cannot delete order: Client not initialized");
                    return;
                }

                // Need to find the actual PendingOrder object
                var pendingOrdersResponse = await client.Trading.GetAllPendingOrdersAsync();
                // The row holds only the ticket, but the delete call needs the server's Id, so all
                // pending orders are fetched and matched by TicketNumber; a null response or Data
                // falls into the not-found branch.
                var pendingOrder = pendingOrdersResponse?.Data?.FirstOrDefault(po => po.TicketNumber == orderViewModel.Ticket);

                if (pendingOrder == null)
                {
                    Journal.Add(JournalSource.UI, $"❌ Pending order #{orderViewModel.Ticket} ({orderViewModel.Symbol}) not found");
                    return;
                }

                var response = await client.Trading.DeletePendingOrderAsync(pendingOrder.Id);

                if (response?.Success == true)
                {
                    Journal.Add(JournalSource.UI, $"✅ Deleted pending order: {orderViewModel.Symbol} {orderViewModel.Type} #{orderViewModel.Ticket}");
                    // The order leaves PendingOrders only after the server reports success, and the
                    // change runs on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        PendingOrders.Remove(orderViewModel);
                        Journal.Add(JournalSource.UI, $"✅ Removed pending order from local list: {orderViewModel.Symbol}");
                    });
                }
                else
                {
                    // On failure the row stays in PendingOrders; the message part is empty when
                    // the response is null.
                    Journal.Add(JournalSource.UI, $"❌ Failed to delete pending order #{orderViewModel.Ticket}: {response?.Message}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup or the delete are journaled here, and the list is
                // left unchanged.
                Journal.Add(JournalSource.UI, $"❌ Exception deleting pending order #{orderViewModel.Ticket}: {ex.Message}");
            }
        }
    }
}
