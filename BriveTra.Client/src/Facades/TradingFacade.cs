using System.Collections.Concurrent;
using System.Linq;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Enums;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Orders.MarketOrders;
using BriveTra.Trading.Orders.PendingOrders;
using BriveTra.Trading.Orders.SLTPOrders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Batch;

namespace BriveTra.Client.Facades;

public class TradingFacade
{
    //==================================================================================================================
    // FIELDS
    //==================================================================================================================

    private readonly BatchOrderService _batchService;
    private readonly MarketOrderService _marketOrderService;
    private readonly PendingOrderService _pendingOrderService;
    private readonly PositionService _positionService;
    private readonly SLTPOrderService _sltpOrderService;

    //------------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Per-position confirmation state for an in-flight
    /// <see cref="CloseMarketOrderAsync"/>. The waiter holds the TCS that
    /// represents *this call's* completion promise plus a per-call
    /// CancellationTokenSource whose timeout is extended by
    /// <see cref="ExtendAllCloseConfirmations"/>.
    /// </summary>
    private sealed class PendingCloseWaiter
    {
        public PendingCloseWaiter(
            TaskCompletionSource<bool> tcs,
            CancellationTokenSource cts)
        {
            Tcs = tcs;
            Cts = cts;
        }

        public TaskCompletionSource<bool> Tcs { get; }
        public CancellationTokenSource Cts { get; }
    }

    /// <summary>
    /// Per-position waiters registered while a
    /// <see cref="CloseMarketOrderAsync"/> call is in flight.
    /// <see cref="NotifyPositionClosed"/> completes a waiter when the
    /// position is reported closed, and
    /// <see cref="ExtendAllCloseConfirmations"/> resets the timeout of
    /// every outstanding waiter.
    /// </summary>
    private readonly ConcurrentDictionary<TicketId, PendingCloseWaiter> _pendingCloseConfirmations
        = new();

    //==================================================================================================================
    // INITIALIZATION
    //==================================================================================================================

    public TradingFacade(
        MarketOrderService marketOrderService,
        PendingOrderService pendingOrderService,
        SLTPOrderService sltpOrderService,
        PositionService positionService,
        BatchOrderService batchService)
    {
        _marketOrderService = marketOrderService ?? throw new ArgumentNullException(nameof(marketOrderService));
        _pendingOrderService = pendingOrderService ?? throw new ArgumentNullException(nameof(pendingOrderService));
        _sltpOrderService = sltpOrderService ?? throw new ArgumentNullException(nameof(sltpOrderService));
        _positionService = positionService ?? throw new ArgumentNullException(nameof(positionService));
        _batchService = batchService ?? throw new ArgumentNullException(nameof(batchService));
    }

    //==================================================================================================================
    // STATE MANAGEMENT - METHODS
    //==================================================================================================================

    private AccountId _accountId {get; set; }
    /// <summary>
    /// Every account-scoped call reads this value, so it must be set before trading. Until then the
    /// account id is the default value.
    /// </summary>
    public void SetAccountId(AccountId accountId) => _accountId = accountId;

    //------------------------------------------------------------------------------------------------------------------
    // Pending Orders
    //------------------------------------------------------------------------------------------------------------------

    public Task<ApiResponse<IEnumerable<Core.Models.Trading.Orders.PendingOrder>>> GetAllPendingOrdersAsync(
        CancellationToken cancellationToken = default) =>
        _pendingOrderService.GetAllOrdersAsync(_accountId, cancellationToken);


    /// <summary>
    /// Opens a market order after the client-side trade gate has accepted it,
    /// and caches the resulting position from the order response.
    /// </summary>
    public async Task<ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>> OpenMarketOrderAsync(
        Core.Models.Trading.Orders.NewMarketOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        // Client-side trade gate. The rejection is surfaced both via the
        // response AND through OnTradeRejected so handlers can update the UI.
        var rejection = TryBuildOpenRejection(
            request.SymbolId,
            request.Side, request.Amount);
        // A rejection skips the network call completely and raises the static OnTradeRejected
        // event, so every subscriber hears about it, not only this facade's caller.
        if (rejection.HasValue)
        {
            OnTradeRejected?.Invoke(rejection.Value);
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = rejection.Value.Message,
                ErrorCode = rejection.Value.ErrorCode,
                Timestamp = DateTime.UtcNow
            };
        }

        // The account id is stamped after the gate and before the service call, so any account id
        // already in the request is overwritten.
        request.AccountId = _accountId;
        var response = await _marketOrderService.CreateNewOrderAsync(request, cancellationToken);

