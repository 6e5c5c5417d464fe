/*
 * Answers position queries and commands by pairing an IPositionRepository cache with REST calls
 * made through IRestApiClient. Reads look in the cache first and go to the API only when the cache
 * has nothing for the request. Positions fetched in bulk are enriched by ApplyPositionDefaults
 * with symbol digits and margin, then written back into the repository. Close and SL/TP commands
 * run a TradabilityGuard pre-flight when the position is cached, post to the server, and change
 * the cache only when the reply is non-null. Each API-facing method catches exceptions and turns
 * them into a failed ApiResponse instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Trading;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Service for managing positions
/// </summary>
public sealed class PositionService : IPositionService
{
    private readonly IRestApiClient _apiClient;
    private readonly PositionCalculator _calculator;
    private readonly FileLogger _logger;
    /// <summary>
    /// The shared position cache. The WebSocket update path and this service both read and write
    /// it, so entries can change between a read here and the end of an awaited call.
    /// </summary>
    private readonly IPositionRepository _repository;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly ISymbolRepository _symbolRepository;

    public PositionService(
        IRestApiClient apiClient,
        IPositionRepository repository,
        PositionCalculator calculator,
        ISymbolRepository symbolRepository)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        // The parameters cache and logger come from process-wide instances, not from the
        // constructor, so only the four constructor arguments are null-checked.
        _symbolParametersCache = SymbolParametersCache.Instance;
        _logger = LogManager.Instance.GetLogger(nameof(PositionService));
    }

    /// <summary>
    /// A non-empty cache for the account is treated as complete, so the API is called only when no
    /// cached position matches the account id.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<Position>>> GetAllPositionsAsync(AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching all positions for account: {accountId}.");
            
            // First try to get from cache
            var cachedPositions = _repository.GetByAccountId(accountId);
            // Only emptiness matters here, so the scan stops at the first element instead of
            // counting.
            var hasCachedPositions = false;
            foreach (var pos in cachedPositions)
            {
                hasCachedPositions = true;
                break;
            }
            
            // If the cache holds positions, return them
            if (hasCachedPositions)
            {
                _logger.Debug($"Returned cached positions for account: {accountId}.");
                
                // Ensure all positions have current prices and calculated values
                ApplyPositionDefaults(cachedPositions);
                
                // Data is the same enumerable that ApplyPositionDefaults just changed, so the
                // caller gets the positions with digits and margin freshly recalculated from the
                // current symbol parameters.
                return new ApiResponse<IEnumerable<Position>>
                {
                    Success = true,
                    Data = cachedPositions
                };
            }

            // Cache is empty, fetch from API
            return await FetchPositionsFromApiAsync(accountId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching positions for account {accountId}.", ex);
            return new ApiResponse<IEnumerable<Position>>
            {
                Success = false,
                Message = $"Error fetching positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unlike GetAllPositionsAsync, neither the cached nor the fetched position is passed through
    /// ApplyPositionDefaults here.
    /// </summary>
    public async Task<ApiResponse<Position>> GetPositionAsync(TicketId positionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching position: {positionId}.");
            var cachedPosition = _repository.Get(positionId);
            if (cachedPosition != null)
            {
                _logger.Debug($"Returned cached position: {positionId}.");
                return new ApiResponse<Position>
                {
                    Success = true,
                    Data = cachedPosition
                };
            }

            var position = await _apiClient.PostAsync<object, Position>(
                "/api/Positions/Position",
                new { PositionId = positionId },
                cancellationToken);

            if (position != null)
            {
                // Overwrites any entry with the same ticket, so a later GetPositionAsync for this
                // id is answered from the cache.
                _repository.AddOrUpdate(position);
                _logger.Debug($"Fetched position from API: {positionId}.");
                return new ApiResponse<Position>
                {
                    Success = true,
                    Data = position
                };
            }

            _logger.Warning($"Failed to fetch position {positionId}: empty response.");
            return new ApiResponse<Position>
            {
                Success = false,
                Message = "Failed to fetch position"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching position {positionId}.", ex);
            return new ApiResponse<Position>
            {
                Success = false,
                Message = $"Error fetching position: {ex.Message}"
            };
        }
    }

    public async Task<ApiResponse<bool>> ClosePositionAsync(TicketId positionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Pre-flight: if we already know this position, check its symbol's
            // trading-session/calendar schedule before attempting the close.
            // When the position isn't cached this check is skipped and the
            // call goes straight to the API.
            var cachedPosition = _repository.Get(positionId);
            if (cachedPosition != null)
            {
                var guard = TradabilityGuard.CheckClose(_symbolRepository, cachedPosition.SymbolId);
                if (!guard.IsAllowed)
                {
                    _logger.Warning($"Close position {positionId} rejected pre-flight: {guard.Reason}.");
                    // The guard's rejection is returned as it is and no request reaches the
                    // server.
                    return TradabilityGuard.ToErrorResponse<bool>(guard, "Close position");
                }
            }

            // For an uncached position the request below carries a default AccountId and an Amount
            // of 0, because only the cached entry supplies those values.
            _logger.Debug($"Closing position: {positionId}.");
            // The same call and body as MarketOrderService.CloseOrderAsync: the whole cached
            // amount of the position is closed, and the server answers with the closed order.
            var result = await _apiClient.PostAsync<object, CloseMarketOrder>(
                "/api/MarketOrders/Close",
                new CloseMarketOrderRequest
                {
                    AccountId = cachedPosition?.AccountId ?? default,
                    Amount = cachedPosition?.Amount ?? 0,
                    PositionId = positionId
                },
                cancellationToken);
            // The cached entry is removed only after the server returns the closed order; an
            // empty answer or a failed call leaves it cached.
            if (result != null)
            {
                // The returned flag is ignored, so a position already removed elsewhere, for
                // example by a WebSocket close event during the await, still counts as closed.
                _repository.Remove(positionId);
                _logger.Debug($"Closed position: {positionId}.");

                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }

            _logger.Warning($"Failed to close position {positionId}: empty response.");
            return new ApiResponse<bool>
            {
                Success = false,
                Message = "Failed to close position"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing position {positionId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing position: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Only positions already in the cache are considered; a position the server holds but the
    /// cache does not is never closed by this method.
    /// </summary>
    public async Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing positions for account {accountId} and symbol {symbolId}.");
            var positions = _repository.GetByAccountId(accountId);
            var allClosed = true;
            // Positions are closed one at a time, awaiting each close, and a failure does not stop
            // the loop. For example, with three matching positions where the second is rejected,
            // the first and third are closed and the call returns Success false.
            foreach (var position in positions)
            {
                if (position.SymbolId == symbolId)
                {
                    // Each close result is checked, so a close that fails or is rejected by the
                    // guard makes the whole call report failure.
                    var closeResult = await ClosePositionAsync(position.Id, cancellationToken);
                    if (!closeResult.Success)
                    {
                        allClosed = false;
                    }
                }
            }

            if (!allClosed)
            {
                _logger.Warning($"Failed to close one or more positions for account {accountId} and symbol {symbolId}.");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Data = false,
                    Message = "Failed to close one or more positions"
                };
            }

            // Also reached when no cached position matched the symbol, so an empty match counts as
            // success.
            return new ApiResponse<bool>
            {
                Success = true,
                Data = true
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing positions for account {accountId} and symbol {symbolId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing positions: {ex.Message}"
            };
        }
    }

    public async Task<ApiResponse<bool>> CloseAllPositionsAsync(AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing all positions for account: {accountId}.");
            // This batch call has no tradability pre-flight. The server's bool reply is the only
            // success signal.
            var result = await _apiClient.PostAsync<object, bool>(
                "/api/Batch/CloseAllMarketOrders",
                new { AccountId = accountId },
                cancellationToken);
            if (result)
            {
                // Clear empties the whole repository, not just this account's positions, so any
                // cached positions of other accounts are dropped too.
                _repository.Clear();
                _logger.Debug($"Closed all positions for account: {accountId}.");
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            // A false reply from the server is logged and reported the same way as an empty
            // response.
            _logger.Warning($"Failed to close all positions for account {accountId}: empty response.");
            return new ApiResponse<bool>
            {
                Success = false,
                Message = "Failed to close all positions"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing all positions for account {accountId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing all positions: {ex.Message}"
            };
        }
    }

    public async Task<ApiResponse<Position>> UpdatePositionSLTPAsync(TicketId positionId, double? stopLoss,
        double? takeProfit, CancellationToken cancellationToken = default)
    {
        try
        {
            // Pre-flight (same as ClosePositionAsync): check the symbol's
            // cached session/calendar schedule before calling the API. When
            // the position isn't cached this check is skipped.
            var cachedPosition = _repository.Get(positionId);
            if (cachedPosition != null)
            {
                // SL/TP changes use the same CheckClose rule as closing a position.
                var guard = TradabilityGuard.CheckClose(_symbolRepository, cachedPosition.SymbolId);
                if (!guard.IsAllowed)
                {
                    _logger.Warning($"Update position SL/TP {positionId} rejected pre-flight: {guard.Reason}.");
                    return TradabilityGuard.ToErrorResponse<Position>(guard, "Update position SL/TP");
                }
            }

            _logger.Debug($"Updating SL/TP for position: {positionId}.");
            // The server answers /api/SLTPOrders/New with the SL/TP order (as SLTPOrderService
            // reads it); its levels are copied onto the cached position.
            var order = await _apiClient.PostAsync<object, SLTPOrder>(
                "/api/SLTPOrders/New",
                new NewSLTPOrderRequest
                {
                    AccountId = cachedPosition?.AccountId ?? default,
                    PositionId = positionId,
                    Amount = cachedPosition?.Amount ?? 0,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit
                },
                cancellationToken);
            // A null order means failure. Otherwise the cached entry read before the call is used,
            // or failing that the repository is read again in case the position arrived during the
            // await. If neither exists, the server accepted the order but the method still reports
            // failure.
            var position = order == null ? null : cachedPosition ?? _repository.Get(positionId);
            if (position != null)
            {
                // The server's SL/TP values become the source of truth.
                position.StopLoss = order!.StopLoss;
                position.TakeProfit = order.TakeProfit;
                // Stored again so the repository holds the new levels even when the position was
                // taken from the second lookup.
                _repository.AddOrUpdate(position);
                _logger.Debug($"Updated SL/TP for position: {positionId}.");
                return new ApiResponse<Position>
                {
                    Success = true,
                    Data = position
                };
            }

            _logger.Warning($"Failed to update SL/TP for position {positionId}: empty response.");
            return new ApiResponse<Position>
            {
                Success = false,
                Message = "Failed to update position SL/TP"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error updating SL/TP for position {positionId}.", ex);
            return new ApiResponse<Position>
            {
                Success = false,
                Message = $"Error updating position SL/TP: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Always bypasses the cache, so callers can force a refresh even when cached positions exist.
    /// </summary>
    public Task<ApiResponse<IEnumerable<Position>>> GetAllPositionsFromApiAsync(AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return FetchPositionsFromApiAsync(accountId, cancellationToken);
    }
    
    /// <summary>
    /// Applies default values to positions: symbol digits and calculated margin
    /// </summary>
    private void ApplyPositionDefaults(IEnumerable<Position> positions)
    {
        foreach (var position in positions)
        {
            // Get symbol info
            var symbol = _symbolRepository.Get(position.SymbolId);
            // With no symbol, neither digits nor margin are set for this position, and the loop
            // moves on to the next one.
            if (symbol == null)
            {
                _logger.Warning($"Symbol not found for position {position.Id} with SymbolId {position.SymbolId}. Skipping position defaults.");
                continue;
            }

            // Set symbol digits
            position.SymbolDigits = symbol.Digits;
            
            // Get symbol parameters
            var symbolParams = _symbolParametersCache.Get(symbol.Id);
            // Here digits are already set, but the margin keeps whatever value it had before this
            // call.
            if (symbolParams == null)
            {
                _logger.Warning($"SymbolParameters not found for symbol {symbol.Name} (ID: {symbol.Id}) for position {position.Id}. This may happen due to network issues. Skipping margin calculation.");
                continue;
            }

            // Get reference symbol
            var refSymbol = _symbolRepository.Get(symbol.ReferenceSymbolId);
            // Reference parameters are looked up only when the reference symbol is known. Unlike
            // PositionUpdateHandler, margin is still calculated when the reference symbol is
            // missing, with null passed for both reference arguments.
            var refSymbolParams = refSymbol != null ? _symbolParametersCache.Get(symbol.ReferenceSymbolId) : null;
            
            // Calculate position margin
            _calculator.CalculatePositionMargin(
                position,
                symbol,
                symbolParams,
                refSymbol,
                refSymbolParams);
        }
    }

    private async Task<ApiResponse<IEnumerable<Position>>> FetchPositionsFromApiAsync(AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching positions from API for account: {accountId}.");
            // The server's reply is the only source of the returned data; the cache is not
            // consulted on this path.
            var positions = await _apiClient.PostAsync<object, IEnumerable<Position>>(
                "/api/Positions/All", 
                new { AccountId = accountId }, cancellationToken);
            if (positions != null)
            {
                // Apply defaults to fetched positions
                ApplyPositionDefaults(positions);
                
                // Update cache
                foreach (var position in positions)
                {
                    // Entries are only added or overwritten here. A cached position missing from
                    // this reply stays in the repository.
                    _repository.AddOrUpdate(position);
                }
                _logger.Debug($"Fetched positions from API for account: {accountId}.");

                return new ApiResponse<IEnumerable<Position>>
                {
                    Success = true,
                    Data = positions
                };
            }

            _logger.Warning($"Failed to fetch positions for account {accountId}: empty response.");
            return new ApiResponse<IEnumerable<Position>>
            {
                Success = false,
                Message = "Failed to fetch positions"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching positions from API for account {accountId}.", ex);
            return new ApiResponse<IEnumerable<Position>>
            {
                Success = false,
                Message = $"Error fetching positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Cache-only: no API call is made and no defaults are applied.
    /// </summary>
    public IEnumerable<Position> GetCachedPositions()
    {
        _logger.Debug("Fetching cached positions.");
        return _repository.GetAll();
    }

    /// <summary>
    /// Returns null when the ticket is not cached. It never falls back to the API, unlike
    /// GetPositionAsync.
    /// </summary>
    public Position? GetCachedPosition(TicketId positionId)
    {
        _logger.Debug($"Fetching cached position: {positionId}.");
        return _repository.Get(positionId);
    }

    public void CachePosition(Position position)
    {
        // A null position is ignored without an error.
        if (position == null) return;
        
        // Apply defaults before caching
        ApplyPositionDefaults(new[] { position });
        
        // Cached after enrichment, so readers see the digits and margin that ApplyPositionDefaults
        // could compute.
        _repository.AddOrUpdate(position);
    }
}
