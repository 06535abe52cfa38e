using BriveTra.Core.Constants;
using BriveTra.Core.Models.Market.MarketData;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.MarketData.Ticks;
using Microsoft.AspNetCore.SignalR.Client;

namespace BriveTra.Infrastructure.SignalR
{
    /// <summary>
    /// SignalR connection to the market-data hub ({base}/hubs/marketdata, access token as bearer).
    /// Subscribes symbols with the hub methods SubscribeSymbols/UnsubscribeSymbols and hands the ticks
    /// it receives ("MarketData", a MarketDataEvent) to TickService.Instance. Lives in the market-data
    /// part because it feeds the tick service, which the infrastructure part cannot reference.
    /// </summary>
    public sealed class MarketDataHubManager
    {
        /// <summary>
        /// Lazy creates one instance on first use, so the constructor and its tick-service
        /// subscription run once.
        /// </summary>
        private static readonly Lazy<MarketDataHubManager> _instance = new(() => new MarketDataHubManager());
        public static MarketDataHubManager Instance => _instance.Value;

        private readonly FileLogger _logger;
        private readonly object _lock = new();
        private readonly HashSet<SymbolId> _subscribed = new();
        private readonly HashSet<SymbolId> _openPositionSymbols = new();
        private HubConnection? _connection;
        private string? _hubUrl;
        private string? _accessToken;

        private MarketDataHubManager()
        {
            _logger = LogManager.Instance.GetLogger(nameof(MarketDataHubManager));
            // A symbol asked for through the tick service is subscribed on the hub too.
            TickService.Instance.SymbolSubscriptionRequested += async (_, symbolId) =>
            {
                try
                {
                    // Checked first so that a symbol already subscribed does not cause another hub
                    // call.
                    if (!IsSubscribed(symbolId))
                        await SubscribeToSymbolsAsync(new[] { symbolId });
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Failed to subscribe symbol {symbolId} on the hub", ex);
                }
            };
        }

        public void Initialize(string baseUrl, string accessToken)
        {
            // Trailing slashes are dropped so that a base ending in / does not produce a double
            // slash.
            _hubUrl = baseUrl.TrimEnd('/') + ApiEndpoints.MarketDataHub;
            _accessToken = accessToken;
        }

        public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
        {
            if (_hubUrl == null)
                throw new InvalidOperationException("MarketDataHubManager is not initialized.");

            // Any earlier connection is stopped and disposed first, so at most one connection is
            // held.
            await StopAsync(cancellationToken);

            var connection = new HubConnectionBuilder()
                .WithUrl(_hubUrl, options => options.AccessTokenProvider = () => Task.FromResult(_accessToken))
                .WithAutomaticReconnect()
                .Build();

            connection.On<MarketDataEvent>("MarketData", marketData =>
            {
                // Events without a tick list are ignored.
                if (marketData?.Value != null)
                    TickService.Instance.ProcessIncomingTicks(marketData.Value);
            });

            // After an automatic reconnect the server has a new connection without subscriptions.
            connection.Reconnected += async _ => await ResubscribeAsync(CancellationToken.None);

            try
            {
                // If the start fails, the new connection is disposed and _connection stays null
                // from StopAsync, leaving the manager disconnected.
                await connection.StartAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Market data hub connection to {_hubUrl} failed", ex);
                await connection.DisposeAsync();
                return false;
            }

            // Set before ResubscribeAsync, because SubscribeToSymbolsAsync only sends on a
            // connected _connection.
            _connection = connection;
            await ResubscribeAsync(cancellationToken);
            _logger.Info($"Market data hub connected: {_hubUrl}");
            return true;
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            var connection = _connection;
            // Cleared before stopping, so calls made meanwhile see no connection.
            _connection = null;
            if (connection == null)
                return;

            try
            {
                await connection.StopAsync(cancellationToken);
            }
            finally
            {
                // Disposed even when StopAsync throws; the exception still propagates.
                await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// A new token needs a new connection; the subscriptions are made again on it.
        /// </summary>
        public async Task RefreshAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            _accessToken = accessToken;
            // Restarts only when a connection is held; otherwise the token is kept for the next
            // StartAsync.
            if (_connection != null)
                await StartAsync(cancellationToken);
        }

        public async Task SubscribeToSymbolsAsync(IEnumerable<SymbolId> symbolIds, CancellationToken cancellationToken = default)
        {
            // Invalid ids and duplicates are dropped before anything is recorded.
            var ids = symbolIds.Where(id => id.IsValid).Distinct().ToList();
            lock (_lock)
            {
                // Recorded even while disconnected, so the next StartAsync or reconnect sends
                // them.
                foreach (var id in ids)
                    _subscribed.Add(id);
            }

            var connection = _connection;
            // Nothing is sent while disconnected or reconnecting.
            if (ids.Count == 0 || connection?.State != HubConnectionState.Connected)
                return;

            var response = await connection.InvokeAsync<SubscriptionResponse>(
                "SubscribeSymbols", new SubscribeSymbolsRequest { SymbolIds = ids }, cancellationToken);
            // A refusal is only logged; the ids stay in _subscribed and are sent again on the next
            // resubscribe.
            if (response?.Success != true)
                _logger.Warning($"Hub refused the subscription: {response?.Message}");
        }

        public async Task UnsubscribeFromSymbolsAsync(IEnumerable<SymbolId> symbolIds, CancellationToken cancellationToken = default)
        {
            var ids = symbolIds.Distinct().ToList();
            // Removed locally first, so a later reconnect no longer resubscribes them even if the
            // hub call fails.
            lock (_lock)
            {
                foreach (var id in ids)
                    _subscribed.Remove(id);
            }

            var connection = _connection;
            if (ids.Count == 0 || connection?.State != HubConnectionState.Connected)
                return;

            await connection.InvokeAsync<SubscriptionResponse>(
                "UnsubscribeSymbols", new UnsubscribeSymbolsRequest { SymbolIds = ids }, cancellationToken);
        }

        public bool IsSubscribed(SymbolId symbolId)
        {
            lock (_lock)
                return _subscribed.Contains(symbolId);
        }

        public IEnumerable<SymbolId> GetSubscribedSymbols()
        {
            lock (_lock)
                return _subscribed.ToList();
        }

        /// <summary>
        /// These marks are kept apart from _subscribed and subscribe nothing themselves.
        /// </summary>
        public void MarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
        {
            lock (_lock)
            {
                foreach (var id in symbolIds)
                    _openPositionSymbols.Add(id);
            }
        }

        public void UnmarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
        {
            lock (_lock)
            {
                foreach (var id in symbolIds)
                    _openPositionSymbols.Remove(id);
            }
        }

        public IEnumerable<SymbolId> GetOpenPositionSymbols()
        {
            lock (_lock)
                return _openPositionSymbols.ToList();
        }

        private Task ResubscribeAsync(CancellationToken cancellationToken)
        {
            List<SymbolId> ids;
            // The snapshot is taken under the lock and sent after it is released, since the hub
            // call is awaited.
            lock (_lock)
                ids = _subscribed.ToList();
            return SubscribeToSymbolsAsync(ids, cancellationToken);
        }
    }
}
