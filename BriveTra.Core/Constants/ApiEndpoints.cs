namespace BriveTra.Core.Constants;

/// <summary>
/// WebSocket connection endpoints
/// </summary>
public static class WebSocketEndpoints
{
    /// <summary>
    /// Account/Trading events WebSocket endpoint
    /// </summary>
    public const string Events = "/ws/stream=events";

    /// <summary>
    /// Constructs full WebSocket URL from base URL and endpoint
    /// </summary>
    /// <param name="baseUrl">Base server URL</param>
    /// <param name="endpoint">Endpoint path</param>
    /// <returns>Full WebSocket URL</returns>
    public static string BuildUrl(string baseUrl, string endpoint)
    {
        // Plain concatenation: a trailing slash on baseUrl gives a double slash, and no scheme is
        // added or checked. Example: a base ending in :5000 gives :5000/ws/stream=events.
        return $"{baseUrl}{endpoint}";
    }

    /// <summary>
    /// Gets the events WebSocket URL
    /// </summary>
    /// <param name="baseUrl">Base server URL</param>
    /// <returns>WebSocket URL for events</returns>
    public static string GetEventsUrl(string baseUrl)
    {
        return BuildUrl(baseUrl, Events);
    }
}

/// <summary>
/// Application API endpoints
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// Authentication endpoints
    /// </summary>
    public const string Login = "/api/Login/Login";
    /// <summary>
    /// All paths start with a slash and are meant to be appended to a base address without a
    /// trailing slash.
    /// </summary>
    public const string RefreshToken = "/api/Login/RefreshToken";
    public const string Logout = "/api/Logout/Logout";

    /// <summary>
    /// Alert Actions Controller endpoints
    /// </summary>
    public const string AlertsAll = "/api/Alerts/All";
    public const string AlertsNew = "/api/Alerts/New";
    public const string AlertsAlert = "/api/Alerts/Alert";
    public const string AlertsUpdate = "/api/Alerts/Update";
    public const string AlertsDelete = "/api/Alerts/Delete";

    /// <summary>
    /// Account Actions Controller endpoints
    /// </summary>
    public const string AccountsAll = "/api/Accounts/All";
    /// <summary>
    /// Named Accounts but points to the single-account action; AccountsAll lists them.
    /// </summary>
    public const string Accounts = "/api/Accounts/Account";
    public const string AccountHistories = "/api/Accounts/History";
    public const string AccountDetails = "/api/Accounts/AccountDetails";
    public const string AccountsSummary = "/api/Accounts/Summary";

    /// <summary>
    /// Batch Actions Controller endpoints
    /// </summary>
    public const string BatchCloseAllMarketOrders = "/api/Batch/CloseAllMarketOrders";
    public const string BatchCloseAllMarketOrdersByHedge = "/api/Batch/CloseAllMarketOrdersByHedge";
    public const string BatchDeleteAllPendingOrders = "/api/Batch/DeleteAllPendingOrders";
    public const string BatchDeleteAllSLTPOrders = "/api/Batch/DeleteAllSLTPOrders";

    /// <summary>
    /// Candle Actions Controller endpoints
    /// </summary>
    public const string CandlesChartHistory = "/api/Candles/ChartHistory";
    public const string CandlesLast = "/api/Candles/Last";

    /// <summary>
    /// Client Actions Controller endpoints
    /// </summary>
    public const string ClientsChangePassword = "/api/Clients/ChangePassword";
    public const string ClientsResetPassword = "/api/Clients/ResetPassword";
    public const string ClientsSymbolsParameters = "/api/Clients/SymbolsParameters";
    public const string ClientsGeneralParameters = "/api/Clients/GeneralParameters";

    /// <summary>
    /// DemoAccount Actions Controller endpoints
    /// </summary>
    public const string DemoAccountsCreate = "/api/DemoAccounts/CreateWithoutUsername";

    /// <summary>
    /// MarketOrder Actions Controller endpoints
    /// </summary>
    public const string MarketOrdersAll = "/api/MarketOrders/All";
    public const string MarketOrdersOrder = "/api/MarketOrders/Order";
    public const string MarketOrdersNew = "/api/MarketOrders/New";
    public const string MarketOrdersClose = "/api/MarketOrders/Close";
    public const string MarketOrdersCloseByHedge = "/api/MarketOrders/CloseByHedge";
    public const string MarketOrdersAccept = "/api/MarketOrders/Accept";
    public const string MarketOrdersReject = "/api/MarketOrders/Reject";

    /// <summary>
    /// News Actions Controller endpoints
    /// </summary>
    public const string NewsAll = "/api/News/All";

    /// <summary>
    /// Queued Mail Actions Controller endpoints
    /// </summary>
    public const string MailSendToUsername = "/api/Mails/SendToUsername";
    public const string MailSendToDepartment = "/api/Mails/SendToDepartment";
    public const string MailDelete = "/api/Mails/Delete";
    public const string MailAll = "/api/Mails/All";
    public const string MailGet = "/api/Mails/Mail";

    /// <summary>
    /// PendingOrder Actions Controller endpoints
    /// </summary>
    public const string PendingOrdersAll = "/api/PendingOrders/All";
    public const string PendingOrdersOrder = "/api/PendingOrders/Order";
    public const string PendingOrdersNew = "/api/PendingOrders/New";
    public const string PendingOrdersUpdate = "/api/PendingOrders/Update";
    public const string PendingOrdersDelete = "/api/PendingOrders/Delete";

    /// <summary>
    /// Position Actions Controller endpoints
    /// </summary>
    public const string PositionsAll = "/api/Positions/All";
    public const string PositionsPosition = "/api/Positions/Position";

    /// <summary>
    /// Server Actions Controller endpoints
    /// </summary>
    public const string ServerTime = "/api/ServerTime";

    /// <summary>
    /// SLTPOrder Actions Controller endpoints
    /// </summary>
    public const string SLTPOrdersAll = "/api/SLTPOrders/All";
    public const string SLTPOrdersOrder = "/api/SLTPOrders/Order";
    public const string SLTPOrdersNew = "/api/SLTPOrders/New";
    public const string SLTPOrdersUpdate = "/api/SLTPOrders/Update";
    public const string SLTPOrdersDelete = "/api/SLTPOrders/Delete";

    /// <summary>
    /// Symbol Actions Controller endpoints
    /// </summary>
    public const string SymbolsAll = "/api/Symbols/All";
    /// <summary>
    /// Served by the SymbolsGroup controller, not the Symbols controller like its neighbours.
    /// </summary>
    public const string SymbolTree = "/api/SymbolsGroup/All";
    public const string SymbolsById = "/api/Symbols/SymbolById";
    public const string SymbolsByName = "/api/Symbols/SymbolByName";

    /// <summary>
    /// MarketData endpoints
    /// </summary>
    public const string MarketDataSubscribeSymbols = "/api/MarketData/SubscribeSymbols";
    public const string MarketDataUnsubscribeSymbols = "/api/MarketData/UnsubscribeSymbols";
    public const string MarketDataConnectionInfo = "/api/MarketData/ConnectionInfo";
    /// <summary>
    /// A hub path rather than an action under /api, so it is reached by a hub connection, not a
    /// plain request.
    /// </summary>
    public const string MarketDataHub = "/hubs/marketdata";

    /// <summary>
    /// WebSocket management endpoints
    /// </summary>
    public const string WebSocketSubscribe = "/api/WebSocket/Subscribe";
    /// <summary>
    /// Distinct from WebSocketEndpoints.Events, which is the stream address itself; these are
    /// request paths under /api.
    /// </summary>
    public const string WebSocketUnsubscribe = "/api/WebSocket/Unsubscribe";
}
