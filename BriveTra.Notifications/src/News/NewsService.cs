/*
 * Serves news to callers as ApiResponse results and uses INewsRepository as the shared cache
 * between its two methods. GetAllNewsAsync writes every listed item into the repository, so
 * calling it first lets later GetNewsByIdAsync calls be answered without a request. Cached items
 * never expire: a later list fetch overwrites items with the same id, but it does not remove items
 * that are missing from the new list. Exceptions, including cancellation, are caught and returned
 * as Success false.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Notifications;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications.News;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Notifications.News
{
    /// <summary>
    /// Fetches the news list from the server on each request; a single item is served from the
    /// repository first and only fetched when the cache has nothing for it.
    /// </summary>
    public sealed class NewsService : INewsService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;
        /// <summary>
        /// Written by both fetch methods and read only by GetNewsByIdAsync.
        /// </summary>
        private readonly INewsRepository _repository;

        public NewsService(
            IRestApiClient apiClient,
            INewsRepository repository)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _logger = LogManager.Instance.GetLogger("NewsService");
        }

        public async Task<ApiResponse<IEnumerable<Core.Models.Notifications.News.News>>> GetAllNewsAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug("Fetching all news.");
                // The list is always fetched (Refresh, a new login); every fetched item is stored
                // so GetNewsByIdAsync finds it in the cache.
                var news = await _apiClient.GetAsync<IEnumerable<Core.Models.Notifications.News.News>>(
                    "/api/News/All", cancellationToken);

                if (news != null)
                {
                    foreach (var item in news)
                    {
                        // AddOrUpdate lets a refetched item replace the older copy under the same
                        // id.
                        _repository.AddOrUpdate(item);
                    }
                    _logger.Debug("Fetched news from API.");
                    return new ApiResponse<IEnumerable<Core.Models.Notifications.News.News>>
                    {
                        Success = true,
                        Data = news
                    };
                }

                // Unlike MailService, a null list counts as success with an empty array, so
                // callers see no news rather than an error.
                _logger.Debug("News endpoint returned no content; treating as empty success.");
                return new ApiResponse<IEnumerable<Core.Models.Notifications.News.News>>
                {
                    Success = true,
                    Data = Array.Empty<Core.Models.Notifications.News.News>()
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error fetching news.", ex);
                return new ApiResponse<IEnumerable<Core.Models.Notifications.News.News>>
                {
                    Success = false,
                    Message = $"Error fetching news: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<Core.Models.Notifications.News.News>> GetNewsByIdAsync(
            ulong newsId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Fetching news by id: {newsId}.");
                var cached = _repository.Get(newsId);
                // A cache hit returns without any request and ignores cancellationToken, even if
                // the server copy has changed since.
                if (cached != null)
                {
                    _logger.Debug($"Returned cached news: {newsId}.");
                    return new ApiResponse<Core.Models.Notifications.News.News>
                    {
                        Success = true,
                        Data = cached
                    };
                }

                // The URL is the list path with the id appended; for example, newsId 42 requests
                // "/api/News/All/42".
                var news = await _apiClient.GetAsync<Core.Models.Notifications.News.News>($"{"/api/News/All"}/{newsId}",
                    cancellationToken);

                if (news != null)
                {
                    // Stored so that the next request for this id is a cache hit.
                    _repository.AddOrUpdate(news);
                    _logger.Debug($"Fetched news from API: {newsId}.");
                    return new ApiResponse<Core.Models.Notifications.News.News>
                    {
                        Success = true,
                        Data = news
                    };
                }

                _logger.Warning($"Failed to fetch news {newsId}: empty response.");
                // For a single item, a null response is a failure, in contrast to the
                // empty-success rule for the list.
                return new ApiResponse<Core.Models.Notifications.News.News>
                {
                    Success = false,
                    Message = "Failed to fetch news"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching news {newsId}.", ex);
                return new ApiResponse<Core.Models.Notifications.News.News>
                {
                    Success = false,
                    Message = $"Error fetching news: {ex.Message}"
                };
            }
        }
    }
}
