using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Services.Market;

/// <summary>
/// Represents a service for accessing candle data and chart history through the API.
/// </summary>
public interface ICandleService
{
    /// <summary>
    /// Retrieves candle history within the specified time period for a given symbol.
    /// </summary>
    Task<ApiResponse<IEnumerable<Candle>>> GetChartHistoryAsync(GetChartHistoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a specified number of candles for the given request asynchronously.
    /// </summary>
    Task<ApiResponse<IEnumerable<Candle>>> GetLastCandlesAsync(GetLastCandlesRequest request, CancellationToken cancellationToken = default);
}
