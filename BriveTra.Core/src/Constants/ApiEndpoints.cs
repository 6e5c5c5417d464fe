/*
 * Holds the relative paths of the first-generation REST routes and the market data hub as
 * compile-time string constants, grouped by server area such as accounts, orders, symbols and
 * mail. Each value starts with a slash and carries no host, query string or route placeholder. A
 * caller joins it to a base address and sends any identifiers in the request itself.
 */
namespace BriveTra.Core.Constants
{
    /// <summary>
    /// Constants for REST API endpoint paths.
    /// </summary>
    public static class ApiEndpoints
    {
        /// <summary>
        /// Because these are const fields, their values are copied into every assembly that uses
        /// them, so a changed path takes effect there only after those assemblies are rebuilt.
        /// </summary>
        public const string DemoAccountsCreate = "/api/DemoAccounts/CreateWithoutUsername";

        public const string NewsAll = "/api/News/All";

        public const string ServerTime = "/api/ServerTime";

        /// <summary>
        /// Login and RefreshToken share the /api/Login segment, while Logout further down sits
        /// under its own /api/Logout segment.
        /// </summary>
        public const string Login = "/api/Login/Login";

        public const string RefreshToken = "/api/Login/RefreshToken";

        public const string Logout = "/api/Logout/Logout";

        public const string AlertsAll = "/api/Alerts/All";

        public const string AlertsNew = "/api/Alerts/New";

        public const string AlertsAlert = "/api/Alerts/Alert";

        public const string AlertsUpdate = "/api/Alerts/Update";

        public const string AlertsDelete = "/api/Alerts/Delete";

        public const string AccountsAll = "/api/Accounts/All";

        /// <summary>
        /// Names and paths do not always match word for word: Accounts points to
        /// /api/Accounts/Account and AccountHistories to /api/Accounts/History.
        /// </summary>
        public const string Accounts = "/api/Accounts/Account";

        public const string AccountHistories = "/api/Accounts/History";

        public const string AccountDetails = "/api/Accounts/AccountDetails";

        public const string AccountsSummary = "/api/Accounts/Summary";

        /// <summary>
        /// The Batch routes live under /api/Batch, apart from the per-kind order routes such as
        /// /api/MarketOrders/Close further down.
        /// </summary>
        public const string BatchCloseAllMarketOrders = "/api/Batch/CloseAllMarketOrders";

        public const string BatchCloseAllMarketOrdersByHedge = "/api/Batch/CloseAllMarketOrdersByHedge";

        public const string BatchDeleteAllPendingOrders = "/api/Batch/DeleteAllPendingOrders";

        public const string BatchDeleteAllSLTPOrders = "/api/Batch/DeleteAllSLTPOrders";

        public const string CandlesChartHistory = "/api/Candles/ChartHistory";

        public const string CandlesLast = "/api/Candles/Last";

        public const string ClientsChangePassword = "/api/Clients/ChangePassword";

        public const string ClientsResetPassword = "/api/Clients/ResetPassword";

        public const string ClientsSymbolsParameters = "/api/Clients/SymbolsParameters";

        public const string ClientsGeneralParameters = "/api/Clients/GeneralParameters";

        public const string MarketOrdersAll = "/api/MarketOrders/All";

        public const string MarketOrdersOrder = "/api/MarketOrders/Order";

        public const string MarketOrdersNew = "/api/MarketOrders/New";

        public const string MarketOrdersClose = "/api/MarketOrders/Close";

        public const string MarketOrdersCloseByHedge = "/api/MarketOrders/CloseByHedge";

        public const string MarketOrdersAccept = "/api/MarketOrders/Accept";

        public const string MarketOrdersReject = "/api/MarketOrders/Reject";

        public const string MailSendToUsername = "/api/Mails/SendToUsername";

        public const string MailSendToDepartment = "/api/Mails/SendToDepartment";

        public const string MailDelete = "/api/Mails/Delete";

        public const string MailAll = "/api/Mails/All";

        public const string MailGet = "/api/Mails/Mail";

        public const string PendingOrdersAll = "/api/PendingOrders/All";

        public const string PendingOrdersOrder = "/api/PendingOrders/Order";

        public const string PendingOrdersNew = "/api/PendingOrders/New";

        public const string PendingOrdersUpdate = "/api/PendingOrders/Update";

        public const string PendingOrdersDelete = "/api/PendingOrders/Delete";

        public const string PositionsAll = "/api/Positions/All";

        public const string PositionsPosition = "/api/Positions/Position";

        public const string SLTPOrdersAll = "/api/SLTPOrders/All";

        public const string SLTPOrdersOrder = "/api/SLTPOrders/Order";

        public const string SLTPOrdersNew = "/api/SLTPOrders/New";

        public const string SLTPOrdersUpdate = "/api/SLTPOrders/Update";

        public const string SLTPOrdersDelete = "/api/SLTPOrders/Delete";

        public const string SymbolsAll = "/api/Symbols/All";

        /// <summary>
        /// SymbolTree is served by the SymbolsGroup area, not the Symbols area its neighbours use.
        /// </summary>
        public const string SymbolTree = "/api/SymbolsGroup/All";

        public const string SymbolsById = "/api/Symbols/SymbolById";

        public const string SymbolsByName = "/api/Symbols/SymbolByName";

        public const string MarketDataSubscribeSymbols = "/api/MarketData/SubscribeSymbols";

        public const string MarketDataUnsubscribeSymbols = "/api/MarketData/UnsubscribeSymbols";

        public const string MarketDataConnectionInfo = "/api/MarketData/ConnectionInfo";

        /// <summary>
        /// MarketDataHub is the only path here outside /api; it names a route under /hubs rather
        /// than a REST action.
        /// </summary>
        public const string MarketDataHub = "/hubs/marketdata";

        /// <summary>
        /// WebSocketSubscribe and WebSocketUnsubscribe are plain REST paths under /api/WebSocket,
        /// distinct from the MarketData subscribe pair above.
        /// </summary>
        public const string WebSocketSubscribe = "/api/WebSocket/Subscribe";

        public const string WebSocketUnsubscribe = "/api/WebSocket/Unsubscribe";
    }
}
