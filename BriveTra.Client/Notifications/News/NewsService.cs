/*
 * Loads the news feed over REST, replaces the NewsRepository contents with the reply, and returns
 * the repository's view of it. A null reply gives an error response and keeps the previous news.
 */
using BriveTra.Core.Constants;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Notifications.News;

namespace BriveTra.Notifications.News
{
    /// <summary>
    /// The broker's news feed.
    /// </summary>
    public sealed class NewsService
    {
        private readonly IRestApiClient _apiClient;
        private readonly NewsRepository _repository;

        public NewsService(IRestApiClient apiClient, NewsRepository repository)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<ApiResponse<IEnumerable<NewsItem>>> GetAllNewsAsync(CancellationToken cancellationToken = default)
        {
            // Posts an empty object body, since the feed takes no parameters.
            var news = await _apiClient.PostAsync<object, List<NewsItem>>(ApiEndpoints.NewsAll, new { }, cancellationToken);
            if (news == null)
                return ApiResponse<IEnumerable<NewsItem>>.ErrorResponse("Failed to load news");

            _repository.ReplaceAll(news);
            // Returns the repository's view, not the raw reply. That view is sorted newest first
            // with duplicate ids collapsed, so its count can be smaller than the reply's.
            return ApiResponse<IEnumerable<NewsItem>>.SuccessResponse(_repository.GetAll());
        }
    }
}
