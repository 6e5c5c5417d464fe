using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Trading;

/// <summary>
/// Represents a service for managing orders through the API.
/// </summary>
public interface IOrderService
{
    /// <summary>
    /// Retrieves all open market orders for the specified account from the trading server.
    /// </summary>
    Task<ApiResponse<IEnumerable<MarketOrder>>> GetAllMarketOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves information for a specific market order identified by its unique order ID.
    /// </summary>
    Task<ApiResponse<MarketOrder>> GetMarketOrderAsync(ulong orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new market order on a trading server via the API.
    /// </summary>
    Task<ApiResponse<MarketOrder>> CreateMarketOrderAsync(MarketOrder order, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes a currently opened market order by its unique order ID.
    /// </summary>
    Task<ApiResponse<bool>> CloseMarketOrderAsync(ulong orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all pending orders associated with the specified account.
    /// </summary>
    Task<ApiResponse<IEnumerable<PendingOrder>>> GetAllPendingOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new pending order.
    /// </summary>
    Task<ApiResponse<PendingOrder>> CreatePendingOrderAsync(PendingOrder order, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing pending order.
    /// </summary>
    Task<ApiResponse<PendingOrder>> UpdatePendingOrderAsync(PendingOrder order, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an existing pending order by its ticket id.
    /// </summary>
    Task<ApiResponse<bool>> DeletePendingOrderAsync(ulong orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all Stop Loss and Take Profit (SLTP) orders for the specified account.
    /// </summary>
    Task<ApiResponse<IEnumerable<SLTPOrder>>> GetAllSLTPOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new SLTP order on the trading server.
    /// </summary>
    Task<ApiResponse<SLTPOrder>> CreateSLTPOrderAsync(SLTPOrder order, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing SLTP order on the server.
    /// </summary>
    Task<ApiResponse<SLTPOrder>> UpdateSLTPOrderAsync(SLTPOrder order, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an existing SLTP order by its ticket id.
    /// </summary>
    Task<ApiResponse<bool>> DeleteSLTPOrderAsync(ulong orderId, CancellationToken cancellationToken = default);
}
