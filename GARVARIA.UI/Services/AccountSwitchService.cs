using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Client.TradeClient;
using BriveTra.Trading.Symbols;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

/// <summary>
/// Coordinates in-process teardown of per-user cached data when the user logs into a different
/// (login, Server) account inside the same DaltaVex process.
///
/// Every singleton that holds rows from the previous account is cleared once the market data
/// subscriptions of the old account have been stopped.
/// </summary>
public static class AccountSwitchService
{
    /// <summary>
    /// Tear down per-account caches before the market-watch groups are populated for the new account.
    /// </summary>
    public static async Task PrepareForAccountSwitchAsync(string? oldUser, string? oldServer, string? newUser, string? newServer)
    {
        try
        {
            // Journal failures must not block the switch, so they are swallowed.
            Application.Journal.Journal.Add(
                JournalSource.Line,
                $"Account switch: clearing cached data of '{oldUser ?? "?"}@{oldServer ?? "?"}' before logging in '{newUser ?? "?"}@{newServer ?? "?"}'");
        }
        catch
        {
            // ignore
        }

        // Resolve via the main DI container; App.Services is the public accessor.
        var sp = App.Services;

        // Stop the SignalR live stream subscriptions of the old market data user
        // BEFORE clearing the local caches.
        await TryClearMarketDataSubscriptionsAsync().ConfigureAwait(false);

        // Each cache is cleared on its own; a missing service or a throwing Clear skips that cache
        // only and the rest still run.
        TryRun("SymbolCacheService", () => sp?.GetService(typeof(SymbolCacheService)) is SymbolCacheService svc ? new System.Action(svc.Clear) : null);
        // Method-group conversion yields the Clear delegate without calling it; TryRun invokes it.
        TryRun("SymbolRepository", () => SymbolRepository.Instance.Clear);
        TryRun("SymbolParametersCache", () => SymbolParametersCache.Instance.Clear);
        TryRun("TickCacheService", () => sp?.GetService(typeof(TickCacheService)) is TickCacheService svc ? new System.Action(svc.ClearAll) : null);
        TryRun("ChartDataService", () => sp?.GetService(typeof(ChartDataService)) is ChartDataService svc ? new System.Action(svc.ClearAll) : null);
        // Only the memory cache is cleared here; the indicator service's other storage is left in
        // place.
        TryRun("IndicatorCacheService", () => sp?.GetService(typeof(IndicatorCacheService)) is IndicatorCacheService svc ? new System.Action(svc.ClearMemoryCacheOnly) : null);
    }

    /// <summary>
    /// Resolves and runs one clear step; the label is accepted but not used.
    /// </summary>
    private static void TryRun(string label, System.Func<System.Action?> resolve)
    {
        try
        {
            var action = resolve();
            if (action == null) return;
            action();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Best effort: every step swallows its own errors so later steps and the cache clearing still
    /// happen.
    /// </summary>
    private static async Task TryClearMarketDataSubscriptionsAsync()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client is null) return;

            var md = client.MarketData;
            var wanted = md.GetSignalRSubscribedSymbols()?.ToList() ?? new System.Collections.Generic.List<BriveTra.Core.Models.ValueObject.SymbolId>();
            var openPos = md.GetOpenPositionSymbols()?.ToList() ?? new System.Collections.Generic.List<BriveTra.Core.Models.ValueObject.SymbolId>();

            if (openPos.Count > 0)
            {
                // Open-position symbols are unmarked before unsubscribing, so they are not held
                // subscribed for the old account.
                md.UnmarkSymbolsAsOpenPosition(openPos);
            }

            // Both lists can share symbols; Distinct avoids unsubscribing the same id twice.
            var allIds = wanted.Concat(openPos).Distinct().ToList();
            if (allIds.Count > 0)
            {
                try
                {
                    await md.UnsubscribeFromSymbolsViaSignalRAsync(allIds).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }

                // Also drops each local subscription even if the bulk SignalR unsubscribe failed.
                foreach (var id in allIds)
                {
                    try { md.UnsubscribeFromSymbol(id); } catch { }
                }
            }

            try
            {
                // The connection is stopped last, after the unsubscribes have been sent over it.
                await md.StopSignalRConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
        catch (Exception)
        {
        }
    }
}
