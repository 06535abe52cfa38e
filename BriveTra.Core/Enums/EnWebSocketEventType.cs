namespace BriveTra.Core.Enums;

/// <summary>
/// Event types of the events WebSocket envelope. The router switches on the EVENT_TYPE_* names and each
/// handler switches again on the same field, so a handler's own names are aliases sharing the number
/// of the event they stand for. The position values equal the EnEventType members the position handler
/// reads (NewPosition, ClosePosition, UpdatePosition, DeletePosition).
/// </summary>
public enum EnWebSocketEventType
{
    EVENT_TYPE_UNDEFINED = 0,

    // Position handler
    EVENT_TYPE_POSITION = 1,
    New = EVENT_TYPE_POSITION,
    EVENT_TYPE_MAIL_CLOSE_GROUP = 2,
    ClosingByEndDay = EVENT_TYPE_MAIL_CLOSE_GROUP,
    EVENT_TYPE_MAIL_OPEN_GROUP = 3,
    Update = EVENT_TYPE_MAIL_OPEN_GROUP,
    EVENT_TYPE_FLAT_POSITION = 42,
    Cancel = EVENT_TYPE_FLAT_POSITION,

    // Order handler
    EVENT_TYPE_ORDER = 50,
    MarketOrderNew = EVENT_TYPE_ORDER,
    EVENT_TYPE_ACCEPTED = 51,
    MarketOrderUpdate = EVENT_TYPE_ACCEPTED,
    EVENT_TYPE_PROCESSING = 52,
    MarketOrderDelete = EVENT_TYPE_PROCESSING,
    EVENT_TYPE_REQUEST = 53,
    MarketOrderClose = EVENT_TYPE_REQUEST,
    EVENT_TYPE_RESPONSE = 54,
    PendingOrderNew = EVENT_TYPE_RESPONSE,
    EVENT_TYPE_TRADE = 55,
    PendingOrderUpdate = EVENT_TYPE_TRADE,
    EVENT_TYPE_TRADE_TRANSACTION = 56,
    PendingOrderDelete = EVENT_TYPE_TRADE_TRANSACTION,
    AccountSummaryDelta = EVENT_TYPE_TRADE_TRANSACTION,
    EVENT_TYPE_SYMBOL = 57,
    SlTpOrderNew = EVENT_TYPE_SYMBOL,
    EVENT_TYPE_MODIFY_ALL_POSITION_SLTP = 58,
    SlTpOrderUpdate = EVENT_TYPE_MODIFY_ALL_POSITION_SLTP,
    EVENT_TYPE_CLOSE_ALL_POSITION = 59,
    SlTpOrderDelete = EVENT_TYPE_CLOSE_ALL_POSITION,

    // Alert handler
    EVENT_TYPE_ALERT_ADD = 60,
    AlertNew = EVENT_TYPE_ALERT_ADD,
    EVENT_TYPE_ALERT_TRIGGERED = 61,
    AlertUpdate = EVENT_TYPE_ALERT_TRIGGERED,
    EVENT_TYPE_ALERT_DELETE = 62,
    AlertDelete = EVENT_TYPE_ALERT_DELETE,

    // Mail handler
    EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_OPEN = 70,
    MailNew = EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_OPEN,
    EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_CLOSE = 71,
    MailDelete = EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_CLOSE,

    // Account handler
    EVENT_TYPE_ACCOUNT = 80,
    AccountSummary = EVENT_TYPE_ACCOUNT,
    EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY = 81,
    AccountHistoryAdded = EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY,
    EVENT_TYPE_ACCOUNT_HISTORY = 82,
    AccountHistoryDoAndERR = EVENT_TYPE_ACCOUNT_HISTORY,
    AccountHistoryUpdDelStatus = EVENT_TYPE_ACCOUNT_HISTORY,
}
