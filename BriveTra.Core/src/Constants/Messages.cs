/*
 * Gathers fixed English error texts into one static class so the same wording is reused wherever a
 * failure is reported. The texts are grouped by area: connection, authentication, orders,
 * positions, symbols, calculations, validation, general, data and accounts. The values are const,
 * so they are copied into calling assemblies at build time, and a wording change needs those
 * assemblies rebuilt.
 */
namespace BriveTra.Core.Constants
{
    /// <summary>
    /// Constant error messages used throughout the application.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// ConnectionTimeout and the general TimeoutError further down carry different texts, so
        /// choosing one over the other changes what the user sees for a timeout.
        /// </summary>
        public const string ConnectionFailed = "Connection failed";

        public const string ConnectionTimeout = "Connection timed out";

        public const string ConnectionLost = "Connection lost";

        public const string ReconnectionFailed = "Reconnection failed";

        public const string WebSocketNotConnected = "WebSocket is not connected";

        /// <summary>
        /// AuthenticationFailed is the broad case, while InvalidCredentials, TokenExpired and
        /// TokenInvalid each name a specific cause, and SessionExpired is addressed to the user
        /// directly.
        /// </summary>
        public const string AuthenticationFailed = "Authentication failed";

        public const string InvalidCredentials = "Invalid username or password";

        public const string TokenExpired = "Token has expired";

        public const string TokenInvalid = "Invalid token";

        public const string Unauthorized = "You are not authorized to perform this action";

        public const string SessionExpired = "Your session has expired";

        public const string OrderNotFound = "Order not found";

        public const string OrderCreationFailed = "Failed to create order";

        public const string OrderCloseFailed = "Failed to close order";

        public const string OrderUpdateFailed = "Failed to update order";

        public const string OrderDeleteFailed = "Failed to delete order";

        /// <summary>
        /// InsufficientMargin sits with the order texts, while InsufficientBalance in the account
        /// group is a separate string with its own wording.
        /// </summary>
        public const string InsufficientMargin = "Insufficient margin";

        public const string InvalidOrderType = "Invalid order type";

        public const string InvalidOrderVolume = "Invalid order volume";

        public const string OrderRejected = "Order rejected";

        public const string TradingNotAllowed = "Trading is not allowed";

        public const string PositionNotFound = "Position not found";

        public const string PositionCloseFailed = "Failed to close position";

        public const string PositionUpdateFailed = "Failed to update position";

        public const string NoOpenPositions = "There are no open positions";

        public const string SymbolNotFound = "Symbol not found";

        public const string SymbolNotAvailable = "Symbol is not available";

        public const string SymbolTradingDisabled = "Trading for this symbol is disabled";

        public const string InvalidSymbol = "Invalid symbol";

        public const string ProfitCalculationFailed = "Profit calculation failed";

        public const string MarginCalculationFailed = "Margin calculation failed";

        public const string InvalidCalculationParameters = "Invalid calculation parameters";

        /// <summary>
        /// DivisionByZero and NegativeValue name no field or value; any detail has to be added by
        /// the caller, since these strings hold no format placeholders.
        /// </summary>
        public const string DivisionByZero = "Division by zero";

        public const string NegativeValue = "Value cannot be negative";

        /// <summary>
        /// None of the validation texts contain placeholders either, so each reads the same
        /// whatever field failed.
        /// </summary>
        public const string ValidationFailed = "Validation failed";

        public const string RequiredField = "This field is required";

        public const string InvalidFormat = "Invalid format";

        public const string InvalidRange = "Value is out of the allowed range";

        public const string InvalidEmail = "Invalid email address";

        public const string InvalidPhoneNumber = "Invalid phone number";

        public const string UnknownError = "An unknown error occurred";

        public const string OperationFailed = "Operation failed";

        public const string ServiceUnavailable = "Service is unavailable";

        public const string NetworkError = "Network error";

        public const string TimeoutError = "Operation timed out";

        public const string InvalidRequest = "Invalid request";

        public const string ServerError = "Server error";

        public const string DataNotFound = "Data not found";

        public const string DataLoadFailed = "Failed to load data";

        public const string DataSaveFailed = "Failed to save data";

        public const string DataCorrupted = "Data is corrupted";

        /// <summary>
        /// The account texts keep a missing account apart from a blocked or an inactive one.
        /// </summary>
        public const string AccountNotFound = "Account not found";

        public const string AccountBlocked = "Account is blocked";

        public const string AccountInactive = "Account is inactive";

        public const string InsufficientBalance = "Insufficient balance";

        public const string PasswordChangeFailed = "Failed to change password";
    }
}
