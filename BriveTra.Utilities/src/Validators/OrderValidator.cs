using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Utilities.Validators {
    /// <summary>
    /// Provides validation methods for trading orders and related parameters.
    /// </summary>
    public static class OrderValidator {
        /// <summary>
        /// Validates a market order.
        /// </summary>
        /// <param name="order">Market order to validate.</param>
        /// <param name="symbolParameters">Symbol parameters used for volume checks.</param>
        /// <exception cref="OrderException">Thrown when validation fails.</exception>
        public static void ValidateMarketOrder(MarketOrder order, SymbolParameters symbolParameters) {
            // Rejected before any member is read, since every later check dereferences the order.
            if (order == null) {
                throw new OrderException("Order cannot be null");
            }

            // Checks run in this order and stop at the first failure, so the caller sees only the
            // earliest problem: account, symbol, amount, then price.
            ValidateAccountId(order.AccountId);
            ValidateSymbolId(order.SymbolId);
            ValidateAmount(order.Amount, symbolParameters);
            ValidatePrice(order.Price);

            // With null symbol parameters no minimum or maximum is enforced; only the
            // positive-amount and positive-price rules apply.
            if (symbolParameters != null) {
                ValidateVolumeLimits(order.Amount, symbolParameters);
            }
        }

        /// <summary>
        /// Validates a pending order.
        /// </summary>
        /// <param name="side">Order side.</param>
        /// <param name="amount">Order volume.</param>
        /// <param name="price">Pending order price.</param>
        /// <param name="currentPrice">Current market price.</param>
        /// <param name="orderType">Pending order type.</param>
        /// <param name="symbolParameters">Symbol parameters used for volume checks.</param>
        /// <exception cref="OrderException">Thrown when validation fails.</exception>
        public static void ValidatePendingOrder(
            EnSideType side,
            double amount,
            double price,
            double currentPrice,
            EnOrderType orderType,
            SymbolParameters symbolParameters)
        {
            // Volume and both prices are checked on their own before the relative price check, so
            // a zero or negative current price is reported as such rather than as a misplaced
            // pending price.
            ValidateAmount(amount, symbolParameters);
            ValidatePrice(price);
            ValidatePrice(currentPrice);

            if (symbolParameters != null) {
                ValidateVolumeLimits(amount, symbolParameters);
            }

            ValidatePendingOrderPrice(price, currentPrice, side, orderType);
        }

        /// <summary>
        /// Validates stop loss and take profit values for an order.
        /// </summary>
        /// <param name="stopLoss">Optional stop loss price.</param>
        /// <param name="takeProfit">Optional take profit price.</param>
        /// <param name="openPrice">Reference opening price.</param>
        /// <param name="side">Order side.</param>
        /// <exception cref="OrderException">Thrown when validation fails.</exception>
        public static void ValidateSLTPOrder(
            double? stopLoss,
            double? takeProfit,
            double openPrice,
            EnSideType side)
        {
            // The open price is checked even when neither stop loss nor take profit is given.
            ValidatePrice(openPrice);

            // A missing stop loss or take profit is skipped; a present one must be positive and on
            // the correct side of the open price.
            if (stopLoss.HasValue) {
                ValidateStopLoss(stopLoss.Value, openPrice, side);
            }

            if (takeProfit.HasValue) {
                ValidateTakeProfit(takeProfit.Value, openPrice, side);
            }
        }

        /// <summary>
        /// Validates an order modification request.
        /// </summary>
        /// <param name="orderId">Existing order identifier.</param>
        /// <param name="newPrice">Optional updated price.</param>
        /// <param name="newStopLoss">Optional updated stop loss.</param>
        /// <param name="newTakeProfit">Optional updated take profit.</param>
        /// <exception cref="OrderException">Thrown when validation fails.</exception>
        public static void ValidateOrderModification(
            long orderId,
            double? newPrice,
            double? newStopLoss,
            double? newTakeProfit)
        {
            // Identifiers must be strictly positive; zero and negatives are rejected.
            if (orderId <= 0) {
                throw new OrderException("Invalid order ID");
            }

            if (newPrice.HasValue) {
                ValidatePrice(newPrice.Value);
            }

            // Only positivity is checked here: no open price or side is passed, so placement of
            // the new stop loss and take profit is not checked.
            if (newStopLoss.HasValue) {
                ValidatePrice(newStopLoss.Value);
            }

            if (newTakeProfit.HasValue) {
                ValidatePrice(newTakeProfit.Value);
            }

            // A request that changes nothing, with all three values null, is rejected.
            if (!newPrice.HasValue && !newStopLoss.HasValue && !newTakeProfit.HasValue) {
                throw new OrderException("At least one parameter must be modified");
            }
        }

        /// <summary>
        /// Validates an order close request.
        /// </summary>
        /// <param name="orderId">Existing order identifier.</param>
        /// <param name="closePrice">Close price.</param>
        /// <exception cref="OrderException">Thrown when validation fails.</exception>
        public static void ValidateOrderClose(long orderId, double closePrice) {
            if (orderId <= 0) {
                throw new OrderException("Invalid order ID");
            }

            ValidatePrice(closePrice);
        }

        /// <summary>
        /// Validates an account identifier.
        /// </summary>
        /// <param name="accountId">Account identifier value object.</param>
        /// <exception cref="OrderException">Thrown when account ID is invalid.</exception>
        public static void ValidateAccountId(AccountId accountId) {
            // Only a zero Value is rejected here.
            if (accountId.Value == 0) {
                throw new OrderException("Invalid account ID");
            }
        }

        /// <summary>
        /// Validates a symbol identifier.
        /// </summary>
        /// <param name="symbolId">Symbol identifier value object.</param>
        /// <exception cref="OrderException">Thrown when symbol ID is invalid.</exception>
        public static void ValidateSymbolId(SymbolId symbolId) {
            if (!symbolId.IsValid) {
                throw new OrderException("Invalid symbol ID");
            }
        }

        /// <summary>
        /// Validates an order volume.
        /// </summary>
        /// <param name="amount">Order volume.</param>
        /// <param name="symbolParameters">Optional symbol parameters for range validation.</param>
        /// <exception cref="OrderException">Thrown when volume validation fails.</exception>
        public static void ValidateAmount(double amount, SymbolParameters symbolParameters = null) {
            if (amount <= 0) {
                throw new OrderException("Amount must be greater than zero");
            }

            if (symbolParameters != null) {
                ValidateVolumeLimits(amount, symbolParameters);
            }
        }

        /// <summary>
        /// Validates a price value.
        /// </summary>
        /// <param name="price">Price to validate.</param>
        /// <exception cref="OrderException">Thrown when price is invalid.</exception>
        public static void ValidatePrice(double price) {
            if (price <= 0) {
                throw new OrderException("Price must be greater than zero");
            }
        }

        /// <summary>
        /// Validates volume against symbol minimum and maximum limits.
        /// </summary>
        /// <param name="volume">Volume to validate.</param>
        /// <param name="symbolParameters">Symbol parameters containing volume limits.</param>
        /// <exception cref="OrderException">Thrown when volume is outside allowed limits.</exception>
        public static void ValidateVolumeLimits(double volume, SymbolParameters symbolParameters) {
            // Both limits are inclusive. With a minimum of 0.01 and a maximum of 100, volumes 0.01
            // and 100 pass while 0.009 fails. The parameters are read without a null check, so
            // callers must pass a non-null instance.
            if (volume < symbolParameters.MinimumAmountPerDeal) {
                throw new OrderException($"Volume {volume} is below minimum allowed volume {symbolParameters.MinimumAmountPerDeal}");
            }

            if (volume > symbolParameters.MaximumAmountPerDeal) {
                throw new OrderException($"Volume {volume} exceeds maximum allowed volume {symbolParameters.MaximumAmountPerDeal}");
            }
        }

        /// <summary>
        /// Validates a pending order price against current market price.
        /// </summary>
        /// <param name="price">Pending order price.</param>
        /// <param name="currentPrice">Current market price.</param>
        /// <param name="side">Order side.</param>
        /// <param name="orderType">Pending order type.</param>
        /// <exception cref="OrderException">Thrown when pending price is invalid.</exception>
        public static void ValidatePendingOrderPrice(
            double price,
            double currentPrice,
            EnSideType side,
            EnOrderType orderType)
        {
            // Each case constrains only the side it names. Any other side passes, and so does any
            // type not listed, such as Market or StopLimit. Comparisons are strict, so a price
            // equal to the current price fails. Example: a Buy-side BuyStop at 1.1050 with
            // current 1.1000 passes; at 1.0990 it fails.
            var isValid = orderType switch {
                EnOrderType.BuyStop => side == EnSideType.Buy ? price > currentPrice : true,
                EnOrderType.SellStop => side == EnSideType.Sell ? price < currentPrice : true,
                EnOrderType.BuyLimit => side == EnSideType.Buy ? price < currentPrice : true,
                EnOrderType.SellLimit => side == EnSideType.Sell ? price > currentPrice : true,
                EnOrderType.Limit => side == EnSideType.Buy ? price < currentPrice : true,
                EnOrderType.Stop => side == EnSideType.Buy ? price > currentPrice : true,
                _ => true
            };

            if (!isValid) {
                throw new OrderException($"Invalid price {price} for {orderType} order. Current price: {currentPrice}");
            }
        }

        /// <summary>
        /// Validates stop loss placement relative to open price and order side.
        /// </summary>
        /// <param name="stopLoss">Stop loss price.</param>
        /// <param name="openPrice">Reference open price.</param>
        /// <param name="side">Order side.</param>
        /// <exception cref="OrderException">Thrown when stop loss is invalid.</exception>
        public static void ValidateStopLoss(double stopLoss, double openPrice, EnSideType side) {
            // Placement is strict: for a buy opened at 1.2000, a stop loss of 1.1950 passes and
            // 1.2000 fails.
            ValidatePrice(stopLoss);

            // Any side other than Buy is held to the sell rule.
            if (side == EnSideType.Buy) {
                if (stopLoss >= openPrice) {
                    throw new OrderException($"Stop loss {stopLoss} must be below open price {openPrice} for buy orders");
                }
            } else {
                if (stopLoss <= openPrice) {
                    throw new OrderException($"Stop loss {stopLoss} must be above open price {openPrice} for sell orders");
                }
            }
        }

        /// <summary>
        /// Validates take profit placement relative to open price and order side.
        /// </summary>
        /// <param name="takeProfit">Take profit price.</param>
        /// <param name="openPrice">Reference open price.</param>
        /// <param name="side">Order side.</param>
        /// <exception cref="OrderException">Thrown when take profit is invalid.</exception>
        public static void ValidateTakeProfit(double takeProfit, double openPrice, EnSideType side) {
            // Mirror of the stop-loss rule: a buy needs take profit strictly above the open price,
            // any other side strictly below.
            ValidatePrice(takeProfit);

            if (side == EnSideType.Buy) {
                if (takeProfit <= openPrice) {
                    throw new OrderException($"Take profit {takeProfit} must be above open price {openPrice} for buy orders");
                }
            } else {
                if (takeProfit >= openPrice) {
                    throw new OrderException($"Take profit {takeProfit} must be below open price {openPrice} for sell orders");
                }
            }
        }

        /// <summary>
        /// Attempts to validate a market order and returns the validation result message.
        /// </summary>
        public static bool TryValidateMarketOrder(MarketOrder order, SymbolParameters symbolParameters, out string Message) {
            // Only OrderException becomes a false result with its message; any other exception
            // propagates. Each failure is also logged as a warning, and Message is null on
            // success.
            try {
                ValidateMarketOrder(order, symbolParameters);
                Message = null;
                return true;
            } catch (OrderException ex) {
                LogManager.Instance.Warning("OrderValidator", "Market order validation failed.", ex);
                Message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Attempts to validate a pending order and returns the validation result message.
        /// </summary>
        public static bool TryValidatePendingOrder(
            EnSideType side,
            double amount,
            double price,
            double currentPrice,
            EnOrderType orderType,
            SymbolParameters symbolParameters,
            out string Message)
        {
            // Same contract as TryValidateMarketOrder: validation failures become false plus the
            // message, and anything else propagates.
            try {
                ValidatePendingOrder(side, amount, price, currentPrice, orderType, symbolParameters);
                Message = null;
                return true;
            } catch (OrderException ex) {
                LogManager.Instance.Warning("OrderValidator", "Pending order validation failed.", ex);
                Message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks whether an integer side value is valid.
        /// </summary>
        /// <param name="side">Side value to check.</param>
        /// <returns><see langword="true"/> when value is valid.</returns>
        public static bool IsValidOrderSide(int side) {
            // Accepts exactly the Buy and Sell values, compared by their underlying integers.
            return side == (int)EnSideType.Buy || side == (int)EnSideType.Sell;
        }

        /// <summary>
        /// Checks whether an integer order type value is valid.
        /// </summary>
        /// <param name="orderType">Order type value to check.</param>
        /// <returns><see langword="true"/> when value is defined.</returns>
        public static bool IsValidOrderType(int orderType) {
            // Enum.IsDefined needs a value of the enum's underlying type, so passing an int works
            // only while EnOrderType is int-based.
            return Enum.IsDefined(typeof(EnOrderType), orderType);
        }

        /// <summary>
        /// Checks whether an integer order action value is valid.
        /// </summary>
        /// <param name="orderAction">Order action value to check.</param>
        /// <returns><see langword="true"/> when value is defined.</returns>
        public static bool IsValidOrderAction(int orderAction) {
            return Enum.IsDefined(typeof(EnOrderAction), orderAction);
        }

        /// <summary>
        /// Determines whether the specified order type represents a market order.
        /// </summary>
        /// <param name="orderType">Order type to evaluate.</param>
        /// <returns><see langword="true"/> when order type is <see cref="EnOrderType.Market"/>.</returns>
        public static bool IsMarketOrder(EnOrderType orderType) {
            return orderType == EnOrderType.Market;
        }

        /// <summary>
        /// Determines whether the specified order type represents a pending order.
        /// </summary>
        /// <param name="orderType">Order type to evaluate.</param>
        /// <returns><see langword="true"/> when order type is pending.</returns>
        public static bool IsPendingOrder(EnOrderType orderType) {
            // Market is excluded. StopLimit counts as pending here but is neither a limit nor a
            // stop type in the two checks below.
            return orderType == EnOrderType.SellStop ||
                   orderType == EnOrderType.SellLimit ||
                   orderType == EnOrderType.Limit ||
                   orderType == EnOrderType.Stop ||
                   orderType == EnOrderType.StopLimit ||
                   orderType == EnOrderType.BuyLimit ||
                   orderType == EnOrderType.BuyStop;
        }

        /// <summary>
        /// Determines whether the specified order type represents a limit order.
        /// </summary>
        /// <param name="orderType">Order type to evaluate.</param>
        /// <returns><see langword="true"/> when order type is a limit type.</returns>
        public static bool IsLimitOrder(EnOrderType orderType) {
            return orderType == EnOrderType.BuyLimit ||
                   orderType == EnOrderType.SellLimit ||
                   orderType == EnOrderType.Limit;
        }

        /// <summary>
        /// Determines whether the specified order type represents a stop order.
        /// </summary>
        /// <param name="orderType">Order type to evaluate.</param>
        /// <returns><see langword="true"/> when order type is a stop type.</returns>
        public static bool IsStopOrder(EnOrderType orderType) {
            return orderType == EnOrderType.BuyStop ||
                   orderType == EnOrderType.SellStop ||
                   orderType == EnOrderType.Stop;
        }
    }
}