        // Immediately cache position from order response to ensure it appears in UI
        // even if the stream update hasn't been processed yet
        if (response.Success && response.Data != null && response.Data.Id.Value != 0)
        {
            // Convert NewMarketOrder to Position format for caching
            var orderData = response.Data;
            // This placeholder holds zeros for price-derived fields, and for the open price when
            // none was returned, until the stream or a symbol lookup supplies real values.
            var positionFromOrder = new Core.Models.Trading.Positions.Position
            {
                OpenPrice = orderData.OpenPrice ?? 0,
                AccountId = request.AccountId,
                ClientId = orderData.ClientId,
                SymbolId = request.SymbolId,
                Amount = request.Amount,
                Id = orderData.Id,
                CloseCommissionValue = 0,
                Comment = request.Comment,
                CurrentPrice = orderData.OpenPrice ?? 0,
                DateTime = orderData.DateTime,
                Frozen = false,
                Interest = 0,
                LastUpdateTime = DateTime.UtcNow,
                OpenCommissionValue = 0,
                ProfitLoss = 0,
                StopLoss = 0,
                TakeProfit = 0,
                Side = orderData.Side,
                Status = Core.Enums.EnPositionStatus.Open,
                SymbolDigits = 0, // Will be populated by stream or symbol lookup
                SymbolName = BriveTra.Trading.Symbols.SymbolRepository.Instance.Get(request.SymbolId)?.Name ?? string.Empty,
                UsedMargin = 0
            };

            // Caching here lets the new position appear before its stream update arrives, and it
            // lets Reverse and Hedge find the position right away.
            _positionService.CachePosition(positionFromOrder);
        }

