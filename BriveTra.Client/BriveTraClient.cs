/*
 * Composes a REST client, an events WebSocket, in-memory repositories and services, and exposes
 * them through the Session, Trading, MarketData, Account and Notifications facades. Login
 * authenticates over HTTP, picks an account, loads symbols, parameters, positions and orders,
 * connects the events socket and posts a server-side subscription, then starts a ten-second
 * polling loop and the SignalR market data hub. Socket messages pass through the unified handler
 * to typed handlers, whose events update the repositories and raise session events. Polling
 * compares repository snapshots with fresh API results to catch changes the socket did not
 * deliver. A dropped socket starts a one-second reconnect loop that refreshes the token and
 * reloads data, and token refreshes swap the token on the REST client, the socket and the hub
 * under a semaphore.
 */
using BriveTra.Account.Authentication;
using BriveTra.Account.Balance;
using BriveTra.Account.DemoAccounts;
using BriveTra.Account.Parameters;
using BriveTra.Account.Profile;
using BriveTra.Client.Facades;
using BriveTra.Client.Session;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.SignalR;
using BriveTra.Infrastructure.WebSocket;
using BriveTra.Infrastructure.WebSocket.Configuration;
using BriveTra.Infrastructure.WebSocket.Handlers;
using BriveTra.MarketData.Candles;
using BriveTra.MarketData.Ticks;
using BriveTra.Notifications.Alerts;
using BriveTra.Notifications.Mails;
using BriveTra.Notifications.News;
using BriveTra.Trading.Batch;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Orders.MarketOrders;
using BriveTra.Trading.Orders.PendingOrders;
using BriveTra.Trading.Orders.SLTPOrders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using BriveTra.Utilities.Services;

