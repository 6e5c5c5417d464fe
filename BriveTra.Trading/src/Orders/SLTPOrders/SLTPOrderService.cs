/*
 * Calls the server's SL/TP order endpoints for the account in the current session and mirrors the
 * orders they return in a local SLTPOrderRepository. Each async call catches any exception and
 * turns it, like a null reply, into an ApiResponse with Success false and a message, so callers
 * check the flag instead of catching. Create, update and delete first look up the cached position
 * or order and, when one is found, ask TradabilityGuard whether its symbol may be closed; a
 * refusal is returned without contacting the server. Successful fetches, creates and updates
 * upsert the returned order into the repository, while a delete leaves removal to the server's
 * delete event.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Trading.Orders.SLTPOrders;

public sealed class SLTPOrderService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;
    /// <summary>
    /// Read only by CreateOrderAsync, to find the position's symbol for its pre-flight check.
    /// </summary>
    private readonly IPositionRepository _positionRepository;
    /// <summary>
    /// Shared cache of SL/TP orders: written by the fetch, create and update calls here and read by
    /// GetSLTPOrderAsync, GetSLTPOrderByPositionId and the update and delete pre-flight checks.
    /// </summary>
    private readonly SLTPOrderRepository _repository;
    /// <summary>
    /// Passed to TradabilityGuard, which uses it to judge whether a symbol may be closed.
    /// </summary>
    private readonly ISymbolRepository _symbolRepository;

    public SLTPOrderService(IRestApiClient apiClient, SLTPOrderRepository repository, IPositionRepository positionRepository, ISymbolRepository symbolRepository)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        _logger = LogManager.Instance.GetLogger(nameof(SLTPOrderService));
    }

    /// <summary>
    /// Upserts each returned order into the cache; cached orders missing from the reply stay
    /// cached. The Data returned is the server's sequence, not the cache contents.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<SLTPOrder>>> GetAllSLTPOrdersAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching all SL/TP orders.");

            // The account id is read from the session singleton on every call, so each request
            // follows whichever account is current at that moment.
            var accountId = SessionContextManager.Instance.AccountId;
            var url = "/api/SLTPOrders/All";
            var request = new { AccountId = accountId };
            var orders = await _apiClient.PostAsync<object, IEnumerable<SLTPOrder>>(url, request, cancellationToken);
            // Only a null reply counts as failure; an empty sequence is a success with no orders
            // and leaves the cache unchanged.
            if (orders is not null)
            {
                foreach (var order in orders)
                {
                    _repository.AddOrUpdate(order);
                }

                _logger.Debug($"Fetched SL/TP orders from API.");
                return new ApiResponse<IEnumerable<SLTPOrder>>
                {
                    Success = true,
                    Data = orders
                };
            }

            _logger.Warning($"Failed to fetch SL/TP orders: empty response.");
            return new ApiResponse<IEnumerable<SLTPOrder>>
            {
                Success = false,
                Message = "Failed to fetch SL/TP orders",
            };
        }
        catch (Exception ex)
        {
            // Cancellation of the token also lands here, so an OperationCanceledException comes
            // back as a failed response rather than being thrown to the caller.
            _logger.Error($"Error fetching SL/TP orders.", ex);
            return new ApiResponse<IEnumerable<SLTPOrder>>
            {
                Success = false,
                Message = $"Error fetching SL/TP orders: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Cache first: a cached order is returned without contacting the server, so it reflects the
    /// last upsert. Only on a miss is the order posted for, and the reply is then cached.
    /// </summary>
    public async Task<ApiResponse<SLTPOrder>> GetSLTPOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching SL/TP order: {orderId}.");

            var cachedOrder = _repository.Get(orderId);
            if (cachedOrder is not null)
            {
                _logger.Debug($"Returned cached SL/TP order: {orderId}.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = true,
                    Data = cachedOrder
                };
            }

            var accountId = SessionContextManager.Instance.AccountId;
            var url = "/api/SLTPOrders/Order";
            var request = new GetSLTPOrderRequest
            {
                AccountId = accountId,
                Id = orderId
            };
            var order = await _apiClient.PostAsync<object, SLTPOrder>(url, request, cancellationToken);
            if (order is not null)
            {
                // Caching the reply means the next call for this id is answered locally.
                _repository.AddOrUpdate(order);
                _logger.Debug($"Fetched SL/TP order from API: {orderId}.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = true,
                    Data = order
                };
            }

            _logger.Warning($"Failed to fetch SL/TP order {orderId}: empty response.");
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = "Failed to fetch SL/TP order",
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching SL/TP order {orderId}.", ex);
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = $"Error fetching SL/TP order: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Reads only the cache and never the server. It returns the first order the repository yields
    /// for the position, or null when there is none, so with several orders on one position the one
    /// returned depends on the repository's enumeration order.
    /// </summary>
    public SLTPOrder? GetSLTPOrderByPositionId(TicketId positionId)
    {
        _logger.Debug($"Getting cached SL/TP order for position: {positionId}.");
        foreach (var order in _repository.GetByPositionId(positionId))
        {
            return order;
        }

        return null;
    }

    public async Task<ApiResponse<SLTPOrder>> CreateOrderAsync(TicketId positionId, double amount, double? stopLoss = null, double? takeProfit = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Local pre-flight: don't POST an order when the position's symbol
            // may not be closed; return the tradability error instead.
            var prePosition = _positionRepository.Get(positionId);
            // A position missing from the repository skips the check, and the server alone
            // decides.
            if (prePosition is not null)
            {
                var tradability = Trading.Symbols.TradabilityGuard.CheckClose(_symbolRepository, prePosition.SymbolId);
                if (!tradability.IsAllowed)
                {
                    _logger.Warning($"New SL/TP order rejected pre-flight for position {positionId}: {tradability.Reason}.");
                    return Trading.Symbols.TradabilityGuard.ToErrorResponse<SLTPOrder>(tradability, "New SL/TP order");
                }
            }

            _logger.Debug($"Creating SL/TP order for position: {positionId}.");

            var accountId = SessionContextManager.Instance.AccountId;
            var url = "/api/SLTPOrders/New";
            var request = new NewSLTPOrderRequest
            {
                AccountId = accountId,
                PositionId = positionId,
                Amount = amount,
                StopLoss = stopLoss,
                TakeProfit = takeProfit
            };
            // PostWithStatusAsync keeps the body for non-2xx responses,
            // so the server's error fields can be parsed.
            var result = await _apiClient.PostWithStatusAsync<object, SLTPOrder>(url, request, cancellationToken);
            // On a non-2xx status the raw body is parsed into a failed response carrying the
            // server's error code and message, which is returned as is; nothing is cached.
            if (!result.IsSuccessStatusCode)
            {
                var rejection = ServerErrorParser.ToErrorResponse<SLTPOrder>(result.RawContent, "New SL/TP order");
                _logger.Warning($"New SL/TP order rejected by server ({result.StatusCode}) for position {positionId}: {rejection.ErrorCode ?? "-"} — {rejection.Message}");
                return rejection;
            }

            // A 2xx reply without a body falls through to the empty-response failure below.
            var order = result.Data;
            if (order is not null)
            {
                _repository.AddOrUpdate(order);
                _logger.Debug($"Created SL/TP order: {order.Id}.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = true,
                    Data = order
                };
            }

            _logger.Warning($"Failed to create SL/TP order for position {positionId}: empty response.");
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = "Failed to create SL/TP order",
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error creating SL/TP order for position {positionId}.", ex);
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = $"Error creating SL/TP order: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// The pre-flight check runs only when the order is cached. Unlike creation, this call uses
    /// PutAsync and does not pass the reply through ServerErrorParser, so any rejection reaches the
    /// caller through the null branch or the catch instead.
    /// </summary>
    public async Task<ApiResponse<SLTPOrder>> UpdateOrderAsync(TicketId orderId, double amount, double? stopLoss = null, double? takeProfit = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Local pre-flight against the cached order's symbol.
            var preCached = _repository.Get(orderId);
            if (preCached is not null)
            {
                var tradability = Trading.Symbols.TradabilityGuard.CheckClose(_symbolRepository, preCached.SymbolId);
                if (!tradability.IsAllowed)
                {
                    _logger.Warning($"Update SL/TP order {orderId} rejected pre-flight: {tradability.Reason}.");
                    return Trading.Symbols.TradabilityGuard.ToErrorResponse<SLTPOrder>(tradability, "Update SL/TP order");
                }
            }

            _logger.Debug($"Updating SL/TP order: {orderId}.");

            var accountId = SessionContextManager.Instance.AccountId;
            var url = "/api/SLTPOrders/Update";
            var request = new UpdateSLTPOrderRequest
            {
                AccountId = accountId,
                Id = orderId,
                Amount = amount,
                StopLoss = stopLoss,
                TakeProfit = takeProfit
            };
            // Put replaces the resource, so the order the server returns, not the request's
            // values, is what goes into the cache.
            var order = await _apiClient.PutAsync<object, SLTPOrder>(url, request, cancellationToken);
            if (order is not null)
            {
                _repository.AddOrUpdate(order);
                _logger.Debug($"Updated SL/TP order: {orderId}.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = true,
                    Data = order
                };
            }

            _logger.Warning($"Failed to update SL/TP order {orderId}: empty response.");
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = "Failed to update SL/TP order",
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error updating SL/TP order {orderId}.", ex);
            return new ApiResponse<SLTPOrder>
            {
                Success = false,
                Message = $"Error updating SL/TP order: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Success requires the server to report at least one affected row; a reply of zero or less is
    /// reported as a failure.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Local pre-flight against the cached order's symbol.
            var preCached = _repository.Get(orderId);
            if (preCached is not null)
            {
                var tradability = Trading.Symbols.TradabilityGuard.CheckClose(_symbolRepository, preCached.SymbolId);
                if (!tradability.IsAllowed)
                {
                    _logger.Warning($"Delete SL/TP order {orderId} rejected pre-flight: {tradability.Reason}.");
                    // The refusal is built for a bool payload so that it matches this method's
                    // return type.
                    return Trading.Symbols.TradabilityGuard.ToErrorResponse<bool>(tradability, "Delete SL/TP order");
                }
            }

            _logger.Debug($"Deleting SL/TP order: {orderId}.");

            var accountId = SessionContextManager.Instance.AccountId;
            var url = "/api/SLTPOrders/Delete";
            var request = new DeleteSLTPOrderRequest
            {
                AccountId = accountId,
                Id = orderId
            };
            // The server replies with a row count rather than the deleted order.
            var rowsAffected = await _apiClient.DeleteAsync<long>(url, request, cancellationToken);

            // The cached entry leaves with the server's delete event, which announces the deletion
            // (SLTPOrderDeleted); removed here first, that event found nothing and went unannounced.
            if (rowsAffected > 0)
            {
                _logger.Debug($"Deleted SL/TP order: {orderId}.");
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }

            // For example, a reply of 0 ends here, and any cached entry for the id is left in
            // place.
            _logger.Warning($"Failed to delete SL/TP order {orderId}: no rows affected.");
            return new ApiResponse<bool>
            {
                Success = false,
                Message = "Failed to delete SL/TP order",
            };
        }
        catch (Exception ex)
        {
            // As in the other calls, cancellation and transport errors both return Success false
            // with the exception's message.
            _logger.Error($"Error deleting SL/TP order {orderId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error deleting SL/TP order: {ex.Message}",
            };
        }
    }
}
