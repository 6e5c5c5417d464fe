/*
 * Manages pending orders by calling the server's PendingOrders REST endpoints and mirroring each
 * order the server returns into a local PendingOrderRepository, which later reads use as a cache.
 * Create, update and delete first run a tradability check against the symbol repository, and they
 * return an error response without contacting the server when that check fails. Update and delete
 * can only run the check when the order is already cached. Every public async method catches
 * exceptions and turns them, like empty server replies, into an ApiResponse with Success false and
 * a message, so callers test Success rather than catching.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Orders.PendingOrders
{
    /// <summary>
    /// Provides high-level operations for managing pending orders via REST API and local repository.
    /// </summary>
    public sealed class PendingOrderService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;
        /// <summary>
        /// Shared cache of orders, filled by each successful fetch, create and update and trimmed
        /// by delete; GetOrderAsync and the update and delete checks read it before any API call.
        /// </summary>
        private readonly PendingOrderRepository _repository;
        private readonly ISymbolRepository _symbolRepository;

        public PendingOrderService(IRestApiClient apiClient, PendingOrderRepository repository, ISymbolRepository symbolRepository)
        {
            // Each dependency is checked once here, so the methods below use the fields without
            // null checks.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
            // The logger is taken from the process-wide LogManager rather than passed in.
            _logger = LogManager.Instance.GetLogger(nameof(PendingOrderService));
        }

        /// <summary>
        /// Maps a pending order type to its trading side (Buy or Sell).
        /// SellStop / SellLimit open a short position; every other type opens a long one.
        /// </summary>
        private static EnSideType ResolveSide(EnPendingType type) =>
            type is EnPendingType.SellStop or EnPendingType.SellLimit
                ? EnSideType.Sell
                : EnSideType.Buy;

        /// <summary>
        /// Fetches all pending orders for the specified account from API.
        /// </summary>
        /// <param name="accountId">Account identifier.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Operation result with collection of pending orders.</returns>
        public async Task<ApiResponse<IEnumerable<PendingOrder>>> GetAllOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Fetching all pending orders for account: {accountId}.");

                // The account id travels in a POST body; a null result is treated as failure,
                // while an empty collection counts as success and comes back as empty Data.
                var response = await _apiClient.PostAsync<object, IEnumerable<PendingOrder>>(
                    "/api/PendingOrders/All",
                    new
                    {
                        AccountId = accountId,
                    },
                    cancellationToken);

                if (response is not null)
                {
                    // Each returned order is upserted, so server data overwrites older cached
                    // copies; orders cached earlier but absent from this response stay in the
                    // repository.
                    foreach (var pendingOrder in response)
                    {
                        _repository.AddOrUpdate(pendingOrder);
                    }

                    _logger.Debug($"Fetched pending orders for account: {accountId}.");

                    return new ApiResponse<IEnumerable<PendingOrder>>
                    {
                        Success = true,
                        Data = response,
                    };
                }

                _logger.Warning($"Failed to fetch pending orders for account {accountId}: empty response.");

                return new ApiResponse<IEnumerable<PendingOrder>>
                {
                    Success = false,
                    Message = "Failed to fetch pending orders",
                };
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, because OperationCanceledException derives from
                // Exception, so it is reported as a failed response rather than rethrown; the same
                // holds for every method below.
                _logger.Error($"Error fetching pending orders for account {accountId}.", ex);

                return new ApiResponse<IEnumerable<PendingOrder>>
                {
                    Success = false,
                    Message = "Error fetching pending orders: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Fetches a specific pending order from API by identifier.
        /// </summary>
        /// <param name="orderId">Ticket identifier of the pending order.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Operation result with pending order data.</returns>
        public async Task<ApiResponse<PendingOrder>> GetOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Fetching pending order: {orderId}.");

                // A cache hit returns without touching the server, so the copy may be older than
                // the server's state; GetAllOrdersAsync or a successful update upserts a fresh
                // one.
                var cachedOrder = _repository.Get(orderId);
                if (cachedOrder is not null)
                {
                    _logger.Debug($"Returned cached pending order: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = cachedOrder,
                    };
                }

                var order = await _apiClient.PostAsync<object, PendingOrder>(
                    "/api/PendingOrders/Order",
                    new { OrderId = orderId },
                    cancellationToken);

                if (order is not null)
                {
                    // Caching the fetched order means the next call for this id is served from the
                    // repository.
                    _repository.AddOrUpdate(order);
                    _logger.Debug($"Fetched pending order from API: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = order,
                    };
                }

                _logger.Warning($"Failed to fetch pending order {orderId}: empty response.");

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to fetch pending order",
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching pending order {orderId}.", ex);

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Error fetching pending order: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Gets pending order from local repository without making API request.
        /// </summary>
        /// <param name="orderId">Ticket identifier of the pending order.</param>
        /// <returns>Cached pending order or null if not found.</returns>
        public PendingOrder GetCachedPendingOrder(TicketId orderId)
        {
            _logger.Debug($"Getting cached pending order: {orderId}.");

            // Returns whatever the repository holds for the id, null when it was never cached; no
            // request is sent.
            return _repository.Get(orderId);
        }

        /// <summary>
        /// Creates a new pending order via API and adds it to local cache on success.
        /// </summary>
        /// <param name="symbolId">Symbol identifier (e.g., EURUSD).</param>
        /// <param name="type">Type of the pending order.</param>
        /// <param name="amount">Order volume in lots.</param>
        /// <param name="price">Entry price.</param>
        /// <param name="stopLoss">Optional stop loss price.</param>
        /// <param name="takeProfit">Optional take profit price.</param>
        /// <param name="expirationDate">Optional expiration date.</param>
        /// <param name="comment">Optional comment.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Operation result with created pending order.</returns>
        public async Task<ApiResponse<PendingOrder>> CreateOrderAsync(
            SymbolId symbolId,
            EnPendingType type,
            double amount,
            double price,
            double? stopLoss = null,
            double? takeProfit = null,
            DateTime? expirationDate = null,
            string? comment = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The side comes from the order type, for example SellLimit gives Sell and any
                // type other than SellStop or SellLimit gives Buy; with the amount it lets the
                // guard check whether the symbol allows opening this volume on that side.
                var tradeSide = ResolveSide(type);
                var tradability = TradabilityGuard.CheckOpen(_symbolRepository, symbolId, amount, tradeSide);
                if (!tradability.IsAllowed)
                {
                    _logger.Warning($"New pending order rejected pre-flight for symbol {symbolId}: {tradability.Reason}.");

                    // A failed check returns before any request is built, so nothing is sent to
                    // the server or cached.
                    return TradabilityGuard.ToErrorResponse<PendingOrder>(tradability, "New pending order");
                }

                _logger.Debug($"Creating pending order for symbol {symbolId} with type {type}.");

                // The account comes from the active session rather than a parameter, so a session
                // must be established before calling.
                var accountId = SessionContextManager.Instance.AccountId;

                var request = new NewPendingOrderRequest
                {
                    AccountId = accountId,
                    Amount = amount,
                    SymbolId = symbolId,
                    Comment = comment,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit,
                    Price = price,
                    Type = type,
                };

                // This call keeps the HTTP status and the raw body, so a server rejection can be
                // parsed into an error code and message instead of only a missing result.
                var httpResult = await _apiClient.PostWithStatusAsync<object, PendingOrder>(
                    "/api/PendingOrders/New",
                    request,
                    cancellationToken);

                if (!httpResult.IsSuccessStatusCode)
                {
                    // The error response is built from the raw body; ErrorCode may be null, which
                    // the log shows as a dash.
                    var apiError = ServerErrorParser.ToErrorResponse<PendingOrder>(httpResult.RawContent, "New pending order");
                    _logger.Warning($"New pending order rejected by server ({httpResult.StatusCode}) for symbol {symbolId}: {apiError.ErrorCode ?? "-"} — {apiError.Message}");

                    return apiError;
                }

                var pendingOrder = httpResult.Data;
                // A success status with no order in the body still counts as failure, and nothing
                // is cached.
                if (pendingOrder is not null)
                {
                    _repository.AddOrUpdate(pendingOrder);
                    _logger.Debug($"Created pending order: {pendingOrder.Id}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = pendingOrder,
                    };
                }

                _logger.Warning($"Failed to create pending order for symbol {symbolId}: empty response.");

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to create pending order",
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error creating pending order for symbol {symbolId}.", ex);

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Error creating pending order: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Updates an existing pending order via API and synchronizes local cache.
        /// </summary>
        /// <param name="orderId">Ticket identifier of the pending order.</param>
        /// <param name="price">Updated entry price.</param>
        /// <param name="amount">Updated order volume.</param>
        /// <param name="stopLoss">Optional updated stop loss.</param>
        /// <param name="takeProfit">Optional updated take profit.</param>
        /// <param name="comment">Optional comment.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Operation result with updated pending order.</returns>
        public async Task<ApiResponse<PendingOrder>> UpdateOrderAsync(
            TicketId orderId,
            double price,
            double amount,
            double? stopLoss = null,
            double? takeProfit = null,
            string comment = "",
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The check needs the cached order's symbol and type; when the order is not cached
                // the check is skipped and the request goes straight to the server.
                var existing = _repository.Get(orderId);
                if (existing is not null)
                {
                    var tradeSide = ResolveSide(existing.Type);
                    // The side is taken from the cached order's type because the update request
                    // carries no type, and amount is the new volume, so the guard judges the order
                    // as it would be after the change.
                    var tradability = TradabilityGuard.CheckOpen(_symbolRepository, existing.SymbolId, amount, tradeSide);
                    if (!tradability.IsAllowed)
                    {
                        _logger.Warning($"Update pending order {orderId} rejected pre-flight: {tradability.Reason}.");

                        return TradabilityGuard.ToErrorResponse<PendingOrder>(tradability, "Update pending order");
                    }
                }

                _logger.Debug($"Updating pending order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                // The request is built from the parameters alone and is not merged with the cached
                // order's current stop loss, take profit or comment.
                var request = new UpdatePendingOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId,
                    Price = price,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit,
                    Comment = comment,
                };

                // The plain PutAsync result is used here, so no HTTP status or server error body
                // is parsed; a null result yields the generic failure message below.
                var pendingOrder = await _apiClient.PutAsync<object, PendingOrder>(
                    "/api/PendingOrders/Update",
                    request,
                    cancellationToken);

                if (pendingOrder is not null)
                {
                    // The order the server returns replaces the cached one, so the cache holds
                    // what the server reports after the update rather than the requested values.
                    _repository.AddOrUpdate(pendingOrder);
                    _logger.Debug($"Updated pending order: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = pendingOrder,
                    };
                }

                _logger.Warning($"Failed to update pending order {orderId}: empty response.");

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to update pending order",
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error updating pending order {orderId}.", ex);

                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Error updating pending order: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Deletes a pending order via API and removes it from local cache on success.
        /// </summary>
        /// <param name="orderId">Ticket identifier of the pending order.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Operation result indicating success or failure.</returns>
        public async Task<ApiResponse<bool>> DeleteOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                var existing = _repository.Get(orderId);
                if (existing is not null)
                {
                    // Removing an order only needs the symbol to allow closing, so CheckClose
                    // takes no volume or side; as with update, an uncached order skips the check.
                    var tradability = TradabilityGuard.CheckClose(_symbolRepository, existing.SymbolId);
                    if (!tradability.IsAllowed)
                    {
                        _logger.Warning($"Delete pending order {orderId} rejected pre-flight: {tradability.Reason}.");

                        return TradabilityGuard.ToErrorResponse<bool>(tradability, "Delete pending order");
                    }
                }

                _logger.Debug($"Deleting pending order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                var request = new DeletePendingOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId,
                };

                // The server answers with a nullable ticket number; any non-null value counts as
                // success, whatever number it holds, and null counts as failure.
                var deletedId = await _apiClient.DeleteAsync<ulong?>(
                    "/api/PendingOrders/Delete",
                    request,
                    cancellationToken);

                if (deletedId.HasValue)
                {
                    // The cached entry is dropped under the requested id and only after the server
                    // confirms, so a failed delete leaves the order in the cache.
                    _repository.Remove(orderId);
                    _logger.Debug($"Deleted pending order: {orderId}.");

                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true,
                    };
                }

                _logger.Warning($"Failed to delete pending order {orderId}: empty response.");

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to delete pending order",
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error deleting pending order {orderId}.", ex);

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Error deleting pending order: " + ex.Message,
                };
            }
        }
    }
}