using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Client.TradeClient
{
    /// <summary>
    /// Main BriveTra client facade
    /// Provides unified access to all BriveTra API endpoints and event streaming
    /// </summary>
    public class BriveTraClient : IDisposable
    {
        /// <summary>
        /// Carries the bearer token for every HTTP call; the token is set after login, replaced on
        /// reconnect and token refresh, and cleared on logout.
        /// </summary>
        private readonly BriveTra.Infrastructure.Http.RestApiClient _restApiClient;
        /// <summary>
        /// Single events socket for positions, orders, alerts, mails and account data; its
        /// MessageReceived and StateChanged events are wired in SetupWebSocketHandlers.
        /// </summary>
        private readonly BriveTra.Infrastructure.WebSocket.WebSocketClient _eventsWebSocket;
        /// <summary>
        /// Kept so login can report it to the session and so the SignalR hub can be initialised
        /// against the same server.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// A one-slot semaphore, so two token-refresh callbacks cannot reconnect the socket or
        /// resubscribe at the same time; it is released in a finally block and disposed in Dispose.
        /// </summary>
        private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);
        // Log and core services
        private readonly FileLogger _logger;
        // WebSocket handlers
        private readonly PositionWebSocketHandler _positionHandler;
        /// <summary>
        /// The typed handlers raise events that the constructor turns into repository changes and
        /// session events.
        /// </summary>
        private readonly OrderWebSocketHandler _orderHandler;
        private readonly AlertWebSocketHandler _alertHandler;
        private readonly MailWebSocketHandler _mailHandler;
        private readonly AccountWebSocketHandler _accountHandler;
        /// <summary>
        /// Receives every raw socket message and hands it to the matching typed handler, so the
        /// typed handlers are never fed directly.
        /// </summary>
        private readonly UnifiedEventWebSocketHandler _unifiedEventHandler;

        // Core services
        private readonly IPositionRepository _positionRepository;
        /// <summary>
        /// Used twice: to fill margin on positions announced as new by the socket, and to recompute
        /// profit for every position on each market tick.
        /// </summary>
        private readonly PositionCalculator _positionCalculator;
        /// <summary>
        /// The repositories are written by two paths, socket event handlers and the polling diff,
        /// and both raise the same session events when they change something.
        /// </summary>
        private readonly MarketOrderRepository _marketOrderRepository;
        private readonly PendingOrderRepository _pendingOrderRepository;
        private readonly SLTPOrderRepository _sltpOrderRepository;
        /// <summary>
        /// The order and position services are kept as fields because the polling loop calls them
        /// directly, not through the Trading facade.
        /// </summary>
        private readonly MarketOrderService _marketOrderService;
        private readonly PendingOrderService _pendingOrderService;
        private readonly SLTPOrderService _sltpOrderService;
        private readonly PositionService _positionService;
        /// <summary>
        /// Only GetServerTimeAsync uses this service.
        /// </summary>
        private readonly ServerTimeService _serverTimeService;
        /// <summary>
        /// Its TokenRefreshed event is subscribed in the constructor and unsubscribed in Dispose.
        /// </summary>
        private readonly AuthenticationService _authService;
        /// <summary>
        /// Checked by the token refresh handler, the socket state handler and the reconnect loop,
        /// so nothing restarts once Dispose has begun.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Period of the PeriodicTimer in RunTradingPollingAsync; the first poll runs one full
        /// interval after the loop starts, not at once.
        /// </summary>
        private static readonly TimeSpan TradingPollingInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Pause between failed attempts in RunReconnectLoopAsync.
        /// </summary>
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(1);
        
        // Polling for updates
        private CancellationTokenSource? _tradingPollingCts;
        /// <summary>
        /// StartTradingPolling checks this task so that a second call while the loop is running
        /// does not start a second loop.
        /// </summary>
        private Task? _tradingPollingTask;
        /// <summary>
        /// Replaced each time a reconnect loop starts and cancelled by StopReconnectLoop.
        /// </summary>
        private CancellationTokenSource? _reconnectCts;
        /// <summary>
        /// Used only to see whether a reconnect loop is still running.
        /// </summary>
        private Task? _reconnectTask;
        /// <summary>
        /// Guards _reconnectCts and _reconnectTask, which are touched by the socket state callback,
        /// the loop itself, logout and Dispose.
        /// </summary>
        private readonly object _reconnectLock = new();
        /// <summary>
        /// Set when the socket reports Disconnected and cleared on the next Connected, so one
        /// background data sync follows each drop.
        /// </summary>
        private bool _pendingDataSync;
        /// <summary>
        /// Set at the start of logout and cleared at login, so the Disconnected state that logout
        /// itself causes does not start a reconnect loop.
        /// </summary>
        private bool _isLoggingOut;

        /// <summary>
        /// Client session management
        /// </summary>
        public ClientSession Session { get; }

        /// <summary>
        /// Trading operations
        /// </summary>
        public TradingFacade Trading { get; }

        /// <summary>
        /// Market data operations
        /// </summary>
        public MarketDataFacade MarketData { get; }

        /// <summary>
        /// Account management
        /// </summary>
        public AccountFacade Account { get; }

        /// <summary>
        /// Notifications (alerts and mails)
        /// </summary>
        public NotificationFacade Notifications { get; }

        /// <summary>
        /// Check if client is connected
        /// </summary>
        public bool IsConnected => Session.IsConnected;

        /// <summary>
        /// Check if client is authenticated
        /// </summary>
        public bool IsAuthenticated => Session.IsAuthenticated;

        /// <summary>
        /// Builds the whole object graph and wires event handlers, but opens no connection. The
        /// handler lambdas read Session, which is assigned further down; they run only when socket
        /// messages arrive, and the socket is first connected by LoginAsync.
        /// </summary>
        internal BriveTraClient(
            HttpConfig httpConfig,
            WebSocketConfig eventsWsConfig
            )
        {
            // Every log line of this class goes through the logger named after it.
            _logger = LogManager.Instance.GetLogger(nameof(BriveTraClient));
            // A null BaseUrl fails here, before any client or service is created.
            _baseUrl = httpConfig.BaseUrl ?? throw new ArgumentNullException(nameof(httpConfig.BaseUrl));
            // Initialize REST API client
            _restApiClient = new RestApiClient(httpConfig);

            // Initialize WebSocket clients
            _eventsWebSocket = new WebSocketClient(eventsWsConfig);

            // Initialize services
            _authService = AuthenticationService.Initialize(_restApiClient);
            // The handler gets the new access token and pushes it to the REST client, the socket
            // and the SignalR hub.
            _authService.TokenRefreshed += HandleTokenRefreshedAsync;
            // The tick service and symbol repository come from static Instance properties, not
            // from per-client construction.
            var tickService = TickService.Instance;
            // The symbol repository is shared by the symbol service, the position calculator, the
            // SLTP and position services, and the position event handler below.
            var symbolRepository = SymbolRepository.Instance;
            // The symbol service fills the symbol repository that margin and profit calculations
            // read.
            var symbolService = new SymbolService(_restApiClient, symbolRepository);
            var candleService = new CandleService(_restApiClient);
            
            // Initialize core services first (needed by profile and settings services)
            _marketOrderRepository = new MarketOrderRepository();
            _pendingOrderRepository = new PendingOrderRepository();
            _sltpOrderRepository = new SLTPOrderRepository();
            _positionRepository = new PositionRepository();
            // The calculator needs the symbol repository to look up symbol data during its
            // calculations.
            _positionCalculator = new PositionCalculator(
                new ProfitCalculator(),
                new MarginCalculator(),
                symbolRepository
            );
            // This cache is filled by LoadInitialDataAsync and read by the position handler when
            // it computes margin for a new position.
            var symbolParametersCache = SymbolParametersCache.Instance;
            // The market order service is given the position repository, not the market order
            // repository.
            _marketOrderService = new MarketOrderService(
                _restApiClient,
                _positionRepository
            );
            // Pending orders keep their own repository, which the polling diff also compares
            // against.
            _pendingOrderService = new PendingOrderService(
                _restApiClient,
                _pendingOrderRepository
            );
            // SLTP orders are tied to positions and symbols, so this service also gets those
            // repositories.
            _sltpOrderService = new SLTPOrderService(
                _restApiClient,
                _sltpOrderRepository,
                _positionRepository,
                symbolRepository
            );
            // GetAllPositionsFromApiAsync on this service is the position source for each poll.
            _positionService = new PositionService(
                _restApiClient,
                _positionRepository,
                _positionCalculator,
                symbolRepository
            );
            // Batch operations work on the position repository, which BatchOrderService then uses.
            var batchOperations = new BatchOperations(_positionRepository);
            
            // Initialize services that depend on core services
            var batchOrderService = new BatchOrderService(
                _restApiClient,
                _positionRepository,
                batchOperations
            );
            
            // Each of these services is handed to a facade below; only some are kept as locals for
            // the event handlers.
            var accountService = new AccountService(_restApiClient);
            // Taken from a static Instance; the account summary handler below pushes each received
            // summary into it.
            var balanceService = BalanceService.Instance;
            var generalParametersService = new GeneralParametersService(_restApiClient);
            var symbolParametersService = new SymbolParametersService(_restApiClient);
            // Kept as a local so socket delete events can remove alerts straight from the
            // repository, while new and updated alerts go through the alert service.
            var alertRepository = new AlertRepository();
            var alertService = new AlertService(_restApiClient, alertRepository);
            var mailService = new MailService(_restApiClient);
            // The news repository is passed into the news service and not used anywhere else.
            var newsRepository = new NewsRepository();
            var newsService = new NewsService(_restApiClient, newsRepository);
            // Kept as a field because GetServerTimeAsync uses it directly.
            _serverTimeService = new ServerTimeService(_restApiClient);

            // Initialize WebSocket handlers
            _positionHandler = new PositionWebSocketHandler();
            // The typed handlers are created first because the unified handler takes all five in
            // its constructor.
            _orderHandler = new OrderWebSocketHandler();
            _alertHandler = new AlertWebSocketHandler();
            _mailHandler = new MailWebSocketHandler();
            _accountHandler = new AccountWebSocketHandler();
            // HandleMessage on this handler is called for every decoded socket message in
            // SetupWebSocketHandlers.
            _unifiedEventHandler = new UnifiedEventWebSocketHandler(
                _positionHandler,
                _orderHandler,
                _alertHandler,
                _mailHandler,
                _accountHandler);

            // New and Update events store the position and raise events; only New also fills
            // digits and margin and subscribes market data. Close events remove the position and
            // may unmark its symbol.
            _positionHandler.PositionReceived += (sender, args) =>
            {
                // Any other event type that is not Close is ignored.
                if (args.EventType == PositionEventType.New || args.EventType == PositionEventType.Update)
                {
                    // A New or Update event without a position body is dropped.
                    if (args.Position != null)
                    {
                        // Only a New position is enriched here; an Update is stored as received.
                        if (args.EventType == PositionEventType.New)
                        {
                            // If the symbol is not in the repository, digits and margin are
                            // skipped, yet the position is still stored and announced.
                            var symbol = symbolRepository.Get(args.Position.SymbolId);
                            if (symbol != null)
                            {
                                // Digits are copied from the symbol so price formatting for the
                                // position is available without a further lookup.
                                args.Position.SymbolDigits = symbol.Digits;

                                // The cache is filled by LoadInitialDataAsync, whose errors are
                                // only logged, so a missing entry is possible.
                                var symbolParameters = symbolParametersCache.Get(symbol.Id);
                                if (symbolParameters == null)
                                {
                                    _logger.Warning(
                                        $"SymbolParameters not found for symbol {symbol.Name} (ID: {symbol.Id}) for new position {args.Position.Id}. Skipping margin calculation. This may happen due to network issues during login.");
                                }
                                else
                                {
                                    // The reference symbol's parameters are looked up only when
                                    // the reference symbol itself is known; otherwise null is
                                    // passed for both.
                                    var referenceSymbol = symbolRepository.Get(symbol.ReferenceSymbolId);
                                    var referenceSymbolParameters = referenceSymbol == null
                                        ? null
                                        : symbolParametersCache.Get(symbol.ReferenceSymbolId);

                                    // Margin needs the symbol, its parameters and the optional
                                    // reference symbol with its parameters.
                                    _positionCalculator.CalculatePositionMargin(
                                        args.Position,
                                        symbol,
                                        symbolParameters,
                                        referenceSymbol,
                                        referenceSymbolParameters);
                                }
                            }
                        }

                        // Stored before the events fire, so a subscriber that reads the repository
                        // during the event already sees the position.
                        _positionRepository.AddOrUpdate(args.Position);
                        // Two events per change: a specific one, and a generic one that carries
                        // the event type.
                        Session.EventHandler.OnPositionUpdated(args.Position);
                        Session.EventHandler.OnPositionChanged(
                            args.EventType == PositionEventType.New ? EnEventType.NewPosition : EnEventType.UpdatePosition,
                            args.Position);

                        // Only a New position can bring in a symbol that is not yet streamed, so
                        // only New subscribes.
                        if (args.EventType == PositionEventType.New)
                        {
                            // Auto-subscribe to SignalR innerhalb eines Task.Run, um asynchrone Aufrufe zu ermöglichen
                            _ = Task.Run(async () =>
                            {
                                // Runs fire-and-forget on the thread pool; any failure is caught
                                // and logged so no exception is left unobserved.
                                try
                                {
                                    // The id is read inside the task; it comes from the same
                                    // position object that was just stored.
                                    var symbolId = args.Position.SymbolId;
                                    // The symbol is marked before the subscription check, so it is
                                    // marked whether or not it was already subscribed.
                                    MarketDataHubManager.Instance.MarkSymbolsAsOpenPosition(new[] { symbolId });

                                    // Prüfe ob bereits subscribed, falls nicht - subscriben
                                    if (!MarketDataHubManager.Instance.IsSubscribed(symbolId))
                                    {
                                        // Subscribes only when the hub reports the symbol as not
                                        // yet subscribed, so a second position on the same symbol
                                        // adds no subscription.
                                        await MarketDataHubManager.Instance.SubscribeToSymbolsAsync(new[] { symbolId });
                                        _logger.Info($"Auto-subscribed to symbol {symbolId} for new position {args.Position.Id}");
                                    }
                                    else
                                    {
                                        _logger.Info($"Symbol {symbolId} already subscribed for new position {args.Position.Id}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed subscription leaves the position stored; only the
                                    // live feed for it is missing.
                                    _logger.Warning($"Failed to auto-subscribe to symbol for new position", ex);
                                }
                            });
                        }
                    }
                }
                else if (args.EventType == PositionEventType.Close)
                {
                    // Handle position close - PositionEventArgs contains TicketId (PositionId)
                    if (args.PositionId.Value > 0)
                    {
                        // Read before Remove, because the events below need the position data
                        // after it leaves the repository.
                        var existingPosition = _positionRepository.Get(args.PositionId);
                        if (existingPosition == null)
                        {
                            // A placeholder carrying only the id stands in for an unknown
                            // position; its other fields keep their defaults.
                            existingPosition =
                                new BriveTra.Core.Models.Trading.Positions.Position { Id = args.PositionId };
                        }

                        // Keeps a reference for the background task, which runs after the
                        // repository entry is gone.
                        var previous = existingPosition;
                        // Close events fire only when Remove returns true.
                        if (_positionRepository.Remove(args.PositionId))
                        {
                            // The specific close event goes out before the generic one carrying
                            // ClosePosition.
                            Session.EventHandler.OnPositionClosed(previous);
                            Session.EventHandler.OnPositionChanged(EnEventType.ClosePosition, previous);

                            // Prüfe ob noch weitere Positionen für dieses Symbol offen sind und unsubscribe falls nötig
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    // Reads the symbol from the removed position; with the
                                    // placeholder it is the default value.
                                    var symbolId = previous.SymbolId;
                                    // Counted after the removal, so with a single position on the
                                    // symbol the list comes back empty and the symbol is unmarked.
                                    var remainingPositions =
                                        _positionRepository.GetBySymbolId(previous.SymbolId);
                                    if (!remainingPositions.Any())
                                    {
                                        // Keine weiteren Positionen für dieses Symbol - unmark
                                        MarketDataHubManager.Instance.UnmarkSymbolsAsOpenPosition(
                                            new[] { symbolId });
                                        // Only the open-position mark is removed; the market data
                                        // subscription itself is left as it is.
                                        _logger.Info($"Unmarked symbol {symbolId} as no more open positions");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures are logged and do not affect the close already
                                    // reported.
                                    _logger.Warning("Failed to unmark symbol for closed position", ex);
                                }
                            });
                        }
                    }
                }
            };

            // Summaries without data are dropped; otherwise the balance service is updated before
            // the session event so listeners read the new balance.
            _accountHandler.AccountSummaryReceived += (sender, args) =>
            {
                // A null summary is ignored, so listeners never receive an empty update.
                if (args.Summary == null)
                    return;

                // The balance service receives each valid summary before listeners hear about it.
                balanceService.UpdateAccountSummary(args.Summary);
                Session.EventHandler.OnAccountSummaryUpdated(args.Summary);
            };

            // Account history items are forwarded to the session as transactions without being
            // stored here.
            _accountHandler.AccountHistoryReceived += (sender, args) =>
            {
                if (args.History == null)
                    return;

                Session.EventHandler.OnAccountTransactionReceived(args.History);
            };


            // Same pattern as positions: New and Update store and announce, Delete removes and
            // announces.
            _orderHandler.MarketOrderReceived += (sender, args) =>
            {
                // Any event type other than New, Update or Delete is ignored.
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        // The executed event fires for both New and Update; the generic event
                        // tells them apart.
                        _marketOrderRepository.AddOrUpdate(args.Order);
                        Session.EventHandler.OnOrderExecuted(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New ? EnEventType.NewMarketOrder : EnEventType.UpdateMarketOrder,
                            args.Order);
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    // Deletes with an invalid order id are ignored.
                    if (args.OrderId.IsValid)
                    {
                        // Read before removal so the deleted order can be passed to listeners.
                        var existing = _marketOrderRepository.Get(args.OrderId);
                        // Both a successful removal and a stored copy are required, so an order
                        // the client never saw raises no event.
                        if (_marketOrderRepository.Remove(args.OrderId) && existing != null)
                        {
                            Session.EventHandler.OnOrderClosed(existing);
                            Session.EventHandler.OnOrderChanged(EnEventType.DeleteAcceptedMarketOrder, existing);
                        }
                    }
                }
            };

            // Pending orders follow the market order pattern with their own repository and events.
            _orderHandler.PendingOrderReceived += (sender, args) =>
            {
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        // Stored first so listeners see it in the repository when the event
                        // arrives.
                        _pendingOrderRepository.AddOrUpdate(args.Order);
                        // Created fires for both new and updated pending orders; the generic event
                        // carries which one it was.
                        Session.EventHandler.OnPendingOrderCreated(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New ? EnEventType.NewPendingOrder : EnEventType.UpdatePendingOrder,
                            pendingOrder: args.Order);
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    // Deletes with an invalid order id are ignored.
                    if (args.OrderId.IsValid)
                    {
                        // Read before removal so the cancelled order can be passed to listeners.
                        var existing = _pendingOrderRepository.Get(args.OrderId);
                        // Events only when the order was removed and a stored copy existed.
                        if (_pendingOrderRepository.Remove(args.OrderId) && existing != null)
                        {
                            Session.EventHandler.OnPendingOrderCancelled(existing);
                            Session.EventHandler.OnOrderChanged(EnEventType.DeletePendingOrder, pendingOrder: existing);
                        }
                    }
                }
            };

            // SLTP orders follow the same pattern with their own repository and events.
            _orderHandler.SLTPOrderReceived += (sender, args) =>
            {
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        // Stored before the events so listeners can read it from the repository.
                        _sltpOrderRepository.AddOrUpdate(args.Order);
                        // The updated event fires for both new and updated SLTP orders.
                        Session.EventHandler.OnSLTPOrderUpdated(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New ? EnEventType.NewSLTPOrder : EnEventType.UpdateSLTPOrder,
                            sltpOrder: args.Order);
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    // Deletes with an invalid order id are ignored.
                    if (args.OrderId.IsValid)
                    {
                        // Read before removal so the deleted order can be passed to listeners.
                        var existing = _sltpOrderRepository.Get(args.OrderId);
                        // Events only when the order was removed and a stored copy existed.
                        if (_sltpOrderRepository.Remove(args.OrderId) && existing != null)
                        {
                            Session.EventHandler.OnSLTPOrderDeleted(existing);
                            Session.EventHandler.OnOrderChanged(EnEventType.DeleteSLTPOrder, sltpOrder: existing);
                        }
                    }
                }
            };

            // New and updated alerts go through the alert service; deletes remove from the
            // repository directly and raise no session event here.
            _alertHandler.AlertReceived += (sender, args) =>
            {
                // Update and New share one path.
                if (args.EventType == AlertEventType.Update || args.EventType == AlertEventType.New)
                {
                    // Alerts without a body are dropped.
                    if (args.Alert != null)
                        alertService.OnAlertReceived(args.Alert);
                }
                else if (args.EventType == AlertEventType.Delete)
                {
                    // Ids of zero or below are ignored.
                    if (args.AlertId > 0)
                        alertRepository.Remove(args.AlertId);
                }
            };

            // Only New mail with a body is passed on; other mail event types are ignored.
            _mailHandler.MailReceived += (sender, args) =>
            {
                if (args.EventType == MailEventType.New && args.Mail != null)
                {
                    // The mail service takes the mail, and SetupEventForwarding relays the
                    // facade's MailReceived to the session.
                    mailService.OnMailReceived(args.Mail);
                }
            };

            // Initialize ClientSession
            Session = new ClientSession();

            // Initialize facades
            Trading = new TradingFacade(
                _marketOrderService,
                _pendingOrderService,
                _sltpOrderService,
                _positionService,
                batchOrderService
            );
            // The MarketData facade raises the tick events that SetupEventForwarding turns into
            // profit updates.
            MarketData = new MarketDataFacade(tickService, symbolService, candleService);
            // The Account facade holds the current profile and account id that login, switching
            // and polling read.
            Account = new AccountFacade(
                _authService,
                accountService,
                balanceService,
                generalParametersService,
                symbolParametersService,
                new DemoAccountService(_restApiClient)
            );
            // The Notifications facade raises the alert and mail events forwarded to the session.
            Notifications = new NotificationFacade(
                alertService,
                mailService,
                newsService
            );
            // Only attaches socket event handlers; the socket is not connected yet.
            SetupWebSocketHandlers();
            // Must follow the facade assignments above, because it subscribes to events on
            // MarketData and Notifications.
            SetupEventForwarding();
            // Logged once the whole graph has been built and wired.
            _logger.Info("BriveTraClient initialized successfully");
        }

        #region Authentication Methods

        /// <summary>
        /// Login to BriveTra server and connect to WebSockets
        /// </summary>
        public async Task<LoginResponse?> LoginAsync(
            string username,
            string password,
            CancellationToken cancellationToken = default)
        {
            // Any exception is logged, reported to the session and rethrown; an invalid response
            // or a socket failure returns null instead.
            try
            {
                // Only the user name is logged, never the password.
                _logger.Info("Login attempt for user: " + username);
                // Cleared so that a logout earlier in this client's life does not block the
                // reconnect loop for the new session.
                _isLoggingOut = false;

                // The session enters its authenticating state before the HTTP login starts.
                Session.StartAuthenticating();

                // Authenticate via HTTP API (with auto token refresh)
                var loginResponse = await _authService.LoginAsync(
                    username,
                    password,
                    true,
                    cancellationToken);

                // A missing response or empty token returns null without throwing and without
                // connecting anything.
                if (loginResponse == null || string.IsNullOrEmpty(loginResponse.Token))
                {
                    // Logged as an error even though the caller gets null rather than an
                    // exception.
                    _logger.Error("Login failed: Invalid response from server");
                    return null;
                }

                // Set auth token for subsequent requests
                _restApiClient.SetAuthToken(loginResponse.Token);

                // The profile is set before the account lookup below runs.
                Account.SetCurrentProfile(loginResponse.Client);

                // Starts at account 0; if neither source below yields an id, 0 is kept, and
                // TryUnsubscribeFromWebSocketAsync later skips it.
                var selectedAccountId = new AccountId(0);
                // Needs the token set above, since this is an authenticated REST call.
                var accessibleAccounts = await Account.GetAccessibleAccountsAsync(cancellationToken);
                if (accessibleAccounts.Any())
                {
                    // With several accessible accounts, the first in the returned order is chosen.
                    selectedAccountId = accessibleAccounts.First().Id;
                    _logger.Info($"AccountId resolved from server: {selectedAccountId}");
                }
                else if (ulong.TryParse(loginResponse.Client.UserName, out var parsedUserName))
                {
                    // Fallback for a numeric user name: "100234" gives AccountId(100234), while a
                    // non-numeric name leaves 0.
                    selectedAccountId = new AccountId(parsedUserName);
                    // Logged as a warning so the fallback is visible.
                    _logger.Warning($"No accessible accounts returned, falling back to UserName: {selectedAccountId}");
                }

                // The client id is kept in the session; SwitchAccountAsync and
                // SyncAfterReconnectAsync need it later.
                var clientId = loginResponse.Client.Id;
                // The session gets the user, account and client before any data is loaded.
                Session.SetAuthenticatedInfo(username, selectedAccountId, clientId);
                // The server name, base URL and the client's full name are reported to the
                // session.
                Session.SetServerInfo(loginResponse.CompanyName, _baseUrl, loginResponse.Client.FullName);
                // Account and Trading must agree on the account, because later calls read it from
                // them.
                Account.SetCurrentAccountId(selectedAccountId);
                // Trading operations use this account id from here on.
                Trading.SetAccountId(selectedAccountId);

                // Load initial data
                await LoadInitialDataAsync(clientId, selectedAccountId, cancellationToken);

                // WebSockets first (critical data)
                if (await ConnectWebSocketsAsync(loginResponse.Token, cancellationToken, throwOnFailure: false))
                {
                    // The subscription is requested over REST only after the socket is up, for the
                    // resolved account.
                    await SubscribeToWebSocketAsync(selectedAccountId, cancellationToken);
                }
                else
                {
                    // Without the socket, login is rolled back through LogoutAsync and null is
                    // returned.
                    _logger.Warning("Login completed without WebSocket connectivity");
                    // This also sets _isLoggingOut, which stays set until the next login.
                    await LogoutAsync(cancellationToken);
                    // The caller sees null, the same as for an invalid token.
                    return null;
                }

                // Start polling after WebSockets are connected
                StartTradingPolling();

                // Runs last; its result is not checked, so a failed hub start does not fail the
                // login.
                await InitializeSignalRAsync(
                    loginResponse.Token,
                    cancellationToken);

                // Reached only after the socket is connected and subscribed and polling has
                // started.
                _logger.Info("Login successful for user: " + username);
                // The caller gets the full server response, including the client profile.
                return loginResponse;
            }
            catch (Exception ex)
            {
                // Reached for exceptions from any step, including data loading only if it escapes
                // LoadInitialDataAsync's own catch.
                _logger.Error("Login failed for user: " + username, ex);
                // The session records the error before it is rethrown.
                Session.HandleError(ex, "Login failed");
                // Rethrown with the original stack, so the caller sees the real failure.
                throw;
            }
        }

        /// <summary>
        /// Logout and disconnect from WebSockets
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            // Read before anything is torn down, because the unsubscribe call needs it.
            var accountId = Account.GetCurrentAccountId();
            try
            {
                // Marks the start of teardown in the log.
                _logger.Info("Logout requested");
                // Set before the socket is disconnected so its Disconnected state is ignored and
                // no reconnect starts.
                _isLoggingOut = true;
                // Stops any running reconnect loop so it cannot reconnect during teardown.
                StopReconnectLoop();

                // The session enters its disconnecting state before any connection is closed.
                Session.StartDisconnecting();

                // Unsubscribe from WebSocket
                await TryUnsubscribeFromWebSocketAsync(accountId, cancellationToken);

                // Stop SignalR
                await StopSignalRAsync(cancellationToken);

                // Disconnect WebSockets
                await DisconnectWebSocketsAsync(cancellationToken);

                // Stop polling
                await StopTradingPollingAsync();

                // Logout via HTTP API
                await _authService.LogoutAsync(cancellationToken);

                // Clear auth token and cached data
                _restApiClient.ClearAuthToken();
                // Local caches are cleared after the REST client has dropped its token.
                Account.ClearAccountBalance();
                // The profile set at login is cleared too.
                Account.ClearCurrentProfile();

                // The session ends in the disconnected state only when every step succeeded.
                Session.Disconnected();
                // Reached only when every teardown step completed.
                _logger.Info("Logout completed successfully");
            }
            catch (Exception ex)
            {
                // Any failing step stops the rest of the teardown and is rethrown after logging.
                _logger.Error("Logout failed", ex);
                // The session records the logout error before it is rethrown.
                Session.HandleError(ex, "Logout failed");
                // Rethrown with the original stack.
                throw;
            }
        }

        /// <summary>
        /// Load current server time.
        /// </summary>
        public async Task<BriveTra.Core.Models.Common.ServerTimeModel?> GetServerTimeAsync(
            CancellationToken cancellationToken = default)
        {
            // Throws before any request when the session is not authenticated.
            if (!IsAuthenticated)
                throw new InvalidOperationException("Authentication is required to fetch server time.");

            // The result comes straight from the server time service; a null result is passed
            // through as is.
            return await _serverTimeService.GetServerTimeAsync(cancellationToken);
        }

        /// <summary>
        /// Get accounts accessible by the logged-in client.
        /// </summary>
        public Task<IReadOnlyList<AccountInfo>> GetAccessibleAccountsAsync(
            CancellationToken cancellationToken = default)
        {
            // Shortcut to the Account facade method that login also uses.
            return Account.GetAccessibleAccountsAsync(cancellationToken);
        }

        /// <summary>
        /// Switch to another accessible account and reload its data.
        /// </summary>
        public async Task SwitchAccountAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            // The client id comes from login, so switching before a login fails here.
            if (!Session.ClientId.HasValue)
                throw new InvalidOperationException("ClientId is not available.");

            // Read before the session and facades switch, so the old account can be unsubscribed.
            var previousAccountId = Account.GetCurrentAccountId();
            // Session, Account and Trading are all moved to the new account before any network
            // call.
            Session.SwitchAccount(accountId);
            // The Account facade must agree with the session on the account.
            Account.SetCurrentAccountId(accountId);
            // Trading operations use the new account from here on.
            Trading.SetAccountId(accountId);
            // The event subscription is account-scoped on the server, so it moves with the account.
            await TryUnsubscribeFromWebSocketAsync(previousAccountId, cancellationToken);
            // A failing subscribe throws to the caller after the local state has already moved to
            // the new account.
            await SubscribeToWebSocketAsync(accountId, cancellationToken);
            // Reloads symbols, parameters, positions and orders for the new account; errors here
            // are only logged.
            await LoadInitialDataAsync(Session.ClientId.Value, accountId, cancellationToken);
            // Does nothing if polling already runs; the running loop reads Session.AccountId on
            // each tick and so follows the switch.
            StartTradingPolling();
        }

        /// <summary>
        /// Manual reconnection (if automatic reconnection failed)
        /// </summary>
        public async Task ReconnectAsync(CancellationToken cancellationToken = default)
        {
            // Every failure is reported to the session and rethrown; the reconnect loop relies on
            // the throw to retry.
            try
            {
                // Marks each attempt in the log.
                _logger.Info("Reconnecting...");
                // The session enters its reconnecting state for the duration of the attempt.
                Session.StartReconnecting();

                // Disconnect existing connections
                await DisconnectWebSocketsAsync(cancellationToken);

                // Refresh token before reconnecting
                var refreshSuccess = await _authService.RefreshTokenAsync(cancellationToken, true);

                // A refused refresh throws here, before any connection attempt.
                if (!refreshSuccess)
                    throw new InvalidOperationException("Token refresh failed");

                // Get updated token
                var newToken = _authService.GetCurrentAccessToken();

                // An empty token after a reported successful refresh is also a failure.
                if (string.IsNullOrEmpty(newToken))
                    throw new InvalidOperationException("Failed to get access token after refresh");

                // The REST client gets the new token before the socket connects and the
                // subscription is posted.
                _restApiClient.SetAuthToken(newToken);

                if (await ConnectWebSocketsAsync(newToken, cancellationToken, throwOnFailure: false))
                {
                    // Re-subscribe to WebSocket
                    var accountId = Account.GetCurrentAccountId();
                    // Without a current account the socket is connected but no subscription is
                    // posted.
                    if (accountId.HasValue)
                    {
                        // Posted again because the new connection needs the server-side
                        // subscription.
                        await SubscribeToWebSocketAsync(accountId.Value, cancellationToken);
                    }

                    // The session is marked connected after the subscription has been posted.
                    Session.Connected();
                    // Reached only after the connect and the optional subscription succeeded.
                    _logger.Info("Reconnected successfully");
                }
                else
                {
                    // After a failed connect the session falls back to Authenticated, and an
                    // exception is raised so that the reconnect loop tries again.
                    Session.SetState(SessionState.Authenticated);
                    _logger.Warning("Reconnect completed without WebSocket connectivity");
                    throw new InvalidOperationException("WebSocket connection failed during reconnect");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as errors here even when the reconnect loop will retry.
                _logger.Error("Reconnection failed", ex);
                // The session records each failed attempt.
                Session.HandleError(ex, "Reconnection failed");
                // Rethrown so RunReconnectLoopAsync can log and retry.
                throw;
            }
        }

        /// <summary>
        /// Whitespace tokens and refreshes after Dispose are ignored; errors are logged and never
        /// thrown, since nothing awaits this callback.
        /// </summary>
        private async Task HandleTokenRefreshedAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken) || _disposed)
                return;
            // Waits for any refresh already running, so socket reconnects happen one at a time.
            await _tokenRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Update REST client auth token
                _restApiClient.SetAuthToken(accessToken);

                // Reconnect WebSockets with the new token
                _eventsWebSocket.SetAuthToken(accessToken);

                // Only a connected socket is reconnected; a disconnected one uses the token
                // already stored above on its next connect.
                if (_eventsWebSocket.State == EnConnectionState.Connected)
                {
                    // No caller token exists in an event callback, so the reconnect cannot be
                    // cancelled.
                    await _eventsWebSocket.ReconnectAsync(CancellationToken.None).ConfigureAwait(false);
                    // The account is read after the reconnect, so a switch made meanwhile is
                    // honoured.
                    var accountId = Account.GetCurrentAccountId();
                    if (accountId.HasValue)
                    {
                        // The new connection needs the server-side subscription again.
                        await SubscribeToWebSocketAsync(accountId.Value, CancellationToken.None).ConfigureAwait(false);
                    }
                }

                // Update SignalR auth token and reconnect
                await MarketDataHubManager.Instance.RefreshAccessTokenAsync(accessToken, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed reconnect here does not undo the new token already set on the REST
                // client.
                _logger.Warning("Failed to reconnect sockets after token refresh", ex);
            }
            finally
            {
                // Released in finally so a failure cannot block later refreshes.
                _tokenRefreshLock.Release();
            }
        }

        /// <summary>
        /// Moves the session to Connecting, then Connected on success or back to Authenticated on
        /// failure. Both shown callers pass throwOnFailure false and act on the returned flag.
        /// </summary>
        private async Task<bool> ConnectWebSocketsAsync(
            string authToken,
            CancellationToken cancellationToken,
            bool throwOnFailure = true)
        {
            // Connect WebSockets
            _logger.Info("Connecting WebSockets...");
            // The session enters its connecting state before the token is set and the connect is
            // tried.
            Session.StartConnecting();

            // The token is stored on the socket before connecting, so the connect uses it.
            _eventsWebSocket.SetAuthToken(authToken);
            try
            {
                // Any exception from the connect leads to the catch below.
                await _eventsWebSocket.ConnectAsync(cancellationToken);
                // Connected is set as soon as the socket connects, before any subscription.
                Session.Connected();
                // Reached only after the connect returned without error.
                _logger.Info("Events WebSocket connected successfully");
                // True tells the caller it may post the subscription.
                return true;
            }
            catch (Exception ex)
            {
                // Falls back to Authenticated, because the HTTP login is still valid.
                Session.SetState(SessionState.Authenticated);

                // Logged as a warning since the caller decides whether it is fatal.
                _logger.Warning("Events WebSocket connection failed.", ex);

                // With throwOnFailure false the exception is swallowed and false returned.
                if (throwOnFailure)
                    throw;
                // False lets login roll back and lets reconnect throw for the loop.
                return false;
            }
        }

        /// <summary>
        /// Exceptions from the disconnect propagate; logout and Dispose handle them differently.
        /// </summary>
        private async Task DisconnectWebSocketsAsync(CancellationToken cancellationToken)
        {
            // Logged before the socket is closed.
            _logger.Info("Disconnecting WebSockets...");

            // Waits for the disconnect to finish.
            await _eventsWebSocket.DisconnectAsync(cancellationToken);

            // Logged after the disconnect completed without error.
            _logger.Info("Events WebSocket disconnected");
        }

        /// <summary>
        /// The server starts sending events for an account only after this REST request; the string
        /// response is only logged and exceptions propagate.
        /// </summary>
        private async Task SubscribeToWebSocketAsync(
            AccountId accountId,
            CancellationToken cancellationToken)
        {
            // The request body carries only the account id.
            var subscribeRequest = new WebSocketSubscribeRequest
            {
                AccountId = accountId
            };

            // Sent through the REST client, so it uses the current auth token.
            var response = await _restApiClient.PostAsync<WebSocketSubscribeRequest, string>(
                "/api/WebSocket/Subscribe",
                subscribeRequest,
                cancellationToken);

            // The server's reply text is logged as returned.
            _logger.Info($"WebSocket subscription requested for account {accountId}: {response}");
        }

        /// <summary>
        /// The unsubscribe is a GET with the account id in the query string.
        /// </summary>
        private async Task UnsubscribeFromWebSocketAsync(
            AccountId accountId,
            CancellationToken cancellationToken)
        {
            // The account id is interpolated into the URL.
            var url = $"/api/WebSocket/Unsubscribe?accountId={accountId}";

            // The response is not used; only success or an exception matters.
            await _restApiClient.GetAsync<string>(
                url,
                cancellationToken);

            // Logged only after the request returned.
            _logger.Info($"WebSocket unsubscription requested for account {accountId}");
        }

        /// <summary>
        /// Best-effort unsubscribe: missing or zero ids are skipped and failures only logged, so
        /// logout and account switching go on.
        /// </summary>
        private async Task TryUnsubscribeFromWebSocketAsync(
            AccountId? accountId,
            CancellationToken cancellationToken)
        {
            // A null id and account 0, the login default when nothing resolved, both skip the
            // request.
            if (accountId == null || accountId.Value.Value == 0)
                return;

            try
            {
                // Only this call is wrapped; any failure from it is logged and ignored.
                await UnsubscribeFromWebSocketAsync(accountId.Value, cancellationToken);
            }
            catch (Exception ex)
            {
                // The failing account id is included in the warning.
                _logger.Warning($"Failed to unsubscribe WebSocket for account {accountId.Value}", ex);
            }
        }

        /// <summary>
        /// Two phases: symbols, symbol parameters, general parameters and the account summary load
        /// in parallel, then the caches are filled and positions and orders load. Any failure is
        /// logged and not thrown, so callers continue with partial data.
        /// </summary>
        private async Task LoadInitialDataAsync(
            ClientId clientId,
            AccountId accountId,
            CancellationToken cancellationToken)
        {
            // Logged once per load, at login, account switch and resync.
            _logger.Info("Loading initial data...");

            // Covers both phases, so a failure in the first phase skips the second.
            try
            {
                // Load symbols
                var symbolsTask = MarketData.GetAllSymbolsAsync(cancellationToken);

                // Load symbol parameters
                var symbolParametersTask = Account.GetSymbolParametersAsync(cancellationToken);
                
                // Load general parameters
                var generalParametersTask = Account.GetGeneralParametersAsync(cancellationToken);

                // Load account summary
                var accountSummaryTask = Account.UpdateAccountSummaryAsync(accountId, cancellationToken);

                // Wait for all tasks to complete
                await Task.WhenAll(
                    symbolsTask,
                    symbolParametersTask,
                    generalParametersTask,
                    accountSummaryTask
                );
                
                // The task has already finished, so await only returns its result without a new
                // request.
                var symbolParameters = await symbolParametersTask;
                // An empty list leaves the cache as it was.
                if (symbolParameters.Count > 0)
                {
                    // New position margins read symbol parameters from this cache.
                    SymbolParametersCache.Instance.AddRange(symbolParameters);
                }

                // The task has already finished, so this only reads its result.
                var generalParameters = await generalParametersTask;
                // A null result leaves the cached general parameters unchanged.
                if (generalParameters != null)
                {
                    // General parameters go into their own cache, separate from symbol parameters.
                    ParametersCache.Instance.SetGeneralParameters(generalParameters);
                }

                // Start orders, positions, and account
                var tradingTasks = new List<Task>
                {
                    Trading.GetAllPositionsAsync(cancellationToken),
                    Trading.GetAllPendingOrdersAsync(cancellationToken),
                    Trading.GetAllSLTPOrdersAsync(cancellationToken),
                    accountSummaryTask
                };
                // The summary task is already complete, so listing it again does not repeat the
                // request.
                await Task.WhenAll(tradingTasks);

                // Reached only when both phases completed without error.
                _logger.Info("Initial data loaded successfully");
            }
            catch (Exception ex)
            {
                // Logged as a warning, not rethrown.
                _logger.Warning("Failed to load some initial data", ex);
            }
        }

        /// <summary>
        /// Initialises the hub with the base URL and token, starts it, then marks and subscribes
        /// every symbol with an open position, so the open positions get live prices. Hub errors
        /// are logged and do not reach the login.
        /// </summary>
        private async Task<bool> InitializeSignalRAsync(
            string accessToken,
            CancellationToken cancellationToken)
        {
            // Errors from initialise, start or subscribe are logged here and not rethrown.
            try
            {
                // Logged before the hub is initialised.
                _logger.Info("Initializing SignalR MarketData Hub...");

                // Initialize SignalR Hub
                MarketDataHubManager.Instance.Initialize(_baseUrl, accessToken);

                // Start connection
                var connectSuccess = await MarketDataHubManager.Instance.StartAsync(cancellationToken);

                // A start reported as failed returns false without subscribing anything.
                if (!connectSuccess)
                {
                    // Logged as a warning, without an exception.
                    _logger.Warning("SignalR MarketData Hub connection failed.");
                    // Nothing is subscribed when the hub did not start.
                    return false;
                }

                // Auto-subscribe to symbols for open positions
                var openPositions = _positionRepository.GetAll();
                // With no open positions nothing is marked or subscribed.
                if (openPositions.Any())
                {
                    // Positions on symbols 5, 5 and 9 give the id list [5, 9], so each symbol is
                    // subscribed once.
                    var symbolIds = openPositions.Select(p => p.SymbolId).Distinct().ToList();
                    // Both the symbol count and the position count are logged.
                    _logger.Info($"Found {symbolIds.Count} symbols from {openPositions.Count()} open positions");

                    // Mark symbols as having open positions
                    MarketDataHubManager.Instance.MarkSymbolsAsOpenPosition(symbolIds);

                    // Subscribes all open-position symbols in one call.
                    await MarketDataHubManager.Instance.SubscribeToSymbolsAsync(symbolIds, cancellationToken);

                    // Logged after the subscribe call returned.
                    _logger.Info($"Auto-subscribed to {symbolIds.Count} symbols for open positions");
                }

                // Logged once the hub is up and the open-position symbols are subscribed.
                _logger.Info("SignalR MarketData Hub initialized and connected");
            }
            catch (Exception ex)
            {
                // Logged as an error, yet login goes on.
                _logger.Error("Failed to initialize SignalR MarketData Hub", ex);
            }

            // Reached after success and after a caught exception alike.
            return true;
        }

        /// <summary>
        /// Hub errors are logged and not rethrown, so logout goes on to close the socket and stop
        /// polling.
        /// </summary>
        private async Task StopSignalRAsync(CancellationToken cancellationToken)
        {
            // Errors from stopping the hub are caught here.
            try
            {
                // Logged before the hub is stopped.
                _logger.Info("Stopping SignalR MarketData Hub...");

                // Stop SignalR connection
                await MarketDataHubManager.Instance.StopAsync(cancellationToken);

                // Logged after the stop completed.
                _logger.Info("SignalR MarketData Hub stopped");
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the caller continues.
                _logger.Error("Failed to stop SignalR MarketData Hub", ex);
            }
        }

        /// <summary>
        /// Attaches the socket's message and state handlers once, from the constructor.
        /// </summary>
        private void SetupWebSocketHandlers()
        {
            // Events message handler
            _eventsWebSocket.MessageReceived += (sender, message) =>
            {
                try
                {
                    // Each frame's bytes are decoded as UTF-8 text before dispatch.
                    var messageText = System.Text.Encoding.UTF8.GetString(message.ToArray());
                    // The unified handler routes the text to a typed handler, whose events run the
                    // constructor's lambdas on this same call.
                    _unifiedEventHandler.HandleMessage(messageText);
                    // Activity is recorded only after a message was handled without an exception.
                    Session.UpdateActivity();
                }
                catch (Exception ex)
                {
                    // A bad message is logged and dropped; the socket keeps receiving.
                    _logger.Error("Error handling unified event message", ex);
                }
            };

            // Only acts while the client is alive, authenticated and not logging out.
            _eventsWebSocket.StateChanged += (_, state) =>
            {
                // The state is checked again inside StartReconnectLoop.
                if (_disposed || !Session.IsAuthenticated || _isLoggingOut)
                    return;

                // A drop both marks data as stale and starts the reconnect loop.
                if (state == EnConnectionState.Disconnected)
                {
                    // Set first, so the next Connected state triggers a resync.
                    _pendingDataSync = true;
                    // Starts a loop only when none is running.
                    StartReconnectLoop();
                }

                // A Connected state after a drop schedules one resync in the background and clears
                // the flag.
                if (state == EnConnectionState.Connected && _pendingDataSync)
                {
                    // Cleared before the task starts, so repeated Connected states do not queue
                    // more syncs.
                    _pendingDataSync = false;
                    // Runs on the thread pool, not in the socket's state callback.
                    _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
                }
            };
        }

        /// <summary>
        /// Starts at most one loop, on the thread pool, with a fresh cancellation source.
        /// </summary>
        private void StartReconnectLoop()
        {
            // Nothing starts during logout, after Dispose or without authentication.
            if (_isLoggingOut || _disposed || !Session.IsAuthenticated)
                return;

            lock (_reconnectLock)
            {
                // A loop that is still running is left alone.
                if (_reconnectTask != null && !_reconnectTask.IsCompleted)
                    return;

                // Any earlier source is cancelled and disposed before it is replaced.
                _reconnectCts?.Cancel();
                _reconnectCts?.Dispose();
                _reconnectCts = new CancellationTokenSource();

                // The task is stored under the lock, so the running check above sees it.
                _reconnectTask = Task.Run(() => RunReconnectLoopAsync(_reconnectCts.Token));
            }
        }

        /// <summary>
        /// Cancels and forgets the current loop without waiting for it; the loop itself calls this
        /// when it finishes.
        /// </summary>
        private void StopReconnectLoop()
        {
            // The lock keeps this from racing with StartReconnectLoop.
            lock (_reconnectLock)
            {
                // Cancels the loop's token; a loop waiting in Task.Delay ends at once.
                _reconnectCts?.Cancel();
                // The source is disposed after cancelling.
                _reconnectCts?.Dispose();
                // Clearing both fields lets the next StartReconnectLoop create a new loop.
                _reconnectCts = null;
                // The task is not awaited here.
                _reconnectTask = null;
            }
        }

        /// <summary>
        /// Retries ReconnectAsync once per second until it succeeds, the socket comes back by
        /// itself, or the client stops being usable.
        /// </summary>
        private async Task RunReconnectLoopAsync(CancellationToken cancellationToken)
        {
            // Every condition is checked again before each attempt.
            while (!cancellationToken.IsCancellationRequested && !_disposed && Session.IsAuthenticated && !_isLoggingOut)
            {
                // A socket that came back another way, such as through a token refresh, ends the
                // loop without a further reconnect.
                if (_eventsWebSocket.State == EnConnectionState.Connected)
                {
                    // Clears the loop state so the next drop can start a new loop.
                    StopReconnectLoop();
                    return;
                }

                try
                {
                    // A success here also posts the subscription again.
                    await ReconnectAsync(cancellationToken);
                    // Reloads data missed while the socket was down.
                    await SyncAfterReconnectAsync(cancellationToken);
                    // Clears the loop state once the resync has run.
                    StopReconnectLoop();
                    // Ends the loop after a successful reconnect and resync.
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from logout, Dispose or StopReconnectLoop ends the loop
                    // quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and tried again after the delay.
                    _logger.Warning("Reconnect attempt failed", ex);
                }

                try
                {
                    // A one-second pause between attempts.
                    await Task.Delay(ReconnectInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the pause also ends the loop.
                    return;
                }
            }
        }

        /// <summary>
        /// Reloads initial data and makes sure polling runs; it does nothing without both an
        /// account and a client id.
        /// </summary>
        private async Task SyncAfterReconnectAsync(CancellationToken cancellationToken)
        {
            // The current account and client id come from the account facade and the session.
            var accountId = Account.GetCurrentAccountId();
            var clientId = Session.ClientId;
            // Before login either value can be missing, in which case nothing is reloaded.
            if (!accountId.HasValue || !clientId.HasValue)
                return;

            // Errors are logged inside LoadInitialDataAsync and not thrown here.
            await LoadInitialDataAsync(clientId.Value, accountId.Value, cancellationToken);
            // Starts polling only if it is not already running.
            StartTradingPolling();
        }

        private void SetupEventForwarding()
        {
            // Each tick goes to the session first, then drives the profit update for positions on
            // that symbol.
            MarketData.TickReceived += (sender, tick) =>
            {
                // Listeners receive the raw tick before any profit recalculation.
                Session.EventHandler.OnTickReceived(tick);
                // Runs on the thread that raised the tick.
                PublishPositionProfitUpdates(tick);
            };
            // Alerts from the facade are passed on to the session unchanged.
            Notifications.AlertReceived += (sender, alert) => Session.EventHandler.OnAlertReceived(alert);
            // Mails from the facade are passed on to the session unchanged.
            Notifications.MailReceived += (sender, mail) => Session.EventHandler.OnMailReceived(mail);
        }

        /// <summary>
        /// Recomputes profit for all positions on the tick's symbol and sends one batched update;
        /// ticks for symbols without positions send nothing.
        /// </summary>
        private void PublishPositionProfitUpdates(MarketTickQuote tick)
        {
            // A null tick is ignored.
            if (tick == null)
                return;

            // Materialised once, so the same list is recalculated and then read back.
            var positions = _positionRepository.GetBySymbolId(tick.SymbolId).ToList();
            // With no positions on this symbol no event is raised.
            if (!positions.Any())
                return;

            // Each position on the symbol is recalculated with the tick's bid and ask.
            _positionCalculator.UpdateAllPositions(
                positions,
                tick.SymbolId,
                bid: tick.Bid,
                ask: tick.Ask);

            // A position without a current price reports a value of 0.
            var profitValues = positions.Select(position => new PositionProfitValue
            {
                PositionId = position.Id,
                Profit = position.ProfitLoss,
                Value = position.CurrentPrice ?? 0
            }).ToList();

            // One update carries every position on the symbol.
            Session.EventHandler.OnPositionProfitUpdated(new PositionProfitUpdate
            {
                SymbolId = tick.SymbolId,
                Positions = profitValues
            });
        }

        #endregion

        #region Polling Methods

        /// <summary>
        /// Starts the polling loop on the thread pool unless one is already running.
        /// </summary>
        private void StartTradingPolling()
        {
            // A running loop is left as it is.
            if (_tradingPollingTask != null && !_tradingPollingTask.IsCompleted)
                return;

            // A previous source belongs to a finished loop, so it is disposed without cancelling.
            _tradingPollingCts?.Dispose();
            _tradingPollingCts = new CancellationTokenSource();
            // The loop runs on the thread pool, like the socket's receive loop, so that stopping it
            // (Dispose waits for it) never needs the caller's UI thread.
            var token = _tradingPollingCts.Token;
            // The token is captured in a local, so the loop keeps its own token even if the field
            // is replaced later.
            _tradingPollingTask = Task.Run(() => RunTradingPollingAsync(token));
        }

        /// <summary>
        /// Cancels the loop, waits for it to end, then clears the fields so polling can start
        /// again.
        /// </summary>
        private async Task StopTradingPollingAsync()
        {
            // Does nothing when polling was never started or has already been stopped.
            if (_tradingPollingCts == null)
                return;

            // Cancelling ends the timer wait in the loop.
            _tradingPollingCts.Cancel();
            // Waits for any poll in progress to finish before the fields are cleared.
            try
            {
                if (_tradingPollingTask != null)
                    await _tradingPollingTask;
            }
            catch (OperationCanceledException)
            {
            }
            // Fields are cleared so StartTradingPolling can create a new loop.
            _tradingPollingCts?.Dispose();
            // The source is dropped after it has been disposed.
            _tradingPollingCts = null;
            // A cleared task lets the next start proceed.
            _tradingPollingTask = null;
        }

        /// <summary>
        /// Polls once per interval until cancelled; the timer ends the loop with
        /// OperationCanceledException, which StopTradingPollingAsync catches.
        /// </summary>
        private async Task RunTradingPollingAsync(CancellationToken cancellationToken)
        {
            // The timer is disposed when the loop exits.
            using var timer = new PeriodicTimer(TradingPollingInterval);

            // The next tick is awaited only after the previous poll finished, so polls never
            // overlap.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Each poll reads Session.AccountId afresh.
                await PollTradingDataAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Snapshots the repositories for the current account, fetches positions, pending and SLTP
        /// orders and the account summary in parallel, then diffs each successful result against
        /// its snapshot.
        /// </summary>
        private async Task PollTradingDataAsync(CancellationToken cancellationToken)
        {
            // Read on every tick, so an account switch takes effect at the next poll.
            var accountId = Session.AccountId;
            // Before login there is no account and the poll does nothing.
            if (accountId == null)
                return;

            // Snapshots are taken before the requests, so socket updates that arrive during the
            // requests do not count as previous state.
            var previousPositions = BuildMap(
                _positionRepository.GetByAccountId(accountId.Value), position => position.Id);
            var previousOrders = BuildMap(
                _marketOrderRepository.GetByAccountId(accountId.Value), order => order.Id);
            var previousPendingOrders = BuildMap(
                _pendingOrderRepository.GetByAccountId(accountId.Value), order => order.Id);
            var previousSltpOrders = BuildMap(
                _sltpOrderRepository.GetByAccountId(accountId.Value), order => order.Id);

            // The four requests run at the same time.
            var positionsTask = _positionService.GetAllPositionsFromApiAsync(accountId.Value, cancellationToken);
            var pendingOrdersTask = _pendingOrderService.GetAllOrdersAsync(accountId.Value, cancellationToken);
            // This SLTP request takes no account id.
            var sltpOrdersTask = _sltpOrderService.GetAllSLTPOrdersAsync(cancellationToken);
            // The account summary is refreshed inside the Account facade; its result is not diffed
            // here.
            var accountSummaryTask = Account.UpdateAccountSummaryAsync(accountId.Value, cancellationToken);

            try
            {
                // WhenAll throws when any task fails; the catch lets each task's outcome be
                // checked separately below.
                await Task.WhenAll(positionsTask, pendingOrdersTask, sltpOrdersTask, accountSummaryTask);
            }
            catch (Exception ex)
            {
                // One failure is logged, and the successful results are still applied.
                _logger.Warning("Trading polling encountered an error", ex);
            }

            // Only completed, successful responses with data reach the diff; otherwise the
            // repository is left as it was.
            if (positionsTask.IsCompletedSuccessfully)
            {
                // Result does not block, because the task has already completed.
                var result = positionsTask.Result;
                if (result.Success && result.Data != null)
                {
                    // Positions are diffed against the snapshot taken before the request.
                    ProcessPositionUpdates(previousPositions, result.Data);
                }
            }

            // Pending orders are applied on their own, regardless of the position result.
            if (pendingOrdersTask.IsCompletedSuccessfully)
            {
                // Reads the already completed result.
                var result = pendingOrdersTask.Result;
                if (result.Success && result.Data != null)
                {
                    // Pending orders are diffed against their snapshot.
                    ProcessPendingOrderUpdates(previousPendingOrders, result.Data);
                }
            }

            // SLTP orders are applied on their own as well.
            if (sltpOrdersTask.IsCompletedSuccessfully)
            {
                // Reads the already completed result.
                var result = sltpOrdersTask.Result;
                if (result.Success && result.Data != null)
                {
                    // SLTP orders are diffed against their snapshot.
                    ProcessSltpOrderUpdates(previousSltpOrders, result.Data);
                }
            }
        }

        /// <summary>
        /// Maps items by ticket id; with duplicates the later item wins, so ids 7, 7 and 8 give two
        /// entries.
        /// </summary>
        private static Dictionary<TicketId, T> BuildMap<T>(
            IEnumerable<T> items,
            Func<T, TicketId> keySelector)
        {
            // A collection gives its count up front, so the dictionary is sized once.
            if (items is ICollection<T> collection)
            {
                var map = new Dictionary<TicketId, T>(collection.Count);
                foreach (var item in collection)
                {
                    // The indexer overwrites rather than throws on a repeated key.
                    map[keySelector(item)] = item;
                }

                // Returns the map filled from the collection.
                return map;
            }

            // Other sequences are enumerated once into a dictionary that grows as needed.
            var result = new Dictionary<TicketId, T>();
            foreach (var item in items)
            {
                // Same overwrite rule as above.
                result[keySelector(item)] = item;
            }

            // Returns the map filled from the sequence.
            return result;
        }

        /// <summary>
        /// Adds or updates positions that are new or differ from the snapshot, and removes snapshot
        /// positions the API no longer returns, raising the same events as the socket path.
        /// </summary>
        private void ProcessPositionUpdates(
            IReadOnlyDictionary<TicketId, Position> previousPositions,
            IEnumerable<Position> latestPositions)
        {
            // ToDictionary throws ArgumentException if the API returns the same id twice.
            var latestMap = latestPositions.ToDictionary(position => position.Id);

            foreach (var position in latestMap.Values)
            {
                // An id found in the snapshot makes this an update; otherwise it is new.
                var hasPrevious = previousPositions.TryGetValue(position.Id, out var previous);
                // A position identical to its snapshot raises nothing, so an unchanged account
                // produces no events.
                if (!hasPrevious || !PositionEquals(previous!, position))
                {
                    // Stored before the events fire, as in the socket handler.
                    _positionRepository.AddOrUpdate(position);
                    // The specific update event fires for both new and changed positions.
                    Session.EventHandler.OnPositionUpdated(position);
                    Session.EventHandler.OnPositionChanged(
                        hasPrevious ? EnEventType.UpdatePosition : EnEventType.NewPosition,
                        position);
                }
            }

            // A snapshot id missing from the API result counts as closed.
            foreach (var previous in previousPositions.Values)
            {
                // A lookup in the latest map decides whether the position is still open.
                if (!latestMap.ContainsKey(previous.Id))
                {
                    // Close events fire only when Remove returns true.
                    if (_positionRepository.Remove(previous.Id))
                    {
                        // The closed position is taken from the snapshot.
                        Session.EventHandler.OnPositionClosed(previous);
                        // The generic event carries ClosePosition.
                        Session.EventHandler.OnPositionChanged(EnEventType.ClosePosition, previous);
                    }
                }
            }
        }

        private void ProcessMarketOrderUpdates(
            IReadOnlyDictionary<TicketId, MarketOrder> previousOrders,
            IEnumerable<MarketOrder> latestOrders)
        {
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                if (!hasPrevious || !MarketOrderEquals(previous!, order))
                {
                    _marketOrderRepository.AddOrUpdate(order);
                    Session.EventHandler.OnOrderExecuted(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdateMarketOrder : EnEventType.NewMarketOrder,
                        order);
                }
            }

            foreach (var previous in previousOrders.Values)
            {
                if (!latestMap.ContainsKey(previous.Id))
                {
                    if (_marketOrderRepository.Remove(previous.Id))
                    {
                        Session.EventHandler.OnOrderClosed(previous);
                        Session.EventHandler.OnOrderChanged(EnEventType.DeleteAcceptedMarketOrder, previous);
                    }
                }
            }
        }

        /// <summary>
        /// Same diff as for positions, applied to pending orders and their events.
        /// </summary>
        private void ProcessPendingOrderUpdates(
            IReadOnlyDictionary<TicketId, PendingOrder> previousOrders,
            IEnumerable<PendingOrder> latestOrders)
        {
            // ToDictionary throws on a repeated order id in the API result.
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                // The snapshot decides between new and updated.
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                // Unchanged orders raise nothing.
                if (!hasPrevious || !PendingOrderEquals(previous!, order))
                {
                    // Stored before the events fire.
                    _pendingOrderRepository.AddOrUpdate(order);
                    // Created fires for both new and changed pending orders.
                    Session.EventHandler.OnPendingOrderCreated(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdatePendingOrder : EnEventType.NewPendingOrder,
                        pendingOrder: order);
                }
            }

            // Snapshot orders the API no longer returns are removed.
            foreach (var previous in previousOrders.Values)
            {
                // Only ids missing from the latest map are removed.
                if (!latestMap.ContainsKey(previous.Id))
                {
                    // Events only when Remove returns true.
                    if (_pendingOrderRepository.Remove(previous.Id))
                    {
                        // The cancelled order is taken from the snapshot.
                        Session.EventHandler.OnPendingOrderCancelled(previous);
                        // The generic event carries DeletePendingOrder.
                        Session.EventHandler.OnOrderChanged(EnEventType.DeletePendingOrder, pendingOrder: previous);
                    }
                }
            }
        }

        /// <summary>
        /// Same diff again, for SLTP orders and their events.
        /// </summary>
        private void ProcessSltpOrderUpdates(
            IReadOnlyDictionary<TicketId, SLTPOrder> previousOrders,
            IEnumerable<SLTPOrder> latestOrders)
        {
            // ToDictionary throws on a repeated order id in the API result.
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                // The snapshot decides between new and updated.
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                // Unchanged orders raise nothing.
                if (!hasPrevious || !SltpOrderEquals(previous!, order))
                {
                    // Stored before the events fire.
                    _sltpOrderRepository.AddOrUpdate(order);
                    // The updated event fires for both new and changed SLTP orders.
                    Session.EventHandler.OnSLTPOrderUpdated(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdateSLTPOrder : EnEventType.NewSLTPOrder,
                        sltpOrder: order);
                }
            }

            // Snapshot orders the API no longer returns are removed.
            foreach (var previous in previousOrders.Values)
            {
                // Only ids missing from the latest map are removed.
                if (!latestMap.ContainsKey(previous.Id))
                {
                    // Events only when Remove returns true.
                    if (_sltpOrderRepository.Remove(previous.Id))
                    {
                        // The deleted order is taken from the snapshot.
                        Session.EventHandler.OnSLTPOrderDeleted(previous);
                        // The generic event carries DeleteSLTPOrder.
                        Session.EventHandler.OnOrderChanged(EnEventType.DeleteSLTPOrder, sltpOrder: previous);
                    }
                }
            }
        }

        /// <summary>
        /// Field-by-field comparison that includes price, profit, margin and digits, so a current
        /// price of 1.1012 against 1.1015 alone counts as a change and triggers an update.
        /// </summary>
        private static bool PositionEquals(Position left, Position right)
        {
            // All fields must match for the positions to count as equal.
            return left.Id == right.Id &&
                   left.AccountId.Equals(right.AccountId) &&
                   left.ClientId.Equals(right.ClientId) &&
                   left.DateTime == right.DateTime &&
                   left.Side == right.Side &&
                   left.Amount == right.Amount &&
                   left.SymbolId == right.SymbolId &&
                   StringEquals(left.SymbolName, right.SymbolName) &&
                   left.OpenPrice == right.OpenPrice &&
                   left.CurrentPrice == right.CurrentPrice &&
                   left.OpenCommissionValue == right.OpenCommissionValue &&
                   left.CloseCommissionValue == right.CloseCommissionValue &&
                   left.Interest == right.Interest &&
                   left.ProfitLoss == right.ProfitLoss &&
                   StringEquals(left.Comment, right.Comment) &&
                   left.Frozen == right.Frozen &&
                   left.Status == right.Status &&
                   left.StopLoss == right.StopLoss &&
                   left.TakeProfit == right.TakeProfit &&
                   left.UsedMargin == right.UsedMargin &&
                   left.SymbolDigits == right.SymbolDigits;
        }

        private static bool MarketOrderEquals(MarketOrder left, MarketOrder right)
        {
            return left.AccountId.Equals(right.AccountId) &&
                   left.ClientId.Equals(right.ClientId) &&
                   left.Id == right.Id &&
                   left.OrderAction == right.OrderAction &&
                   left.Status == right.Status &&
                   left.Side == right.Side &&
                   left.Amount == right.Amount &&
                   left.SymbolId == right.SymbolId &&
                   left.Price == right.Price &&
                   left.OpenPrice == right.OpenPrice &&
                   left.TicketId == right.TicketId &&
                   StringEquals(left.TransactionInitiatorIP, right.TransactionInitiatorIP) &&
                   StringEquals(left.DeliveryItems, right.DeliveryItems) &&
                   StringEquals(left.Comment, right.Comment) &&
                   left.DepartmentId == right.DepartmentId &&
                   left.DeliveryType == right.DeliveryType &&
                   left.ReferenceSymbolBid == right.ReferenceSymbolBid &&
                   left.ReferenceSymbolAsk == right.ReferenceSymbolAsk &&
                   left.TransactionInitiatorId == right.TransactionInitiatorId &&
                   left.DateTime == right.DateTime &&
                   left.DeliveryOpenTicket == right.DeliveryOpenTicket;
        }

        /// <summary>
        /// Compares every field the pending order diff cares about; any one differing counts as a
        /// change.
        /// </summary>
        private static bool PendingOrderEquals(PendingOrder left, PendingOrder right)
        {
            // The comparison starts with the id and ends with the order type.
            return left.Id == right.Id &&
                   left.Side == right.Side &&
                   left.Amount == right.Amount &&
                   left.SymbolId == right.SymbolId &&
                   StringEquals(left.SymbolName, right.SymbolName) &&
                   left.Price == right.Price &&
                   left.StopLoss == right.StopLoss &&
                   left.TakeProfit == right.TakeProfit &&
                   left.DateTime == right.DateTime &&
                   left.AccountId.Equals(right.AccountId) &&
                   left.ClientId.Equals(right.ClientId) &&
                   StringEquals(left.Comment, right.Comment) &&
                   left.Type == right.Type;
        }

        /// <summary>
        /// The position link is compared too, so moving an SLTP order to another position counts as
        /// a change.
        /// </summary>
        private static bool SltpOrderEquals(SLTPOrder left, SLTPOrder right)
        {
            // The comparison starts with the id and ends with the position link.
            return left.Id == right.Id &&
                   left.Side == right.Side &&
                   left.Amount == right.Amount &&
                   left.SymbolId == right.SymbolId &&
                   StringEquals(left.SymbolName, right.SymbolName) &&
                   left.StopLoss == right.StopLoss &&
                   left.TakeProfit == right.TakeProfit &&
                   left.DateTime == right.DateTime &&
                   left.AccountId.Equals(right.AccountId) &&
                   left.ClientId.Equals(right.ClientId) &&
                   left.PositionId.Equals(right.PositionId);
        }

        /// <summary>
        /// Ordinal comparison: two nulls are equal, while null and an empty string differ, so both
        /// count as a change.
        /// </summary>
        private static bool StringEquals(string? left, string? right)
        {
            // Case and culture are not ignored.
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Runs once; the flag is set first so the socket state handler, token refresh and
        /// reconnect loop stop reacting during teardown.
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once.
            if (_disposed)
                return;

            // Set before any teardown step runs.
            _disposed = true;
            // Logged before teardown starts.
            _logger.Info("Disposing BriveTraClient...");

            // Failures from stopping polling or disconnecting are logged, and the remaining
            // cleanup still runs.
            try
            {
                // The reconnect loop is cancelled before the socket closes.
                StopReconnectLoop();
                // The async stops are waited on synchronously, because Dispose cannot be async; they run on
                // the thread pool, so a caller on the UI thread does not wait on its own dispatcher.
                Task.Run(StopTradingPollingAsync).GetAwaiter().GetResult();
                // Waited on synchronously on the thread pool, for the same reason as the polling
                // stop.
                Task.Run(() => DisconnectWebSocketsAsync(CancellationToken.None)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Logged as a warning; disposal continues.
                _logger.Warning("Error during WebSocket cleanup", ex);
            }

            // Unsubscribed before the REST client and semaphore are disposed.
            _authService.TokenRefreshed -= HandleTokenRefreshedAsync;
            // The socket is disposed after the disconnect attempt above.
            _eventsWebSocket?.Dispose();
            // The REST client is disposed after the socket.
            _restApiClient?.Dispose();
            // Disposed last among the locks; later refresh callbacks return early on the _disposed
            // flag before touching it.
            _tokenRefreshLock.Dispose();

            // The session is cleared after all connections have been torn down.
            Session.Clear();

            // Logged once every cleanup step has run.
            _logger.Info("BriveTraClient disposed");
        }

        #endregion
    }
}
