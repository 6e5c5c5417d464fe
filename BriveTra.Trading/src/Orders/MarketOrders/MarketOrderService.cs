/*
 * Sends market-order requests (open, close, close-by-hedge, accept, reject) to the REST API and
 * keeps the local position repository in step with what the server returns. Opening, and closing a
 * position that is held locally, first runs a tradability pre-flight against the symbol
 * repository, so a Close-Only or Disabled symbol is refused with a local error before any HTTP
 * call. The two close paths then apply each returned remaining amount to the repository: zero
 * removes the position, and any other value shrinks it to that amount. Every method catches all
 * exceptions and turns them into a failed ApiResponse, so callers check Success rather than
 * catching.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Orders.MarketOrders
{
    /// <summary>
    /// Market orders service
    /// </summary>
    public sealed class MarketOrderService
    {
        /// <summary>
        /// Used for every server call; create and close use the status-returning post so error
        /// bodies can be parsed, while close-by-hedge, accept and reject use the plain post.
        /// </summary>
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;
        /// <summary>
        /// Local position store; only close, close-by-hedge and reject write to it, and creating an
        /// order does not add a position here.
        /// </summary>
        private readonly IPositionRepository _repository;
        /// <summary>
        /// Read only through TradabilityGuard, to decide whether a symbol may be opened or closed.
        /// </summary>
        private readonly ISymbolRepository _symbolRepository;

        /// <summary>
        /// All three dependencies are required and checked here, so the methods never test them for
        /// null; the logger comes from the shared LogManager rather than being injected.
        /// </summary>
        public MarketOrderService(IRestApiClient apiClient, IPositionRepository repository, ISymbolRepository symbolRepository)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
            _logger = LogManager.Instance.GetLogger("MarketOrderService");
        }

        /// <summary>
        /// Create new market order
        /// </summary>
        public async Task<ApiResponse<NewMarketOrder>> CreateNewOrderAsync(NewMarketOrderRequest request, CancellationToken cancellationToken = default)
        {
            // The whole body, guard and HTTP call included, sits in the try, so any exception,
            // cancellation of the token included, becomes a failed response instead of
            // propagating.
            try
            {
                // A null request is answered with the INVALID_REQUEST code before anything is
                // logged or sent.
                if (request == null)
                {
                    return ApiResponse<NewMarketOrder>.ErrorResponse("Request is null.", "INVALID_REQUEST");
                }

                // Pre-flight: reject Close-Only / Disabled symbols before calling the server.
                var tradable = TradabilityGuard.CheckOpen(_symbolRepository, request.SymbolId, request.Amount, request.Side);

                // A refusal here returns without any HTTP call, and the guard builds the error
                // response, so its code and reason take the same form as on the close paths.
                if (!tradable.IsAllowed)
                {
                    _logger.Warning($"New market order rejected pre-flight for symbol {request.SymbolId}: {tradable.Reason}.");
                    return TradabilityGuard.ToErrorResponse<NewMarketOrder>(tradable, "New market order");
                }

                _logger.Debug($"Creating new market order for symbol: {request.SymbolId}.");

                // The status-returning post keeps the raw body, which is what lets a non-success
                // status be turned into a structured error carrying the server's code and message.
                var httpResult = await _apiClient.PostWithStatusAsync<object, NewMarketOrder>("/api/MarketOrders/New", request, cancellationToken);
                if (!httpResult.IsSuccessStatusCode)
                {
                    var errorResponse = ServerErrorParser.ToErrorResponse<NewMarketOrder>(httpResult.RawContent, "New market order");
                    _logger.Warning($"New market order rejected by server ({httpResult.StatusCode}) for symbol {request.SymbolId}: {errorResponse.ErrorCode ?? "-"} — {errorResponse.Message}");
                    return errorResponse;
                }

                // A success status with no deserialized body is still reported as a failure, since
                // there is no created order to hand back.
                var result = httpResult.Data;
                if (result != null)
                {
                    _logger.Debug($"Created market order: {result.Id}.");
                    return new ApiResponse<NewMarketOrder>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning($"Failed to create market order: empty response.");
                return new ApiResponse<NewMarketOrder>
                {
                    Success = false,
                    Message = "Failed to create market order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error creating market order for symbol: {request?.SymbolId}.", ex);
                return new ApiResponse<NewMarketOrder>
                {
                    Success = false,
                    Message = $"Error creating market order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Close market order.
        /// NOTE: a successful response with an empty body means the close request
        /// was accepted, not that the position is closed; the definitive result
        /// arrives later from the server. Local state is only updated when the
        /// response body carries the closed order.
        /// </summary>
        public async Task<ApiResponse<CloseMarketOrder>> CloseOrderAsync(CloseMarketOrderRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                if (request == null)
                {
                    return ApiResponse<CloseMarketOrder>.ErrorResponse("Request is null.", "INVALID_REQUEST");
                }

                // Pre-flight: reject close requests on IsCloseOnly / IsDisabled symbols
                // upfront with a deterministic code instead of waiting for the server
                // to reject.
                Position position = _repository.Get(request.PositionId);

                // When the position is not in the local repository there is no symbol to check, so
                // the pre-flight is skipped and the server alone decides.
                if (position != null)
                {
                    SymbolTradabilityResult tradable = TradabilityGuard.CheckClose(_symbolRepository, position.SymbolId);

                    if (!tradable.IsAllowed)
                    {
                        _logger.Warning($"Close market order rejected pre-flight for position {request.PositionId}: {tradable.Reason}.");
                        return TradabilityGuard.ToErrorResponse<CloseMarketOrder>(tradable, "Close market order");
                    }
                }

                _logger.Debug($"Closing market order position: {request.PositionId}.");

                ApiHttpResult<CloseMarketOrder> httpResult = await _apiClient.PostWithStatusAsync<object, CloseMarketOrder>("/api/MarketOrders/Close", request, cancellationToken);

                // A server rejection returns before any local change, so the repository keeps the
                // position exactly as it was.
                if (!httpResult.IsSuccessStatusCode)
                {
                    var errorResponse = ServerErrorParser.ToErrorResponse<CloseMarketOrder>(httpResult.RawContent, "Close market order");
                    _logger.Warning($"Close market order rejected by server ({httpResult.StatusCode}) for position {request.PositionId}: {errorResponse.ErrorCode ?? "-"} — {errorResponse.Message}");
                    return errorResponse;
                }

                var result = httpResult.Data;

                // Only a non-null body counts as a completed close; this branch is the only place
                // this method changes the repository.
                if (result != null)
                {
                    // The server returned the closed order inline: apply it locally, as
                    // CloseByHedgeAsync does. A partial close keeps the position with the
                    // remaining amount.
                    if (result.RemainingAmount == 0)
                    {
                        // A remaining amount of exactly zero means fully closed, so the position
                        // is dropped under the id taken from the request.
                        _repository.Remove(request.PositionId);
                    }
                    else if (_repository.Get(request.PositionId) is { } partialPosition)
                    {
                        // The position is fetched again rather than reusing the pre-flight copy,
                        // and if it is not held locally the partial result is not recorded; for
                        // example, a response with RemainingAmount 0.7 on a 1.0 position sets the
                        // local amount to 0.7.
                        partialPosition.Amount = result.RemainingAmount;
                        _repository.AddOrUpdate(partialPosition);
                    }

                    _logger.Debug($"Closed market order position: {request?.PositionId}.");

                    return new ApiResponse<CloseMarketOrder>
                    {
                        Success = true,
                        Data = result
                    };
                }

                // Empty body: the request was only accepted. Leave local state
                // untouched until the server confirms the close.
                _logger.Debug($"Close market order for position {request?.PositionId} acknowledged with empty body " +
                              "(awaiting WebSocket confirmation / re-quote accept).");

                // Success with null Data means accepted but still pending: callers must wait for
                // the server's later confirmation rather than assume the position is gone.
                return new ApiResponse<CloseMarketOrder>
                {
                    Success = true,
                    Data = null,
                    Message = "Close request accepted; awaiting server confirmation."
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing market order position {request?.PositionId}.", ex);
                return new ApiResponse<CloseMarketOrder>
                {
                    Success = false,
                    Message = $"Error closing market order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Close market orders by hedge.
        /// NOTE: the response lists the affected positions with their remaining
        /// amount. A remainder of 0 means the position fully closed and it is
        /// removed locally; otherwise the position was partially closed and its
        /// local amount is reduced to the remainder.
        /// </summary>
        public async Task<ApiResponse<List<CloseMarketOrder>>> CloseByHedgeAsync(CloseMarketOrdersByHedgeRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                if (request == null)
                {
                    return ApiResponse<List<CloseMarketOrder>>.ErrorResponse("Request is null.", "INVALID_REQUEST");
                }

                // Close-by-hedge involves a pair of positions. Pre-flight against
                // the first position found locally; if neither is loaded, fall
                // through and let the server decide.
                Position position = _repository.Get(request.FirstPositionId) ?? _repository.Get(request.SecondPositionId);

                // Only one symbol is checked, that of whichever position was found first; if
                // neither id is held locally there is no pre-flight at all.
                if (position != null)
                {
                    SymbolTradabilityResult tradable = TradabilityGuard.CheckClose(_symbolRepository, position.SymbolId);

                    if (!tradable.IsAllowed)
                    {
                        _logger.Warning($"Close-by-hedge rejected pre-flight for {request.FirstPositionId}/{request.SecondPositionId}: {tradable.Reason}.");
                        return TradabilityGuard.ToErrorResponse<List<CloseMarketOrder>>(tradable, "Close by hedge");
                    }
                }

                _logger.Debug($"Closing market orders by hedge for FirstPositionId: {request.FirstPositionId}.");

                // Unlike the single close, this uses the plain post, so no server error code is
                // parsed here; the outcome is a list, null, or an exception caught below.
                List<CloseMarketOrder> result = await _apiClient.PostAsync<object, List<CloseMarketOrder>>("/api/MarketOrders/CloseByHedge", request, cancellationToken);

                if (result != null)
                {
                    // Each entry is applied on its own, so one hedge call can remove one position
                    // and shrink the other; an empty list succeeds without touching the
                    // repository.
                    foreach (var closeOrder in result)
                    {
                        if (closeOrder.RemainingAmount == 0)
                        {
                            // PositionId is used when present, otherwise the entry's own Id is
                            // taken as the position key.
                            _repository.Remove(closeOrder.PositionId ?? closeOrder.Id);
                        }
                        else
                        {
                            // Partially closed server-side: apply the reduced amount
                            // instead of removing the position outright.
                            var partialPosition = _repository.Get(closeOrder.PositionId ?? closeOrder.Id);
                            // A partial remainder for a position not held locally is ignored.
                            if (partialPosition != null)
                            {
                                partialPosition.Amount = closeOrder.RemainingAmount;
                                _repository.AddOrUpdate(partialPosition);
                            }
                        }
                    }

                    _logger.Debug($"Closed market orders by hedge for position: {request?.FirstPositionId}.");

                    return new ApiResponse<List<CloseMarketOrder>>
                    {
                        Success = true,
                        Data = result
                    };
                }

                // A null list is treated as a failure, and nothing local has been changed by then.
                _logger.Warning($"Failed to close orders by hedge for position {request?.FirstPositionId}: empty response.");

                return new ApiResponse<List<CloseMarketOrder>>
                {
                    Success = false,
                    Message = "Failed to close orders by hedge"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing orders by hedge for position {request?.FirstPositionId}.", ex);
                return new ApiResponse<List<CloseMarketOrder>>
                {
                    Success = false,
                    Message = $"Error closing orders by hedge: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Accept market order
        /// </summary>
        public async Task<ApiResponse<bool>> AcceptOrderAsync(ulong orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Accepting market order: {orderId}.");

                // The id is wrapped in an anonymous object so the body carries an OrderId field;
                // accepting leaves the local repository unchanged either way.
                bool result = await _apiClient.PostAsync<object, bool>("/api/MarketOrders/Accept", new { OrderId = orderId }, cancellationToken);

                // A false result is reported as a failure with the same empty-response wording the
                // other methods use.
                if (result)
                {
                    _logger.Debug($"Accepted market order: {orderId}.");

                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to accept market order {orderId}: empty response.");

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to accept market order"
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with its details and its message is returned; Data stays
                // at its default of false.
                _logger.Error($"Error accepting market order {orderId}.", ex);

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error accepting market order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Reject market order
        /// </summary>
        public async Task<ApiResponse<bool>> RejectOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Rejecting market order: {orderId}.");

                // Like accept, the id travels as an OrderId field in an anonymous body, here typed
                // as a TicketId rather than a ulong.
                bool result = await _apiClient.PostAsync<object, bool>("/api/MarketOrders/Reject", new { OrderId = orderId }, cancellationToken);

                if (result)
                {
                    // Only a confirmed rejection removes the entry keyed by this id from the
                    // position repository; a false result leaves it in place.
                    _repository.Remove(orderId);

                    _logger.Debug($"Rejected market order: {orderId}.");

                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to reject market order {orderId}: empty response.");

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to reject market order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error rejecting market order {orderId}.", ex);

                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error rejecting market order: {ex.Message}"
                };
            }
        }
    }
}
