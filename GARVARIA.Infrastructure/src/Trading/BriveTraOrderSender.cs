/*
 * Turns a domain Order into a BriveTra trade request and writes the outcome back onto the same
 * Order object, which it returns. Market orders are opened at once and marked filled at the
 * server's open price. Every other type becomes a pending order and is marked pending or rejected
 * from the response's success flag. Symbol names are resolved through the client's cached market
 * data.
 */
using GARVARIA.Application.Trading;
using GARVARIA.Domain.Models.Trading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Trading
{
    /// <summary>
    /// Order dispatcher talking to BriveTra: market orders for Market type, pending orders for limit/stop.
    /// </summary>
    public sealed class BriveTraOrderSender : IOrderSender
    {
        /// <summary>
        /// One client serves both the symbol lookup and the trading calls.
        /// </summary>
        private readonly BriveTraClient _client;

        public BriveTraOrderSender(BriveTraClient client)
        {
            _client = client;
        }

        public async Task<Order> SendAsync(Order order, CancellationToken ct = default)
        {
            // Any side other than Buy is sent as Sell.
            var side = order.Side == OrderSide.Buy ? EnSideType.Buy : EnSideType.Sell;
            // A name not in the cache yields a default SymbolId, which is sent as it is.
            var symbolId = ResolveSymbolId(_client, order.Symbol);

            if (order.Type == OrderType.Market)
            {
                // Volume is converted from decimal to double, and a null comment becomes an empty
                // string.
                var req = new BriveTra.Core.Models.Trading.Orders.NewMarketOrderRequest(side, (double)order.Volume, symbolId, order.Comment ?? "");
                var resp = await _client.Trading.OpenMarketOrderAsync(req, ct).ConfigureAwait(false);
                // Both a success flag and a non-null payload are needed to count the order as
                // filled.
                if (resp.Success && resp.Data is not null)
                {
                    order.Status = OrderStatus.Filled;
                    order.FilledVolume = order.Volume;
                    // A missing open price is recorded as 0.
                    order.AvgFillPrice = (decimal)(resp.Data.OpenPrice ?? 0);
                }
                else
                {
                    order.Status = OrderStatus.Rejected;
                }
                return order;
            }

            // The order's side chooses the buy or sell variant, so a BuyLimit order with a Sell
            // side is sent as SellLimit.
            var pendingType = order.Type switch
            {
                OrderType.BuyLimit => side == EnSideType.Buy ? EnPendingType.BuyLimit : EnPendingType.SellLimit,
                OrderType.BuyStop => side == EnSideType.Buy ? EnPendingType.BuyStop : EnPendingType.SellStop,
                // A stop-limit order is triggered at its stop price, as a stop order is.
                _ => side == EnSideType.Buy ? EnPendingType.BuyStop : EnPendingType.SellStop,
            };

            // A missing price is sent as 0, while stop loss and take profit stay null when absent,
            // and the comment is passed through even if null.
            var resp2 = await _client.Trading.CreatePendingOrderAsync(
                symbolId,
                pendingType,
                (double)order.Volume,
                (double)(order.Price ?? 0m),
                order.StopLoss.HasValue ? (double)order.StopLoss.Value : null,
                order.TakeProfit.HasValue ? (double)order.TakeProfit.Value : null,
                null,
                order.Comment,
                ct).ConfigureAwait(false);
            // A pending order gets no fill volume or fill price here.
            order.Status = resp2.Success ? OrderStatus.Pending : OrderStatus.Rejected;
            return order;
        }

        public async Task<bool> CancelAsync(Guid orderId, CancellationToken ct = default)
        {
            await Task.CompletedTask;
            return false;
        }

        public async Task<bool> ModifyAsync(Guid orderId, decimal? sl, decimal? tp, CancellationToken ct = default)
        {
            await Task.CompletedTask;
            return false;
        }

        internal static SymbolId ResolveSymbolId(BriveTraClient client, string name)
        {
            var sym = client.MarketData.GetCachedSymbolByName(name);
            // Returns the default SymbolId when the symbol is not in the client's cache.
            return sym?.Id ?? default;
        }
    }
}
