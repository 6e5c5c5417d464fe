namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the order statuses.
    /// </summary>
    public enum EnOrderStatus
    {
        /// <summary>
        /// New Order Request sent by the Dealer.
        /// </summary>
        NewOrderRequest = 1,

        /// <summary>
        /// Rejected Request sent by the Client.
        /// </summary>
        RejectedRequest = 2,

        /// <summary>
        /// Price Sent Request sent by the Client.
        /// </summary>
        PriceSentRequest = 3,

        /// <summary>
        /// Timer Expired Request sent by the Client.
        /// </summary>
        TimerExpiredRequest = 4,

        /// <summary>
        /// Request for New Buy Market Order.
        /// </summary>
        RequestNewBuy = 10,

        /// <summary>
        /// Request for New Sell Market Order.
        /// </summary>
        RequestNewSell = 11,

        /// <summary>
        /// Request for Liquid Buy Market Order.
        /// </summary>
        RequestLiqBuy = 12,

        /// <summary>
        /// Request for a Liquid Sell Market Order.
        /// </summary>
        RequestLiqSell = 13,

        /// <summary>
        /// Liquid Accepted.
        /// </summary>
        LiqAccepted = 19,

        /// <summary>
        /// New Order Accepted.
        /// </summary>
        NewAccepted = 20,

        /// <summary>
        /// Invalid Price for New order.
        /// </summary>
        InvalidPrice = 21,

        /// <summary>
        /// Order delivery.
        /// </summary>
        DeliveryAccepted = 22,

        /// <summary>
        /// New Buy Price Changed.
        /// </summary>
        NewBuyPriceChanged = 30,

        /// <summary>
        /// New Sell Price Changed.
        /// </summary>
        NewSellPriceChanged = 31,

        /// <summary>
        /// Liquid Buy Price Changed.
        /// </summary>
        LiqBuyPriceChanged = 32,

        /// <summary>
        /// Liquid Sell Price Changed.
        /// </summary>
        LiqSellPriceChanged = 33,

        /// <summary>
        /// Price Changed sent by Client when Status was Pending.
        /// </summary>
        PriceChangedClientAcceptPending = 40,

        /// <summary>
        /// Price Changed Timer Expired sent by the Client when Status was Pending.
        /// </summary>
        PriceChangedTimerExpiredPending = 44,

        /// <summary>
        /// Price Changed Rejected sent by the Client when Status was Pending.
        /// </summary>
        PriceChangedClientRejectPending = 45,

        /// <summary>
        /// Client canceled the New Order Request.
        /// </summary>
        ClientCancelWhenNewRequest = 101,

        /// <summary>
        /// Price Sent Requested was canceled by the Client.
        /// </summary>
        ClientCancelWhenPriceSentRequest = 103,

        /// <summary>
        /// Future Liquid Accepted.
        /// </summary>
        FutureLiqAccepted = 119,

        /// <summary>
        /// Future New Accepted.
        /// </summary>
        FutureNewAccepted = 120,

        /// <summary>
        /// Future Buy Price Changed.
        /// </summary>
        FutureBuyPriceChanged = 130,

        /// <summary>
        /// Future Sell Price Changed.
        /// </summary>
        FutureSellPriceChanged = 131,

        /// <summary>
        /// Hedging is not allowed.
        /// </summary>
        HedgingNotAllowed = -4,

        /// <summary>
        /// Status Pending.
        /// </summary>
        Pending = 1000,

        /// <summary>
        /// Status Filled.
        /// </summary>
        Filled = 1001,

        /// <summary>
        /// Status Cancelled.
        /// </summary>
        Cancelled = 1002,

        /// <summary>
        /// Status Rejected.
        /// </summary>
        Rejected = 1003
    }
}
