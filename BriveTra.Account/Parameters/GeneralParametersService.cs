/*
 * Loads the client's general parameters from the server and keeps them in the shared
 * ParametersCache singleton. LoadGeneralParametersAsync returns the cached value unless
 * forceRefresh is set. Otherwise it posts the session's client id and caches a non-null result. A
 * null reply leaves any earlier cached value in place. The remaining methods only read or clear
 * the cache. Because the cache is process-wide, clearing it here also drops the symbol parameters
 * that SymbolParametersService relies on.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Parameters
{
    /// <summary>
    /// Service for managing general parameters operations
    /// </summary>
    public sealed class GeneralParametersService
    {
        private readonly IRestApiClient _apiClient;
        private readonly ParametersCache _cache;
        private readonly FileLogger _logger;

        public GeneralParametersService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // This is the process-wide singleton, so every instance of this service and of
            // SymbolParametersService sees the same cached data.
            _cache = ParametersCache.Instance;
            _logger = LogManager.Instance.GetLogger(nameof(GeneralParametersService));
        }

        /// <summary>
        /// Loads general parameters from API
        /// </summary>
        public async Task<GeneralParameters?> LoadGeneralParametersAsync(
            bool forceRefresh = false,
            CancellationToken cancellationToken = default)
        {
            // With forceRefresh false and a value already cached, no request is made. With
            // forceRefresh true the API is called, and the cache is overwritten only if the reply
            // is non-null.
            if (!forceRefresh && _cache.HasGeneralParameters())
            {
                _logger.Info("Returning cached general parameters");
                return _cache.GetGeneralParameters();
            }

            _logger.Info("Fetching general parameters from API");

            try
            {
                // Get current user ID from session context
                var userId = SessionContextManager.Instance.ClientId;

                // The body carries only the session's client id, under the property name Id.
                var request = new
                {
                    Id = userId
                };

                // Call API endpoint: POST /api/Clients/GeneralParameters
                var response = await _apiClient.PostAsync<object, GeneralParameters>(
                    "/api/Clients/GeneralParameters",
                    request,
                    cancellationToken);

                if (response != null)
                {
                    _cache.SetGeneralParameters(response);
                    _logger.Info("General parameters loaded and cached");
                    return response;
                }

                _logger.Warning("No general parameters received");
                // A null reply is not cached, so the next call without forceRefresh asks the API
                // again.
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load general parameters", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets cached general parameters without API call
        /// </summary>
        public GeneralParameters? GetCachedGeneralParameters()
        {
            return _cache.GetGeneralParameters();
        }

        /// <summary>
        /// Checks if general parameters are cached
        /// </summary>
        public bool HasCachedParameters()
        {
            return _cache.HasGeneralParameters();
        }

        /// <summary>
        /// Clears cached general parameters
        /// </summary>
        public void ClearCache()
        {
            // This clears the whole shared cache, symbol parameters included, not only the general
            // parameters.
            _cache.ClearCache();
            _logger.Info("General parameters cache cleared");
        }
    }
}
