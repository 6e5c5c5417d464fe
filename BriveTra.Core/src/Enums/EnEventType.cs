namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the event types.
    /// </summary>
    public enum EnEventType
    {
        /// <summary>
        /// Market Data.
        /// </summary>
        MarketData = 0,

        /// <summary>
        /// New Position.
        /// </summary>
        NewPosition = 1,

        /// <summary>
        /// Close Position.
        /// </summary>
        ClosePosition = 2,

        /// <summary>
        /// Update Position.
        /// </summary>
        UpdatePosition = 3,

        /// <summary>
        /// New SLTP Order.
        /// </summary>
        NewSLTPOrder = 4,

        /// <summary>
        /// Update SLTP Order.
        /// </summary>
        UpdateSLTPOrder = 5,

        /// <summary>
        /// Delete SLTP Order.
        /// </summary>
        DeleteSLTPOrder = 6,

        /// <summary>
        /// New MarketOrder.
        /// </summary>
        NewMarketOrder = 7,

        /// <summary>
        /// Update MarketOrder.
        /// </summary>
        UpdateMarketOrder = 8,

        /// <summary>
        /// Delete Rejected MarketOrder.
        /// </summary>
        DeleteRejectedMarketOrder = 9,

        /// <summary>
        /// Delete Accepted MarketOrder.
        /// </summary>
        DeleteAcceptedMarketOrder = 10,

        /// <summary>
        /// New Pending Order.
        /// </summary>
        NewPendingOrder = 11,

        /// <summary>
        /// Update Pending Order.
        /// </summary>
        UpdatePendingOrder = 12,

        /// <summary>
        /// Delete Pending Order.
        /// </summary>
        DeletePendingOrder = 13,

        /// <summary>
        /// Account Summaries.
        /// </summary>
        AccountSummaries = 14,

        /// <summary>
        /// New Mail.
        /// </summary>
        NewMail = 15,

        /// <summary>
        /// Delete Mail.
        /// </summary>
        DeleteMail = 16,

        /// <summary>
        /// New Alert.
        /// </summary>
        NewAlert = 17,

        /// <summary>
        /// Update Alert.
        /// </summary>
        UpdateAlert = 18,

        /// <summary>
        /// Delete Alert.
        /// </summary>
        DeleteAlert = 19,

        /// <summary>
        /// New Delivery Item.
        /// </summary>
        NewDeliveryItem = 20,

        /// <summary>
        /// Update Delivery Item.
        /// </summary>
        UpdateDeliveryItem = 21,

        /// <summary>
        /// Delete Delivery Item.
        /// </summary>
        DeleteDeliveryItem = 22,

        /// <summary>
        /// New Delivery Items Provider.
        /// </summary>
        NewDeliveryItemsProvider = 23,

        /// <summary>
        /// Update Delivery Items Provider.
        /// </summary>
        UpdateDeliveryItemsProvider = 24,

        /// <summary>
        /// Delete Delivery Items Provider.
        /// </summary>
        DeleteDeliveryItemsProvider = 25,

        /// <summary>
        /// New Account.
        /// </summary>
        NewAccount = 26,

        /// <summary>
        /// Update Account.
        /// </summary>
        UpdateAccount = 27,

        /// <summary>
        /// Delete Account.
        /// </summary>
        DeleteAccount = 28,

        /// <summary>
        /// New Symbol.
        /// </summary>
        NewSymbol = 29,

        /// <summary>
        /// Update Symbol.
        /// </summary>
        UpdateSymbol = 30,

        /// <summary>
        /// Delete Symbol.
        /// </summary>
        DeleteSymbol = 31,

        /// <summary>
        /// New Client.
        /// </summary>
        NewClient = 32,

        /// <summary>
        /// Update Client
        /// </summary>
        UpdateClient = 33,

        /// <summary>
        /// Delete Client.
        /// </summary>
        DeleteClient = 34,

        /// <summary>
        /// Liquidate Account.
        /// </summary>
        LiquidateAccount = 35,

        /// <summary>
        /// Update Client General Parameters.
        /// </summary>
        UpdateClientGeneralParameters = 36,

        /// <summary>
        /// Update Client Symbol Parameters.
        /// </summary>
        UpdateClientSymbolParameters = 37,

        /// <summary>
        /// All Client General Parameters Changed.
        /// </summary>
        AllClientGeneralParametersChanged = 38,

        /// <summary>
        /// All Client Symbols Parameters Changed.
        /// </summary>
        AllClientSymbolsParametersChanged = 39,

        /// <summary>
        /// Account History.
        /// </summary>
        AccountHistory = 40,

        /// <summary>
        /// ReQuote Order.
        /// </summary>
        ReQuotableOrder = 41,

        /// <summary>
        /// Delete Position.
        /// </summary>
        DeletePosition = 42,

        /// <summary>
        /// Update Account History.
        /// </summary>
        UpdateAccountHistory = 43,

        /// <summary>
        /// Delete Account History.
        /// </summary>
        DeleteAccountHistory = 44,

        /// <summary>
        /// Transfer Symbol
        /// </summary>
        TransferSymbol = 45
    }
}
