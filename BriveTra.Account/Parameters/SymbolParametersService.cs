/*
 * Fetches the per-symbol trading parameters for the session's client and serves them from the
 * shared ParametersCache. LoadSymbolParametersAsync calls the server only while the cache holds no
 * symbols. It caches the result only when the server returns a non-empty list. The lookup, count
 * and clear methods work on that same cache. They return nothing until a load has succeeded or
 * other code has filled the cache.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Parameters
{
    /// <summary>
    /// Holds no symbol data of its own; everything lives in ParametersCache.Instance.
    /// </summary>
    public sealed class SymbolParametersService
    {
        private readonly IRestApiClient _apiClient;
        private readonly ParametersCache _cache;
        private readonly FileLogger _logger;

        public SymbolParametersService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _cache = ParametersCache.Instance;
            _logger = LogManager.Instance.GetLogger(nameof(SymbolParametersService));
        }

        public async Task<List<SymbolParameters>> LoadSymbolParametersAsync(CancellationToken cancellationToken = default)
        {
            // There is no refresh flag here. Once any symbol is cached, the API is not called
            // again until the cache is cleared.
            if (_cache.HasSymbolParameters())
            {
                // Returns a new list copied from the cache, not the list that was originally
                // loaded.
                return _cache.GetAllSymbolParameters();
            }

            try
            {
                var clientId = SessionContextManager.Instance.ClientId;

                var request = new
                {
                    Id = clientId
                };

                // Call API endpoint: POST /api/Clients/SymbolsParameters
                var response = await _apiClient.PostAsync<object, List<SymbolParameters>>(
                    "/api/Clients/SymbolsParameters",
                    request,
                    cancellationToken);

                // An empty list counts as no data. It is not cached, so the next call asks the
                // server again.
                if (response != null && response.Count > 0)
                {
                    _cache.SetSymbolParameters(response);

                    _logger.Info($"Symbol parameters loaded and cached  Count: {response.Count}");

                    // The caller receives the server's own list, while the cache keeps a separate
                    // dictionary built from it.
                    return response;
                }

                _logger.Warning("No symbol parameters received");
                // Returns an empty list rather than null, so callers can enumerate the result
                // without a null check.
                return new List<SymbolParameters>();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to load symbol parameters", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets parameters for a specific symbol
        /// </summary>
        public SymbolParameters? GetSymbolParameters(SymbolId symbolId)
        {
            return _cache.GetSymbolParameters(symbolId);
        }

        /// <summary>
        /// Gets all cached symbol parameters
        /// </summary>
        public List<SymbolParameters> GetAllSymbolParameters()
        {
            return _cache.GetAllSymbolParameters();
        }

        /// <summary>
        /// Checks if symbol parameters are cached
        /// </summary>
        public bool HasCachedParameters()
        {
            return _cache.HasSymbolParameters();
        }

        /// <summary>
        /// Gets count of cached symbols
        /// </summary>
        public int GetSymbolCount()
        {
            return _cache.GetSymbolParametersCount();
        }

        /// <summary>
        /// Clears cached symbol parameters
        /// </summary>
        public void ClearCache()
        {
            // This clears the entire shared cache, so the cached general parameters are lost as
            // well.
            _cache.ClearCache();
            _logger.Info("Symbol parameters cache cleared");
        }
    }
}
