using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Trading;

/// <summary>
/// Represents a service for managing order batch through the API.
/// </summary>
public interface IBatchService
{
    /// <summary>
    /// Closes all open market orders for the specified account asynchronously.
    /// </summary>
    Task<ApiResponse<bool>> CloseAllMarketOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes all market orders associated with the specified account using the hedge method.
    /// </summary>
    Task<ApiResponse<bool>> CloseAllMarketOrdersByHedgeAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes all pending orders for the specified account asynchronously.
    /// </summary>
    Task<ApiResponse<bool>> DeleteAllPendingOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes all Stop Loss and Take Profit (SLTP) orders for the specified account asynchronously.
    /// </summary>
    Task<ApiResponse<bool>> DeleteAllSLTPOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);
}
