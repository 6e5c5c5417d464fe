using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Trading;

/// <summary>
/// Defines methods for retrieving, modifying, and closing trading positions.
/// </summary>
public interface IPositionService
{
    /// <summary>
    /// Retrieves all open trading positions for the specified account.
    /// </summary>
    Task<ApiResponse<IEnumerable<Position>>> GetAllPositionsAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves information for a specific open position identified by its unique position ID.
    /// </summary>
    Task<ApiResponse<Position>> GetPositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes a currently opened trading position by its unique position ID.
    /// </summary>
    Task<ApiResponse<bool>> ClosePositionAsync(
        TicketId positionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes all open positions for a specific symbol and the current account.
    /// </summary>
    Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(
        AccountId accountId,
        SymbolId symbolId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes all open trading positions for the current account.
    /// </summary>
    Task<ApiResponse<bool>> CloseAllPositionsAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the Stop Loss (SL) and Take Profit (TP) levels for a specified trading position.
    /// </summary>
    Task<ApiResponse<Position>> UpdatePositionSLTPAsync(
        TicketId positionId,
        double? stopLoss,
        double? takeProfit,
        CancellationToken cancellationToken = default);
}