        return response;
    }

    /// <summary>
    /// Closes the specified market order. While the call is in flight a
    /// per-position waiter is registered so that
    /// <see cref="NotifyPositionClosed"/> and
    /// <see cref="ExtendAllCloseConfirmations"/> can act on it; the waiter
    /// is removed when the call completes.
    /// </summary>
    /// <param name="request">Close request with position id and amount.</param>
    /// <param name="cancellationToken">Linked into the per-call CTS.</param>
    /// <returns>Server response.</returns>
    public async Task<ApiResponse<Core.Models.Trading.Orders.CloseMarketOrder>> CloseMarketOrderAsync(
        Core.Models.Trading.Orders.CloseMarketOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is changed in place, so a caller that reuses the request object sees the
        // facade's account id.
        request.AccountId = _accountId;
        var positionId = request.PositionId;
        // Read before the call, which may already shrink the cached position on a partial close.
        double? openAmount = _positionService.GetCachedPosition(positionId)?.Amount;

        // TCS that represents *this call's* completion. Late writers
        // complete it via TrySetResult, which is idempotent.
        TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // This source is linked to the caller's token and is the one ExtendAllCloseConfirmations
        // resets through CancelAfter. It is disposed only after the waiter has been removed from
        // the map.
        CancellationTokenSource timeoutCts =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            PendingCloseWaiter waiter = new(tcs, timeoutCts);
            // The indexer overwrites any waiter already registered for the same position id, so a
            // second concurrent close replaces the first call's waiter.
            _pendingCloseConfirmations[positionId] = waiter;

            try
            {
                var response = await _marketOrderService
                    .CloseOrderAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                // A server rejection completes the promise at once; an accepted close waits for
                // the position to be reported closed, bounded by the timeout.
                if (!response.Success)
                {
                    tcs.TrySetResult(false);
                    return response;
                }

                // A partial close leaves the rest of the position open, so no close report follows.
                if (response.Data?.RemainingAmount > 0 || request.Amount < openAmount)
                {
                    tcs.TrySetResult(true);
                    return response;
                }

                bool confirmed = await WaitForCloseConfirmationAsync(positionId, waiter, cancellationToken)
                    .ConfigureAwait(false);
                if (!confirmed)
                {
                    return new ApiResponse<Core.Models.Trading.Orders.CloseMarketOrder>
                    {
                        Success = false,
                        Data = response.Data,
                        Message = $"Close of position {positionId} was not confirmed",
                        Timestamp = DateTime.UtcNow
                    };
                }

                return response;
            }
            finally
            {
                // Removal happens before the source is disposed in the outer finally. This keeps
                // the window small in which ExtendAllCloseConfirmations can still see a waiter
                // whose source is disposed.
                _pendingCloseConfirmations.TryRemove(positionId, out _);
            }
        }
        finally
        {
            timeoutCts.Dispose();
        }
    }

    public Task<ApiResponse<List<Core.Models.Trading.Orders.CloseMarketOrder>>> CloseByHedge(
        Core.Models.Trading.Orders.CloseMarketOrdersByHedgeRequest request,
        CancellationToken cancellationToken = default)
    {
        request.AccountId = _accountId;
        return _marketOrderService.CloseByHedgeAsync(request, cancellationToken);
    }

    /// <summary>
    /// Called when a position has been observed as closed.
    /// Completes the per-position confirmation TCS so a waiting
    /// <see cref="CloseMarketOrderAsync"/> caller can proceed.
    /// </summary>
    internal void NotifyPositionClosed(TicketId positionId)
    {
        if (_pendingCloseConfirmations.TryGetValue(positionId, out PendingCloseWaiter? waiter))
        {
            // This only has an effect while a close call for this id is registered. Otherwise the
            // notification is dropped.
            waiter.Tcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Calls <see cref="CancellationTokenSource.CancelAfter(TimeSpan)"/> on each
    /// outstanding waiter so its bounded timeout resets to a fresh
    /// <see cref="CloseConfirmationTimeout"/>.
    /// </summary>
    internal void ExtendAllCloseConfirmations()
    {
        // Enumerating a ConcurrentDictionary does not take a snapshot lock. A waiter can be
        // removed and disposed while this loop runs, which is why ObjectDisposedException is
        // caught.
        foreach (PendingCloseWaiter waiter in _pendingCloseConfirmations.Values)
        {
            try
            {
                waiter.Cts.CancelAfter(CloseConfirmationTimeout);
            }
            catch (ObjectDisposedException)
            {
                // Race with waiter removal — waiter was removed between
                // the enumeration snapshot and this call. The CTS is
                // already disposed (or about to be), so we can skip.
            }
        }
    }

    /// <summary>
    /// Returns true at once when the position is already gone from the cache. Otherwise it returns
    /// the promise's result, or false after the timeout, and in that case it also completes the
    /// promise with false.
    /// </summary>
    private async Task<bool> WaitForCloseConfirmationAsync(
        TicketId positionId,
        PendingCloseWaiter waiter,
        CancellationToken cancellationToken)
    {
        // Fast path: position may already be removed from cache.
        if (_positionService.GetCachedPosition(positionId) is null)
        {
            return true;
        }

        // Initial budget before any extension has run.
        waiter.Cts.CancelAfter(CloseConfirmationTimeout);

        // The delay never ends by itself; it finishes only when the waiter's source is cancelled
        // by the timeout, an extension or the caller.
        Task waitForTimeout = Task.Delay(Timeout.Infinite, waiter.Cts.Token);
        Task completed = await Task.WhenAny(waiter.Tcs.Task, waitForTimeout).ConfigureAwait(false);

        if (completed == waiter.Tcs.Task)
        {
            return await waiter.Tcs.Task.ConfigureAwait(false);
        }

        // Timeout — release so late callers don't hang on a TCS that
        // will never complete.
        waiter.Tcs.TrySetResult(false);
        return false;
    }

    /// <summary>
    /// Reverses a market position by closing it and opening a new position in the opposite direction.
    /// </summary>
    /// <param name="positionId">The ID of the position to reverse.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The API response with the newly opened market order.</returns>
    public async Task<ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>> ReversePositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default)
    {
        // Get the cached position to access its details
        var cachedPosition = _positionService.GetCachedPosition(positionId);
        // Reverse and hedge work only on cached positions and never fetch from the server.
        if (cachedPosition is null)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = $"Position {positionId} not found in cache"
            };
        }

        // Step 1: Close the position
        var closeResponse = await CloseMarketOrderAsync(
            new Core.Models.Trading.Orders.CloseMarketOrderRequest
            {
                PositionId = cachedPosition.Id,
                Amount = cachedPosition.Amount
            },
            cancellationToken);

        // The reverse stops after a failed close, so no opposite position is opened while the
        // original may still be open.
        if (!closeResponse.Success)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = closeResponse.Message ?? $"Failed to close position {positionId}"
            };
        }

        // Step 2: Open a new position with the opposite side
        var oppositeSide = cachedPosition.Side == Core.Enums.EnSideType.Buy
            ? Core.Enums.EnSideType.Sell
            : Core.Enums.EnSideType.Buy;

        // The same amount and symbol are used. For example, a Buy of 2.0 is closed and then a Sell
        // of 2.0 is opened. The new order goes through the trade gate, so the close can succeed
        // while the reopen is rejected.
        var openRequest = new Core.Models.Trading.Orders.NewMarketOrderRequest(
            oppositeSide,
            cachedPosition.Amount,
            cachedPosition.SymbolId,
            $"Reversing {positionId}");

        var openResponse = await OpenMarketOrderAsync(openRequest, cancellationToken);

        if (!openResponse.Success)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = openResponse.Message ?? $"Failed to open reverse position {positionId}"
            };
        }

        return openResponse;
    }

    /// <summary>
    /// Hedges a position by opening a new position with the same amount,
    /// type, and symbol but in the opposite direction. Keeps the original
    /// position open.
    /// </summary>
    /// <param name="positionId">The ID of the position to hedge.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The API response with the newly opened market order.</returns>
    public async Task<ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>> HedgePositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default)
    {
        // Get the cached position to access its details
        var cachedPosition = _positionService.GetCachedPosition(positionId);
        if (cachedPosition is null)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = $"Position {positionId} not found in cache"
            };
        }

        // Open a new position with the opposite side (Buy if position is Sell, Sell if position is Buy)
        var oppositeSide = cachedPosition.Side == Core.Enums.EnSideType.Buy
            ? Core.Enums.EnSideType.Sell
            : Core.Enums.EnSideType.Buy;

        // The original position stays open. The hedge goes through the full gate, including the
        // margin check.
        var hedgeRequest = new Core.Models.Trading.Orders.NewMarketOrderRequest(
            oppositeSide,
            cachedPosition.Amount,
            cachedPosition.SymbolId,
            $"Hedging {positionId}");

        var openResponse = await OpenMarketOrderAsync(hedgeRequest, cancellationToken);

        if (!openResponse.Success)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = openResponse.Message ?? $"Failed to hedge position {positionId}"
            };
        }

        return openResponse;
    }

    public Task<ApiResponse<Core.Models.Trading.Orders.PendingOrder>> CreatePendingOrderAsync(
        Core.Models.ValueObject.SymbolId symbolId,
        Core.Enums.EnPendingType type,
        double amount,
        double price,
        double? stopLoss = null,
        double? takeProfit = null,
        DateTime? expirationDate = null,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // Pending orders also commit to executing as a market order
        // when their price level is hit, so the same gate applies. Map
        // the pending type to a side (BuyLimit/BuyStop = Buy, otherwise
        // Sell) before validating.
        var side = type == Core.Enums.EnPendingType.BuyLimit
                || type == Core.Enums.EnPendingType.BuyStop
            ? Core.Enums.EnSideType.Buy
            : Core.Enums.EnSideType.Sell;
        // The required-margin check is skipped for pending orders.
        var rejection = TryBuildOpenRejection(
            symbolId,
            side, amount, skipMarginCheck: true);
        if (rejection.HasValue)
        {
            OnTradeRejected?.Invoke(rejection.Value);
            return Task.FromResult(new ApiResponse<Core.Models.Trading.Orders.PendingOrder>
            {
                Success = false,
                Message = rejection.Value.Message,
                ErrorCode = rejection.Value.ErrorCode,
                Timestamp = DateTime.UtcNow
            });
        }
        return _pendingOrderService.CreateOrderAsync(
            symbolId, type, amount, price, stopLoss, takeProfit, expirationDate, comment, cancellationToken);
    }

    public Task<ApiResponse<Core.Models.Trading.Orders.PendingOrder>> UpdatePendingOrderAsync(
        TicketId orderId,
        double price,
        double amount,
        double? stopLoss = null,
        double? takeProfit = null,
        string comment = "",
        CancellationToken cancellationToken = default) =>
        _pendingOrderService.UpdateOrderAsync(orderId, price, amount, stopLoss, takeProfit, comment, cancellationToken);

    public Task<ApiResponse<bool>> DeletePendingOrderAsync(
        TicketId orderId,
        CancellationToken cancellationToken = default) =>
        _pendingOrderService.DeleteOrderAsync(orderId, cancellationToken);


    /// <summary>
    /// Synchronously reads a single pending order from the client cache
    /// without performing a network call.
    /// </summary>
    public Core.Models.Trading.Orders.PendingOrder? GetCachedPendingOrder(TicketId orderId) =>
        _pendingOrderService.GetCachedPendingOrder(orderId);

    //------------------------------------------------------------------------------------------------------------------
    // SLTP Orders
    //------------------------------------------------------------------------------------------------------------------

    public Task<ApiResponse<IEnumerable<Core.Models.Trading.Orders.SLTPOrder>>> GetAllSLTPOrdersAsync(
        CancellationToken cancellationToken = default) =>
        _sltpOrderService.GetAllSLTPOrdersAsync(cancellationToken);

    public Task<ApiResponse<Core.Models.Trading.Orders.SLTPOrder>> GetSLTPOrderAsync(
        TicketId orderId,
        CancellationToken cancellationToken = default) =>
        _sltpOrderService.GetSLTPOrderAsync(orderId, cancellationToken);

    /// <summary>
    /// Synchronously reads the cached SLTP record for a position.
    /// </summary>
    public Core.Models.Trading.Orders.SLTPOrder? GetSLTPOrderByPositionId(TicketId positionId) =>
        _sltpOrderService.GetSLTPOrderByPositionId(positionId);

    public Task<ApiResponse<Core.Models.Trading.Orders.SLTPOrder>> CreateSLTPOrderAsync(
        TicketId positionId,
        double amount,
        double? stopLoss = null,
        double? takeProfit = null,
        CancellationToken cancellationToken = default) =>
        _sltpOrderService.CreateOrderAsync(positionId, amount, stopLoss, takeProfit, cancellationToken);

    public Task<ApiResponse<Core.Models.Trading.Orders.SLTPOrder>> UpdateSLTPOrderAsync(
        TicketId orderId,
        double amount,
        double? stopLoss = null,
        double? takeProfit = null,
        CancellationToken cancellationToken = default) =>
        _sltpOrderService.UpdateOrderAsync(orderId, amount, stopLoss, takeProfit, cancellationToken);

    public Task<ApiResponse<bool>> DeleteSLTPOrderAsync(
        TicketId orderId,
        CancellationToken cancellationToken = default) =>
        _sltpOrderService.DeleteOrderAsync(orderId, cancellationToken);

    //------------------------------------------------------------------------------------------------------------------
    // Positions
    //------------------------------------------------------------------------------------------------------------------

    public Task<ApiResponse<IEnumerable<Core.Models.Trading.Positions.Position>>> GetAllPositionsAsync(
        CancellationToken cancellationToken = default) =>
        _positionService.GetAllPositionsAsync(_accountId, cancellationToken);

    /// <summary>The account's open positions as the server holds them now (the cache is passed by).</summary>
    public Task<ApiResponse<IEnumerable<Core.Models.Trading.Positions.Position>>> GetAllPositionsFromApiAsync(
        CancellationToken cancellationToken = default) =>
        _positionService.GetAllPositionsFromApiAsync(_accountId, cancellationToken);

    public Task<ApiResponse<Core.Models.Trading.Positions.Position>> GetPositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default) =>
        _positionService.GetPositionAsync(positionId, cancellationToken);

    public Task<ApiResponse<bool>> ClosePositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default) =>
        _positionService.ClosePositionAsync(positionId, cancellationToken);

    public Task<ApiResponse<bool>> CloseAllPositionsAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default) =>
        _positionService.CloseAllPositionsAsync(accountId, cancellationToken);

    public Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(
        AccountId accountId,
        SymbolId symbolId,
        CancellationToken cancellationToken = default) =>
        _positionService.CloseAllPositionsBySymbolAsync(accountId, symbolId, cancellationToken);

    public Task<ApiResponse<bool>> CloseAllMarketOrdersBatchAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default) =>
        _batchService.CloseAllMarketOrdersAsync(accountId, cancellationToken);

    public Task<ApiResponse<bool>> CloseAllMarketOrdersByHedgeBatchAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default) =>
        _batchService.CloseAllMarketOrdersByHedgeAsync(accountId, cancellationToken);

    public async Task<ApiResponse<bool>> CloseAllCachedPositionsAsync(CancellationToken cancellationToken = default)
    {
        // The cache is copied into a list first, so closes that remove positions from the cache do
        // not change the sequence being iterated.
        var positions = _positionService.GetCachedPositions().ToList();
        if (!positions.Any())
        {
            return new ApiResponse<bool> { Success = true, Data = true };
        }

        // All closes run concurrently. One failure does not stop the others, and only the first
        // failure's message is reported.
        var closeTasks = positions.Select(position => CloseMarketOrderAsync(
            new Core.Models.Trading.Orders.CloseMarketOrderRequest
            {
                PositionId = position.Id,
                Amount = position.Amount
            },
            cancellationToken));

        var responses = await Task.WhenAll(closeTasks);
        var firstFailure = responses.FirstOrDefault(response => !response.Success);

        return firstFailure is not null
            ? new ApiResponse<bool> { Success = false, Message = firstFailure.Message ?? "Failed to close cached positions" }
            : new ApiResponse<bool> { Success = true, Data = true };
    }

    public async Task<ApiResponse<bool>> CloseCachedPositionsAsync(IEnumerable<TicketId> positionIds,
        CancellationToken cancellationToken = default)
    {
        if (positionIds is null)
        {
            return new ApiResponse<bool> { Success = false, Message = "Position ids are required" };
        }

        // Duplicate ids are removed so that the same position is not closed twice in parallel,
        // which would also overwrite its close waiter.
        var uniqueIds = positionIds.Distinct().ToList();
        if (!uniqueIds.Any())
        {
            return new ApiResponse<bool> { Success = true, Data = true };
        }

        var positions = new List<Core.Models.Trading.Positions.Position>();
        foreach (var positionId in uniqueIds)
        {
            var position = _positionService.GetCachedPosition(positionId);
            // Every id must be cached before any close starts. One unknown id rejects the whole
            // batch and closes nothing.
            if (position is null)
            {
                return new ApiResponse<bool> { Success = false, Message = $"Position {positionId} not found in cache" };
            }
            positions.Add(position);
        }

        var closeTasks = positions.Select(position => CloseMarketOrderAsync(
            new Core.Models.Trading.Orders.CloseMarketOrderRequest
            {
                PositionId = position.Id,
                Amount = position.Amount
            },
            cancellationToken));

        var responses = await Task.WhenAll(closeTasks);
        var firstFailure = responses.FirstOrDefault(response => !response.Success);

        return firstFailure is not null
            ? new ApiResponse<bool> { Success = false, Message = firstFailure.Message ?? "Failed to close cached positions" }
            : new ApiResponse<bool> { Success = true, Data = true };
    }

    public async Task<ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>> HedgePositionsAsync(
        IEnumerable<TicketId> positionIds,
        CancellationToken cancellationToken = default)
    {
        if (positionIds is null)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "Position ids are required"
            };
        }

        var uniqueIds = positionIds.Distinct().ToList();
        if (!uniqueIds.Any())
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "At least one position id is required"
            };
        }

        var positions = new List<Core.Models.Trading.Positions.Position>();
        foreach (var positionId in uniqueIds)
        {
            var position = _positionService.GetCachedPosition(positionId);
            if (position is null)
            {
                return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
                {
                    Success = false,
                    Message = $"Position {positionId} not found in cache"
                };
            }

            positions.Add(position);
        }

        // Netting only makes sense within one symbol, so mixed symbols are rejected before any
        // order is sent.
        var symbolId = positions[0].SymbolId;
        if (positions.Any(position => position.SymbolId != symbolId))
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "All positions must share the same symbol"
            };
        }

        var buyAmount = positions.Where(position => position.Side == Core.Enums.EnSideType.Buy)
            .Sum(position => position.Amount);
        var sellAmount = positions.Where(position => position.Side == Core.Enums.EnSideType.Sell)
            .Sum(position => position.Amount);
        // This is the net exposure. For example, buys of 3 and 1 against a sell of 1.5 give a net
        // of 2.5, on the Buy side.
        var netAmount = Math.Abs(buyAmount - sellAmount);

        // Exact zero compares doubles, so sums such as 0.1 + 0.2 against 0.3 leave a tiny non-zero
        // net and will open an order.
        if (netAmount == 0)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = true,
                Message = "Net exposure is zero; no hedge order opened"
            };
        }

        // The hedge is opened against the larger side. When the amounts are equal the method has
        // already returned.
        var side = buyAmount > sellAmount
            ? Core.Enums.EnSideType.Sell
            : Core.Enums.EnSideType.Buy;

        var request = new Core.Models.Trading.Orders.NewMarketOrderRequest(
            side,
            netAmount,
            symbolId,
            $"Hedging {uniqueIds.Count} positions");

        var response = await OpenMarketOrderAsync(request, cancellationToken);

        if (!response.Success)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = response.Message ?? "Failed to hedge positions"
            };
        }

        return response;
    }

    public async Task<ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>> ReversePositionsAsync(
        IEnumerable<TicketId> positionIds,
        CancellationToken cancellationToken = default)
    {
        if (positionIds is null)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "Position ids are required"
            };
        }

        var ids = positionIds.Distinct().ToList();
        if (!ids.Any())
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "At least one position id is required"
            };
        }

        var positions = new List<Core.Models.Trading.Positions.Position>();
        foreach (var positionId in ids)
        {
            var position = _positionService.GetCachedPosition(positionId);
            if (position is null)
            {
                return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
                {
                    Success = false,
                    Message = $"Position {positionId} not found in cache"
                };
            }

            positions.Add(position);
        }

        var symbolId = positions[0].SymbolId;
        if (positions.Any(position => position.SymbolId != symbolId))
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = "All positions must share the same symbol"
            };
        }

        var buyAmount = positions.Where(position => position.Side == Core.Enums.EnSideType.Buy)
            .Sum(position => position.Amount);
        var sellAmount = positions.Where(position => position.Side == Core.Enums.EnSideType.Sell)
            .Sum(position => position.Amount);
        // The net amount is computed from the cached amounts before closing, because the positions
        // may leave the cache once they are closed.
        var netAmount = Math.Abs(buyAmount - sellAmount);

        // All positions are closed before the new position is opened. If any close fails, the
        // method returns without opening, even though other closes may have succeeded.
        var closeResponses = await Task.WhenAll(positions.Select(position => CloseMarketOrderAsync(
            new Core.Models.Trading.Orders.CloseMarketOrderRequest
            {
                PositionId = position.Id,
                Amount = position.Amount
            },
            cancellationToken)));
        var closeResponse = closeResponses.FirstOrDefault(response => !response.Success);

        if (closeResponse is not null)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = closeResponse.Message ?? "Failed to close cached positions"
            };
        }

        // After a balanced set is closed nothing is reopened, and the call still reports success.
        if (netAmount == 0)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = true,
                Message = "Net exposure is zero; positions closed without reversing"
            };
        }

        // The reversed position opposes the previous net direction. For example, a net Buy of 2.5
        // becomes a new Sell of 2.5.
        var side = buyAmount > sellAmount
            ? Core.Enums.EnSideType.Sell
            : Core.Enums.EnSideType.Buy;

        var request = new Core.Models.Trading.Orders.NewMarketOrderRequest(
            side,
            netAmount,
            symbolId,
            $"Reversing {ids.Count} positions");
        var response = await OpenMarketOrderAsync(request, cancellationToken);

        if (!response.Success)
        {
            return new ApiResponse<Core.Models.Trading.Orders.NewMarketOrder>
            {
                Success = false,
                Message = response.Message ?? "Failed to reverse positions"
            };
        }

        return response;
    }

    public IEnumerable<Core.Models.Trading.Positions.Position> GetCachedPositions() =>
        _positionService.GetCachedPositions();

    public Core.Models.Trading.Positions.Position? GetCachedPosition(TicketId positionId) =>
        _positionService.GetCachedPosition(positionId);

    //==================================================================================================================
    // CLIENT-SIDE TRADE GATING
    //==================================================================================================================
    //
    // Before a new position is opened, the client checks equity,
    // stop-out level, symbol tradability and required margin, and
    // rejects locally instead of sending the request.

    /// <summary>
    /// Describes the reason an open was refused by the client-side gate.
    /// <see cref="Message"/> is the human-readable text;
    /// <see cref="ErrorCode"/> is the machine-readable code that callers
    /// can switch on.
    /// </summary>
    public readonly record struct TradeRejection(string ErrorCode, string Message);

    /// <summary>
    /// Invoked when an open is rejected by the client-side gate.
    /// </summary>
    public static event Action<TradeRejection>? OnTradeRejected;

    /// <summary>
    /// Gates run in a fixed order (equity, stop-out, tradability, then margin) and the first
    /// rejection wins, so a caller only ever sees one reason. For example, an account with zero
    /// equity and an untradable symbol reports EQUITY_NON_POSITIVE, not the symbol reason. The
    /// outer catch means any exception from a gate lets the request go to the server instead of
    /// blocking it.
    /// </summary>
    private static TradeRejection? TryBuildOpenRejection(
        SymbolId symbolId,
        Core.Enums.EnSideType side,
        double volume,
        bool skipMarginCheck = false)
    {
        try
        {
            var equityRejection = CheckEquityGate();
            if (equityRejection.HasValue) return equityRejection;

            var stopOutRejection = CheckStopOutGate();
            if (stopOutRejection.HasValue) return stopOutRejection;

            var tradabilityRejection = CheckTradabilityGate(symbolId, side, volume);
            if (tradabilityRejection.HasValue) return tradabilityRejection;

            // Pending orders pass skipMarginCheck true, so for them only the equity, stop-out and
            // tradability gates apply.
            if (!skipMarginCheck)
            {
                var marginRejection = CheckRequiredMarginGate(symbolId, side, volume);
                if (marginRejection.HasValue) return marginRejection;
            }

            return null;
        }
        catch
        {
            // Defensive: a crash inside the gate itself must never
            // translate into "trade rejected". Fall through to send the request.
            return null;
        }
    }

    private static TradeRejection? CheckEquityGate()
    {
        try
        {
            double equity = BriveTra.Account.Balance.BalanceService.Instance.GetAccountEquity();
            // NaN equity is treated as unknown and lets the trade through. Only a real value of
            // zero or below rejects, so equity 0 blocks the trade and equity 0.01 passes.
            if (double.IsNaN(equity) || equity > 0) return null;

            return new TradeRejection(
                "EQUITY_NON_POSITIVE",
                $"Trade rejected: account equity is {equity:0.##}. " +
                "Opening new positions is not allowed.");
        }
        catch
        {
            // Defensive: a crash inside the gate itself must never
            // silently freeze the UI on a bug.
            return null;
        }
    }

    private static TradeRejection? CheckStopOutGate()
    {
        try
        {
            var summary = BriveTra.Account.Balance.BalanceService.Instance.GetAccountBalance();
            double marginLevel = summary?.MarginLevel ?? 0;
            double usedMargin = summary?.UsedMargin ?? 0;

            // No margin level or no used margin: no stop-out. With margin in use, a level of zero or
            // below (equity gone) is the worst state and is checked below.
            if (marginLevel == 0 || usedMargin <= 0) return null;

            double stopOutThreshold = BriveTra.Account.Parameters.ParametersCache.Instance
                .GetGeneralParameters()?.MaximumLiquidationPoint ?? 0;
            // A missing or non-positive threshold turns the stop-out gate off rather than blocking
            // every trade.
            if (stopOutThreshold <= 0) return null;

            // Rejection happens at or below the threshold. For example, with a threshold of 50, a
            // margin level of 50 is rejected and 50.01 is allowed.
            if (marginLevel > stopOutThreshold) return null;

            return new TradeRejection(
                "ACCOUNT_IN_STOPOUT",
                $"Trade rejected: account margin level is {marginLevel:0.##}% " +
                $"(at or below stop-out {stopOutThreshold:0.##}%). " +
                "Opening new positions is not allowed.");
        }
        catch
        {
            // Defensive: a crash inside the gate itself must never
            // silently freeze the UI on a bug.
            return null;
        }
    }

    private static TradeRejection? CheckTradabilityGate(
        SymbolId symbolId,
        Core.Enums.EnSideType side,
        double volume)
    {
        try
        {
            // A zero or negative volume is replaced by 1, so the tradability check still evaluates
            // the symbol and side instead of failing on the volume.
            double effectiveVolume = volume > 0 ? volume : 1;
            var result = BriveTra.Trading.Symbols.TradabilityGuard.CheckOpen(
                BriveTra.Trading.Symbols.SymbolRepository.Instance,
                symbolId, effectiveVolume, side);

            if (result.IsAllowed) return null;

            var sideLabel = side == Core.Enums.EnSideType.Buy ? "Buy" : "Sell";
            var described = BriveTra.Trading.Symbols.TradabilityGuard.Describe(
                result.Reason, sideLabel);
            return new TradeRejection(described.ErrorCode, described.Message);
        }
        catch
        {
            // Defensive: a crash inside the gate itself must never
            // silently freeze the UI on a bug.
            return null;
        }
    }

    private static TradeRejection? CheckRequiredMarginGate(
        SymbolId symbolId,
        Core.Enums.EnSideType side,
        double volume)
    {
        try
        {
            // A non-positive volume has no margin to check, so this gate is skipped and the
            // tradability result stands alone.
            if (volume <= 0) return null;

            var symbol = BriveTra.Trading.Symbols.SymbolRepository.Instance.Get(symbolId);
            var paramsForSymbol = BriveTra.Trading.Symbols.SymbolParametersCache.Instance.Get(symbolId);
            // An unknown symbol or missing symbol parameters skip the margin gate rather than
            // rejecting the trade.
            if (symbol is null || paramsForSymbol is null) return null;

            // The candidate open is on `side`, so use that side's
            // Ask (Buy) / Bid (Sell).
            double openPrice = side == Core.Enums.EnSideType.Buy ? symbol.Ask : symbol.Bid;
            // Without a live quote on the chosen side the margin cannot be priced, so the open is
            // not blocked here.
            if (openPrice <= 0) return null;

            // Quote-conversion prices from the reference symbol; they
            // stay 0.0 when unavailable.
            double upstreamBid = 0, upstreamAsk = 0;
            // A reference id of 0 means there is no conversion symbol. The upstream prices stay
            // 0.0, and they also stay 0.0 when the reference quote is missing or has a
            // non-positive side.
            if (symbol.ReferenceSymbolId.Value != 0)
            {
                var upstream = BriveTra.Trading.Symbols.SymbolRepository.Instance
                    .Get(symbol.ReferenceSymbolId);
                if (upstream is not null &&
                    upstream.Ask > 0 && upstream.Bid > 0)
                {
                    upstreamBid = upstream.Bid;
                    upstreamAsk = upstream.Ask;
                }
            }

            var calculator = new MarginCalculator();
            double requiredMargin;
            // Calculator failures are caught separately so that a pricing error lets the trade
            // through instead of falling to the outer catch.
            try
            {
                requiredMargin = calculator.CalculateMargin(
                    side,
                    volume,
                    paramsForSymbol.InitialMarginType,
                    symbol.ReferenceSymbolCalculationType,
                    paramsForSymbol.InitialMargin,
                    openPrice,
                    symbol.ContractSize,
                    upstreamAsk,
                    upstreamBid);
            }
            catch
            {
                // defensive fallback (calculator wrapper).
                return null;
            }

            // No margin cost: open is OK to send.
            if (requiredMargin <= 0) return null;

            double freeMargin = BriveTra.Account.Balance.BalanceService.Instance.GetFreeMargin();
            // An unknown free margin does not block. A known free margin of 0 blocks any positive
            // requirement, for example required 12.5 against free 0.
            if (double.IsNaN(freeMargin)) return null;

            // Any positive requirement above free margin (including zero
            // free margin) blocks the open.
            if (requiredMargin <= freeMargin) return null;

            // This message includes both figures and the volume, so the user can see how much to
            // reduce. For example, "required margin is 120 but free margin is 80".
            return new TradeRejection(
                "INSUFFICIENT_FREE_MARGIN",
                $"Trade rejected: required margin is {requiredMargin:0.##} " +
                $"but free margin is {freeMargin:0.##} ({symbol.Name}, " +
                $"volume {volume:0.##}). Reduce volume or close other positions.");
        }
        catch
        {
            // Defensive: a crash inside the gate itself must never
            // silently freeze the UI on a bug.
            return null;
        }
    }

    //==================================================================================================================
    // Close-confirmation gating
    //==================================================================================================================

    /// <summary>
    /// Upper bound a close-confirmation waiter waits for confirmation
    /// before giving up, unless extended.
    /// </summary>
    private static readonly TimeSpan CloseConfirmationTimeout = TimeSpan.FromSeconds(10);
}
