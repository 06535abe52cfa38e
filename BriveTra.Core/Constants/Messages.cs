using BriveTra.Core.Enums;

namespace BriveTra.Core.Constants;

/// <summary>
/// Error messages for BriveTra library
/// </summary>
public static class Messages
{
    #region Connection Messages

    /// <summary>
    /// Connection failed message
    /// </summary>
    public const string ConnectionFailed = "Connection failed";

    /// <summary>
    /// Connection timeout message
    /// </summary>
    public const string ConnectionTimeout = "Connection timed out";

    /// <summary>
    /// Connection lost message
    /// </summary>
    public const string ConnectionLost = "Connection lost";

    /// <summary>
    /// Reconnection failed message
    /// </summary>
    public const string ReconnectionFailed = "Reconnection failed";

    /// <summary>
    /// WebSocket not connected message
    /// </summary>
    public const string WebSocketNotConnected = "WebSocket is not connected";

    #endregion

    #region Authentication Messages

    /// <summary>
    /// Authentication failed message
    /// </summary>
    public const string AuthenticationFailed = "Authentication failed";

    /// <summary>
    /// Invalid credentials message
    /// </summary>

    public const string InvalidCredentials = "Invalid username or password";

    /// <summary>
    /// Token expired message
    /// </summary>
    public const string TokenExpired = "Token has expired";

    /// <summary>
    /// Token invalid message
    /// </summary>
    public const string TokenInvalid = "Invalid token";

    /// <summary>
    /// Unauthorized message
    /// </summary>
    public const string Unauthorized = "You are not authorized to perform this action";

    /// <summary>
    /// Session expired message
    /// </summary>
    public const string SessionExpired = "Your session has expired";

    #endregion

    #region Trading Messages

    /// <summary>
    /// Order not found message
    /// </summary>
    public const string OrderNotFound = "Order not found";

    /// <summary>
    /// Order creation failed message
    /// </summary>
    public const string OrderCreationFailed = "Failed to create order";

    /// <summary>
    /// Order close failed message
    /// </summary>
    public const string OrderCloseFailed = "Failed to close order";

    /// <summary>
    /// Order update failed message
    /// </summary>
    public const string OrderUpdateFailed = "Failed to update order";

    /// <summary>
    /// Order delete failed message
    /// </summary>
    public const string OrderDeleteFailed = "Failed to delete order";

    /// <summary>
    /// Insufficient margin message
    /// </summary>
    public const string InsufficientMargin = "Insufficient margin";

    /// <summary>
    /// Invalid order type message
    /// </summary>
    public const string InvalidOrderType = "Invalid order type";

    /// <summary>
    /// Invalid order volume message
    /// </summary>
    public const string InvalidOrderVolume = "Invalid order volume";

    /// <summary>
    /// Order rejected message
    /// </summary>
    public const string OrderRejected = "Order rejected";

    /// <summary>
    /// Trading not allowed message
    /// </summary>
    public const string TradingNotAllowed = "Trading is not allowed";

    /// <summary>
    /// Position not found message
    /// </summary>
    public const string PositionNotFound = "Position not found";

    /// <summary>
    /// Position close failed message
    /// </summary>
    public const string PositionCloseFailed = "Failed to close position";

    /// <summary>
    /// Position update failed message
    /// </summary>
    public const string PositionUpdateFailed = "Failed to update position";

    /// <summary>
    /// No open positions message
    /// </summary>
    public const string NoOpenPositions = "There are no open positions";

    /// <summary>
    /// Symbol not found message
    /// </summary>
    public const string SymbolNotFound = "Symbol not found";

    /// <summary>
    /// Symbol not available message
    /// </summary>
    public const string SymbolNotAvailable = "Symbol is not available";

    /// <summary>
    /// Symbol trading disabled message
    /// </summary>
    public const string SymbolTradingDisabled = "Trading for this symbol is disabled";

    /// <summary>
    /// Invalid symbol message
    /// </summary>
    public const string InvalidSymbol = "Invalid symbol";

    #endregion

    #region Calculation Messages

    /// <summary>
    /// Profit calculation failed message
    /// </summary>
    public const string ProfitCalculationFailed = "Profit calculation failed";

    /// <summary>
    /// Margin calculation failed message
    /// </summary>
    public const string MarginCalculationFailed = "Margin calculation failed";

    /// <summary>
    /// Invalid calculation parameters message
    /// </summary>
    public const string InvalidCalculationParameters = "Invalid calculation parameters";

    /// <summary>
    /// Division by zero message
    /// </summary>
    public const string DivisionByZero = "Division by zero";

    /// <summary>
    /// Negative value message
    /// </summary>
    public const string NegativeValue = "Value cannot be negative";

    #endregion

    #region Validation Messages

    /// <summary>
    /// Validation failed message
    /// </summary>
    public const string ValidationFailed = "Validation failed";

    /// <summary>
    /// Required field message
    /// </summary>
    public const string RequiredField = "This field is required";

    /// <summary>
    /// Invalid format message
    /// </summary>
    public const string InvalidFormat = "Invalid format";

    /// <summary>
    /// Invalid range message
    /// </summary>
    public const string InvalidRange = "Value is out of the allowed range";

    /// <summary>
    /// Invalid email message
    /// </summary>
    public const string InvalidEmail = "Invalid email address";

    /// <summary>
    /// Invalid phone number message
    /// </summary>
    public const string InvalidPhoneNumber = "Invalid phone number";

    #endregion

    #region General Messages

    /// <summary>
    /// Unknown error message
    /// </summary>
    public const string UnknownError = "An unknown error occurred";

    /// <summary>
    /// Operation failed message
    /// </summary>
    public const string OperationFailed = "Operation failed";

    /// <summary>
    /// Service unavailable message
    /// </summary>
    public const string ServiceUnavailable = "Service is unavailable";

    /// <summary>
    /// Network error message
    /// </summary>
    public const string NetworkError = "Network error";

    /// <summary>
    /// Timeout error message
    /// </summary>
    public const string TimeoutError = "Operation timed out";

    /// <summary>
    /// Invalid request message
    /// </summary>
    public const string InvalidRequest = "Invalid request";

    /// <summary>
    /// Server error message
    /// </summary>
    public const string ServerError = "Server error";

    /// <summary>
    /// Data not found message
    /// </summary>
    public const string DataNotFound = "Data not found";

    /// <summary>
    /// Data load failed message
    /// </summary>
    public const string DataLoadFailed = "Failed to load data";

    /// <summary>
    /// Data save failed message
    /// </summary>
    public const string DataSaveFailed = "Failed to save data";

    /// <summary>
    /// Data corrupted message
    /// </summary>
    public const string DataCorrupted = "Data is corrupted";

    #endregion

    #region Account Messages

    /// <summary>
    /// Account not found message
    /// </summary>
    public const string AccountNotFound = "Account not found";

    /// <summary>
    /// Account blocked message
    /// </summary>
    public const string AccountBlocked = "Account is blocked";

    /// <summary>
    /// Account inactive message
    /// </summary>
    public const string AccountInactive = "Account is inactive";

    /// <summary>
    /// Insufficient balance message
    /// </summary>
    public const string InsufficientBalance = "Insufficient balance";

    /// <summary>
    /// Password change failed message
    /// </summary>
    public const string PasswordChangeFailed = "Failed to change password";

    #endregion
}
