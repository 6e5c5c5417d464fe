namespace BriveTra.Core.Enums
{
    /// <summary>
    /// WebSocket event types received from BriveTra server.
    /// </summary>
    public enum EnWebSocketEventType
    {
        /// <summary>
        /// Market data update.
        /// </summary>
        MarketData = 0,

        /// <summary>
        /// New position opened.
        /// </summary>
        NewPosition = 1,

        /// <summary>
        /// Position closed.
        /// </summary>
        ClosePosition = 2,

        /// <summary>
        /// Position updated.
        /// </summary>
        UpdatePosition = 3,

        /// <summary>
        /// New stop loss/take profit market order.
        /// </summary>
        NewSLTPOrder = 4,

        /// <summary>
        /// Stop loss/take profit market order updated.
        /// </summary>
        UpdateSLTPOrder = 5,

        /// <summary>
        /// Stop loss/take profit market order deleted.
        /// </summary>
        DeleteSLTPOrder = 6,

        /// <summary>
        /// New market order received.
        /// </summary>
        NewMarketOrder = 7,

        /// <summary>
        /// Market order updated.
        /// </summary>
        UpdateMarketOrder = 8,

        /// <summary>
        /// Market order rejected and deleted.
        /// </summary>
        DeleteRejectedMarketOrder = 9,

        /// <summary>
        /// Market order accepted and deleted.
        /// </summary>
        DeleteAcceptedMarketOrder = 10,

        /// <summary>
        /// New pending order.
        /// </summary>
        NewPendingOrder = 11,

        /// <summary>
        /// Pending order updated.
        /// </summary>
        UpdatePendingOrder = 12,

        /// <summary>
        /// Pending order deleted.
        /// </summary>
        DeletePendingOrder = 13,

        /// <summary>
        /// Account summaries update.
        /// </summary>
        AccountSummaries = 14,

        /// <summary>
        /// New mail received.
        /// </summary>
        NewMail = 15,

        /// <summary>
        /// Mail deleted.
        /// </summary>
        DeleteMail = 16,

        /// <summary>
        /// New alert created.
        /// </summary>
        NewAlert = 17,

        /// <summary>
        /// Alert updated.
        /// </summary>
        UpdateAlert = 18,

        /// <summary>
        /// Alert deleted.
        /// </summary>
        DeleteAlert = 19,

        /// <summary>
        /// New delivery item.
        /// </summary>
        NewDeliveryItem = 20,

        /// <summary>
        /// Delivery item updated.
        /// </summary>
        UpdateDeliveryItem = 21,

        /// <summary>
        /// Delivery item deleted.
        /// </summary>
        DeleteDeliveryItem = 22,

        /// <summary>
        /// New delivery items provider.
        /// </summary>
        NewDeliveryItemsProvider = 23,

        /// <summary>
        /// Delivery items provider updated.
        /// </summary>
        UpdateDeliveryItemsProvider = 24,

        /// <summary>
        /// Delivery items provider deleted.
        /// </summary>
        DeleteDeliveryItemsProvider = 25,

        /// <summary>
        /// New account created.
        /// </summary>
        NewAccount = 26,

        /// <summary>
        /// Account updated.
        /// </summary>
        UpdateAccount = 27,

        /// <summary>
        /// Account deleted.
        /// </summary>
        DeleteAccount = 28,

        /// <summary>
        /// New symbol created.
        /// </summary>
        NewSymbol = 29,

        /// <summary>
        /// Symbol updated.
        /// </summary>
        UpdateSymbol = 30,

        /// <summary>
        /// Symbol deleted.
        /// </summary>
        DeleteSymbol = 31,

        /// <summary>
        /// New client created.
        /// </summary>
        NewClient = 32,

        /// <summary>
        /// Client updated.
        /// </summary>
        UpdateClient = 33,

        /// <summary>
        /// Client deleted.
        /// </summary>
        DeleteClient = 34,

        /// <summary>
        /// Account liquidated.
        /// </summary>
        LiquidateAccount = 35,

        /// <summary>
        /// Client general parameters updated.
        /// </summary>
        UpdateClientGeneralParameters = 36,

        /// <summary>
        /// Client symbol parameters updated.
        /// </summary>
        UpdateClientSymbolParameters = 37,

        /// <summary>
        /// All client general parameters changed.
        /// </summary>
        AllClientGeneralParametersChanged = 38,

        /// <summary>
        /// All client symbol parameters changed.
        /// </summary>
        AllClientSymbolsParametersChanged = 39,

        /// <summary>
        /// Account history record.
        /// </summary>
        AccountHistory = 40,

        /// <summary>
        /// Requotable market order.
        /// </summary>
        ReQuotableOrder = 41,

        /// <summary>
        /// Position deleted.
        /// </summary>
        DeletePosition = 42,

        /// <summary>
        /// Account history updated.
        /// </summary>
        UpdateAccountHistory = 43,

        /// <summary>
        /// Account history deleted.
        /// </summary>
        DeleteAccountHistory = 44,

        /// <summary>
        /// Symbol transferred between tabs.
        /// </summary>
        TransferSymbol = 45,

        /// <summary>
        /// Disconnect session.
        /// </summary>
        DisconnectSession = 46,

        /// <summary>
        /// Client transferred to another group.
        /// </summary>
        TransferClient = 47,

        /// <summary>
        /// Account profit/loss changed.
        /// </summary>
        AccountPLChanged = 48,

        /// <summary>
        /// Position placed in minimum holding state.
        /// </summary>
        PositionInMinHold = 49,

        /// <summary>
        /// Account financial data update (v3).
        /// </summary>
        AccountFinancials = 50,

        /// <summary>
        /// Account net profit/loss changed (v3).
        /// </summary>
        AccountNetProfitLoss = 51
    }
}
