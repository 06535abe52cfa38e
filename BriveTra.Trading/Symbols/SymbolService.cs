/*
 * Serves symbol lookups cache-first: each read checks the injected ISymbolRepository, and only on
 * a miss posts a request carrying the session's ClientId to the server, then writes what comes
 * back into the repository so later calls are answered locally. The full list is trusted from
 * cache only after one successful bulk fetch, tracked by a flag, and search falls back to that
 * bulk fetch when the repository has no match. Every async method catches all exceptions,
 * cancellation included, and reports them as a failed ApiResponse instead of throwing. The group
 * tree is fetched fresh on each call, and the GetCached methods never reach the server.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Trading.Symbols;

/// <summary>
/// Reads symbols from the repository first and only calls the server API when the cache has
/// nothing, storing what comes back.
/// </summary>
public sealed class SymbolService : ISymbolService
{
    private readonly IRestApiClient _apiClient;
    private readonly ISymbolRepository _repository;
    private readonly FileLogger _logger;
    /// <summary>
    /// Set once a bulk fetch succeeds and never cleared here; volatile so a value written after an
    /// awaited call on one thread is seen by calls running on other threads.
    /// </summary>
    private volatile bool _allSymbolsLoaded;

    public SymbolService(
        IRestApiClient apiClient,
        ISymbolRepository repository)
    {
        // Null dependencies fail at construction with ArgumentNullException, not later on the
        // first fetch.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = LogManager.Instance.GetLogger(nameof(SymbolService));
    }

    public async Task<ApiResponse<IEnumerable<Symbol>>> GetAllSymbolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug("Fetching all symbols.");

            // GetAll hands back a copy, so this same list can be probed for emptiness below and
            // still be returned whole as Data.
            var cachedSymbols = _repository.GetAll();
            var hasData = false;
            // Stops at the first element, so only emptiness is checked and the snapshot is not
            // counted.
            foreach (var _ in cachedSymbols)
            {
                hasData = true;
                break;
            }

            // Cached symbols count as a full list only once the full list has been fetched; until
            // then, or while the repository is empty, the API is called.
            if (hasData && _allSymbolsLoaded)
            {
                _logger.Debug("Returned cached symbols.");
                return new ApiResponse<IEnumerable<Symbol>> { Success = true, Data = cachedSymbols };
            }

            // ClientId is read from the session at call time, so each request carries whatever the
            // session holds at that moment.
            var clientId = SessionContextManager.Instance.ClientId;
            var request = new { ClientId = clientId };
            var response = await _apiClient.PostAsync<object, IEnumerable<Symbol>>(
                "/api/Symbols/All", request, cancellationToken);

            // A null response means failure; an empty but non-null list still counts as success
            // and adds nothing to the repository.
            if (response != null)
            {
                // AddRange only adds ids and names not yet stored, so a symbol already cached
                // keeps its cached copy, while the caller receives the server's copy in Data.
                _repository.AddRange(response);
                // Set only after the symbols are stored, so another call that sees the flag also
                // finds them in the repository; after a Clear the empty repository forces a new
                // fetch even though the flag stays true.
                _allSymbolsLoaded = true;
                _logger.Debug("Fetched symbols from API.");

                return new ApiResponse<IEnumerable<Symbol>>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning("Failed to fetch symbols: empty response.");

            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = "Failed to fetch symbols"
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException, so a cancelled token
            // gives Success false with the cancellation message rather than a thrown exception.
            _logger.Error("Error fetching symbols.", ex);

            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = "Error fetching symbols: " + ex.Message
            };
        }
    }

    public async Task<ApiResponse<IEnumerable<SymbolsGroup>>> GetTreeSymbolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug("Fetching symbol tree.");

            // The group tree is never cached, so each call goes to the server.
            var response = await _apiClient.GetAsync<IEnumerable<SymbolsGroup>>(
                "/api/SymbolsGroup/All", cancellationToken);

            // Besides an exception, a null body is the only failure case; an empty group list is
            // returned as success.
            if (response != null)
            {
                _logger.Debug("Fetched symbol tree.");

                return new ApiResponse<IEnumerable<SymbolsGroup>>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning("Failed to fetch symbol tree: empty response.");

            return new ApiResponse<IEnumerable<SymbolsGroup>>
            {
                Success = false,
                Message = "Failed to fetch symbols"
            };
        }
        catch (Exception ex)
        {
            _logger.Error("Error fetching symbol tree.", ex);

            return new ApiResponse<IEnumerable<SymbolsGroup>>
            {
                Success = false,
                Message = "Error fetching symbols: " + ex.Message
            };
        }
    }

    public async Task<ApiResponse<Symbol>> GetSymbolByIdAsync(SymbolId symbolId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching symbol by id: {symbolId}.");

            // Check repository first
            var cachedSymbol = _repository.Get(symbolId);
            if (cachedSymbol != null)
            {
                _logger.Debug($"Returned cached symbol: {symbolId}.");
                return new ApiResponse<Symbol> { Success = true, Data = cachedSymbol };
            }

            var clientId = SessionContextManager.Instance.ClientId;
            var request = new GetSymbolByIdRequest
            {
                ClientId = clientId,
                Id = symbolId
            };
            var response = await _apiClient.PostAsync<object, Symbol>(
                "/api/Symbols/SymbolById", request, cancellationToken);

            // The reply is stored under its own Id and Name, so later cache hits for symbolId
            // depend on the server returning a symbol with that same id.
            if (response != null)
            {
                // AddOrUpdate replaces any entry with the same id and drops its old name from the
                // name index.
                _repository.AddOrUpdate(response);
                _logger.Debug($"Fetched symbol from API: {symbolId}.");

                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning($"Failed to fetch symbol {symbolId}: empty response.");

            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Failed to fetch symbol"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching symbol {symbolId}.", ex);

            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Error fetching symbol: " + ex.Message
            };
        }
    }

    public async Task<ApiResponse<Symbol>> GetSymbolByNameAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        try
        {
            // Rejected before the cache lookup and the API call, so a blank name never reaches the
            // server.
            if (string.IsNullOrWhiteSpace(symbolName))
            {
                _logger.Warning("Symbol name was empty when fetching by name.");
                return new ApiResponse<Symbol>
                {
                    Success = false,
                    Message = "Symbol name cannot be empty"
                };
            }

            // Check repository first
            var cachedSymbol = _repository.GetByName(symbolName);
            // The repository matches names ignoring case, so a lowercase request finds an entry
            // stored in uppercase without any server call.
            if (cachedSymbol != null)
            {
                _logger.Debug($"Returned cached symbol by name: {symbolName}.");
                return new ApiResponse<Symbol> { Success = true, Data = cachedSymbol };
            }

            var clientId = SessionContextManager.Instance.ClientId;
            var request = new GetSymbolByNameRequest
            {
                ClientId = clientId,
                Name = symbolName
            };
            var response = await _apiClient.PostAsync<object, Symbol>(
                "/api/Symbols/SymbolByName", request, cancellationToken);
            

            if (response != null)
            {
                // Unlike the bulk fetch, this replaces any cached copy with the server's and
                // indexes it under the returned Name, which may differ in case from symbolName.
                _repository.AddOrUpdate(response);
                _logger.Debug($"Fetched symbol from API by name: {symbolName}.");

                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning($"Failed to fetch symbol {symbolName}: empty response.");

            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Failed to fetch symbol"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching symbol by name {symbolName}.", ex);

            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Error fetching symbol: " + ex.Message
            };
        }
    }

    public async Task<ApiResponse<IEnumerable<Symbol>>> SearchSymbolsAsync(string query, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Searching symbols with query: {query}.");

            // First search in repository
            var cachedResults = _repository.Search(query);

            // Search builds a new list in both of its branches, so stopping at the first element
            // only tests for emptiness and the list can still be handed out whole.
            var hasCachedResults = false;
            foreach (var _ in cachedResults)
            {
                hasCachedResults = true;
                break;
            }

            // A blank query makes Search return every symbol, so here the whole cache is returned
            // whenever it is non-empty, even before any bulk fetch has run.
            if (hasCachedResults)
            {
                _logger.Debug($"Returned cached symbol search results for query: {query}.");
                return new ApiResponse<IEnumerable<Symbol>> { Success = true, Data = cachedResults };
            }

            // If nothing in repository, fetch all symbols and then search again
            await GetAllSymbolsAsync(cancellationToken);
            // The bulk fetch's outcome is not inspected: whether it failed or the query simply
            // matches nothing, the result is Success true with an empty list. Once the full list
            // is loaded, that inner call is answered from cache, so repeated misses do not reach
            // the server.
            cachedResults = _repository.Search(query);
            _logger.Debug($"Fetched symbol search results from cache after refresh for query: {query}.");

            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = true,
                Data = cachedResults
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error searching symbols with query {query}.", ex);

            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = "Error searching symbols: " + ex.Message
            };
        }
    }

    public IEnumerable<Symbol> GetCachedSymbols()
    {
        _logger.Debug("Fetching cached symbols.");
        // No server call is made; before any fetch this yields an empty list.
        return _repository.GetAll();
    }

    public Symbol? GetCachedSymbol(SymbolId symbolId)
    {
        _logger.Debug($"Fetching cached symbol: {symbolId}.");
        // Null for an id not yet stored; unlike GetSymbolByIdAsync there is no server fallback.
        return _repository.Get(symbolId);
    }

    public Symbol? GetCachedSymbolByName(string symbolName)
    {
        _logger.Debug($"Fetching cached symbol by name: {symbolName}.");
        // A blank name yields null here, where GetSymbolByNameAsync returns a failure message
        // instead.
        return _repository.GetByName(symbolName);
    }
}
