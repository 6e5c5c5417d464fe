using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Trading;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Trading.Batch
{
    /// <summary>
    /// Provides batch order operations that use the REST API.
    /// 20260424: Flipped design — local state updated only after REST confirms via ApiResponse.
    /// 20260424: Converted from static class to sealed class with instance methods.
    /// 20260424: Constructor now requires IPositionRepository to access 
    ///   cached positions (GetByAccountId) for batch operations.
    /// </summary>
    public sealed class BatchOrderService : IBatchService
    {
        /// <summary>
        /// The close-all and delete-all methods act only through the REST client. The
        /// close-by-filter methods close each matching cached position through the REST client
        /// and drop it from the local repository once the server returns the closed order.
        /// </summary>
        private readonly IRestApiClient _apiClient;
        private readonly BatchOperations _batchOperations;
        private readonly FileLogger _logger;
        private readonly IPositionRepository _positionRepository;

        public BatchOrderService(
            IRestApiClient apiClient, 
            IPositionRepository positionRepository,
            BatchOperations batchOperations)
        {
            // All three dependencies are required. The logger comes from the shared LogManager
            // rather than being injected.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
            _batchOperations = batchOperations ?? throw new ArgumentNullException(nameof(batchOperations));
            _logger = LogManager.Instance.GetLogger("BatchOrderService");
        }

        /// <summary>
        /// Closes all market orders.
        /// 20260424: Flipped design — REST is called first. Repository updates
        ///   are driven by WebSocket onClosedPositionOccurred messages.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseAllMarketOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Closing all market orders for account: {accountId}.");
                // The bool returned by the server is checked. A false reply is reported as failure.
                var succeeded = await _apiClient.PostAsync<object, bool>("/api/Batch/CloseAllMarketOrders", new
                {
                    accountId = accountId
                }, cancellationToken);
                if (!succeeded)
                {
                    _logger.Warning($"Failed to close all market orders for account {accountId}: server returned false.");
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close all market orders" };
                }
                _logger.Debug($"Close-all market orders request accepted for account {accountId} " +
                    "(closes will arrive via WebSocket).");
                // Local positions are left untouched. The repository is expected to change when
                // close messages arrive over WebSocket.
                return new ApiResponse<bool> { Success = true, Data = true, Message = "Close-all request accepted; awaiting server confirmation." };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing all market orders for account {accountId}.", ex);
                // Every exception, including cancellation through cancellationToken, is turned
                // into a failed response rather than rethrown.
                return new ApiResponse<bool> { Success = false, Message = "Error closing all market orders: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes all market orders by hedge.
        /// 20260424: Flipped design — REST is called first. Repository updates
        ///   are driven by WebSocket onClosedPositionOccurred messages.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseAllMarketOrdersByHedgeAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Closing all market orders by hedge for account: {accountId}.");
                // As with the plain close-all, the server's bool result is checked and no local
                // state is changed.
                var succeeded = await _apiClient.PostAsync<object, bool>("/api/Batch/CloseAllMarketOrdersByHedge", new
                {
                    accountId = accountId
                }, cancellationToken);
                if (!succeeded)
                {
                    _logger.Warning($"Failed to close all market orders by hedge for account {accountId}: server returned false.");
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close all market orders by hedge" };
                }
                _logger.Debug($"Close-all-by-hedge request accepted for account {accountId} " +
                    "(closes will arrive via WebSocket).");
                return new ApiResponse<bool> { Success = true, Data = true, Message = "Close-all-by-hedge request accepted; awaiting server confirmation." };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing all market orders by hedge for account {accountId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error closing all market orders by hedge: " + ex.Message };
            }
        }

        /// <summary>
        /// Deletes all pending orders.
        /// 20260424: Now returns ApiResponse&lt;bool&gt;.
        /// </summary>
        public async Task<ApiResponse<bool>> DeleteAllPendingOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Deleting all pending orders for account: {accountId}.");
                var succeeded = await _apiClient.PostAsync<object, bool>("/api/Batch/DeleteAllPendingOrders", new
                {
                    accountId = accountId
                }, cancellationToken);

                // As in the close-all methods, a false answer from the server is reported as
                // failure.
                if (succeeded)
                {
                    _logger.Debug($"Deleted all pending orders for account: {accountId}.");
                    return new ApiResponse<bool> { Success = true, Data = true };
                }
                // A false reply is logged as a warning and returned with Success false and Data
                // left at its default.
                _logger.Warning($"Failed to delete all pending orders for account {accountId}: empty response.");
                return new ApiResponse<bool> { Success = false, Message = "Failed to delete all pending orders" };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error deleting all pending orders for account {accountId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error deleting all pending orders: " + ex.Message };
            }
        }

        /// <summary>
        /// Deletes all SL/TP orders.
        /// 20260424: Now returns ApiResponse&lt;bool&gt;.
        /// </summary>
        public async Task<ApiResponse<bool>> DeleteAllSLTPOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Deleting all SL/TP orders for account: {accountId}.");
                var succeeded = await _apiClient.PostAsync<object, bool>("/api/Batch/DeleteAllSLTPOrders", new
                {
                    accountId = accountId
                }, cancellationToken);

                // A false reply from the server is reported as failure. Only true yields Success
                // with Data true.
                if (succeeded)
                {
                    _logger.Debug($"Deleted all SL/TP orders for account: {accountId}.");
                    return new ApiResponse<bool> { Success = true, Data = true };
                }
                _logger.Warning($"Failed to delete all SL/TP orders for account {accountId}: empty response.");
                return new ApiResponse<bool> { Success = false, Message = "Failed to delete all SL/TP orders" };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error deleting all SL/TP orders for account {accountId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error deleting all SL/TP orders: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes positions by symbol.
        /// 20260424: Removes positions from cached repository.
        /// Each position is closed through the REST API before it leaves the repository.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Each matching position is closed on the server, and dropped from the local
                // repository only once the server returns it closed.
                _logger.Debug($"Closing positions for account {accountId} and symbol {symbolId}.");

                var allClosed = true;
                foreach (var position in _batchOperations.GetPositionsBySymbol(accountId, symbolId))
                {
                    // Removing inside the loop is possible because GetPositionsBySymbol returns a
                    // list built before the loop starts, not a live view of the repository.
                    allClosed &= await ClosePositionAsync(position, cancellationToken);
                }

                if (!allClosed)
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close one or more positions by symbol" };
                // Success is reported even when no position matched. An exception part way through
                // leaves the earlier closes and removals in place.
                return new ApiResponse<bool> { Success = true, Data = true };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing positions for account {accountId} and symbol {symbolId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error closing positions by symbol: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes positions by side.
        /// 20260424: Removes positions from cached repository.
        /// Each position is closed through the REST API before it leaves the repository.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseAllPositionsBySideAsync(AccountId accountId, EnSideType side, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Closing positions for account {accountId} with side {side}.");

                var allClosed = true;
                foreach (var position in _batchOperations.GetPositionsBySide(accountId, side))
                {
                    // The side filter spans every symbol on the account.
                    allClosed &= await ClosePositionAsync(position, cancellationToken);
                }

                if (!allClosed)
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close one or more positions by side" };
                return new ApiResponse<bool> { Success = true, Data = true };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing positions for account {accountId} with side {side}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error closing positions by side: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes profitable positions.
        /// 20260424: Removes positions from cached repository.
        /// Each position is closed through the REST API before it leaves the repository.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseProfitablePositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Closing profitable positions for account: {accountId}.");

                var allClosed = true;
                foreach (var position in _batchOperations.GetProfitablePositions(accountId))
                {
                    // Only positions whose ProfitLoss is strictly above zero are closed.
                    // Break-even positions stay.
                    allClosed &= await ClosePositionAsync(position, cancellationToken);
                }

                if (!allClosed)
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close one or more profitable positions" };
                return new ApiResponse<bool> { Success = true, Data = true };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing profitable positions for account {accountId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error closing profitable positions: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes losing positions.
        /// 20260424: Removes positions from cached repository.
        /// Each position is closed through the REST API before it leaves the repository.
        /// </summary>
        public async Task<ApiResponse<bool>> CloseLosingPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Closing losing positions for account: {accountId}.");

                var allClosed = true;
                foreach (var position in _batchOperations.GetLosingPositions(accountId))
                {
                    // Only positions whose ProfitLoss is strictly below zero are closed.
                    allClosed &= await ClosePositionAsync(position, cancellationToken);
                }

                if (!allClosed)
                    return new ApiResponse<bool> { Success = false, Message = "Failed to close one or more losing positions" };
                return new ApiResponse<bool> { Success = true, Data = true };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error closing losing positions for account {accountId}.", ex);
                return new ApiResponse<bool> { Success = false, Message = "Error closing losing positions: " + ex.Message };
            }
        }

        /// <summary>
        /// Closes the whole amount of one position on the server (the same call as
        /// PositionService.ClosePositionAsync) and removes it from the repository once the
        /// server returns the closed order.
        /// </summary>
        private async Task<bool> ClosePositionAsync(Position position, CancellationToken cancellationToken)
        {
            var closed = await _apiClient.PostAsync<object, CloseMarketOrder>("/api/MarketOrders/Close", new CloseMarketOrderRequest
            {
                AccountId = position.AccountId,
                Amount = position.Amount,
                PositionId = position.Id
            }, cancellationToken);
            if (closed == null)
                return false;
            _positionRepository.Remove(position.Id);
            return true;
        }
    }
}
