using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Notifications.News;
using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Services.Notifications;

/// <summary>
/// Represents a service for accessing news service through the API.
/// </summary>
public interface INewsService
{
    /// <summary>
    /// Retrieves all news from the server.
    /// </summary>
    Task<ApiResponse<IEnumerable<News>>> GetAllNewsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a information for a specific news identified by its unique identifier.
    /// </summary>
    Task<ApiResponse<News>> GetNewsByIdAsync(ulong newsId, CancellationToken cancellationToken = default);
}
