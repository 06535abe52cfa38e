/*
 * Serves position data from a repository used as a cache, and goes to the REST API through the
 * client when the cache has nothing for the request or when the call changes server state.
 * Positions fetched in bulk or cached by hand pass through ApplyPositionDefaults, which sets
 * symbol digits and asks PositionCalculator for margin, before they are stored with AddOrUpdate.
 * Close calls remove cache entries only after the server returns true, so a failed close leaves
 * the cache as it was. Each public async method catches every exception and returns an ApiResponse
 * with Success false and the exception message, so callers check Success rather than catching.
 */
using BriveTra.Infrastructure.Logging;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Trading;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Service for position operations.
/// </summary>
public sealed class PositionService : IPositionService
{
    private readonly IRestApiClient _apiClient;
    private readonly IPositionRepository _repository;
    private readonly PositionCalculator _calculator;
    private readonly ISymbolRepository _symbolRepository;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly FileLogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionService"/> class.
    /// </summary>
    /// <param name="apiClient">The API client.</param>
    /// <param name="repository">The position repository.</param>
    /// <param name="calculator">The position calculator.</param>
    /// <param name="symbolRepository">The symbol repository.</param>
    public PositionService(
        IRestApiClient apiClient,
        IPositionRepository repository,
        PositionCalculator calculator,
        ISymbolRepository symbolRepository)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        // Shared singleton, so symbol parameters loaded elsewhere are visible here; an entry that
        // has not been loaded yet makes ApplyPositionDefaults skip the margin step.
        _symbolParametersCache = SymbolParametersCache.Instance;
        _logger = LogManager.Instance.GetLogger(nameof(PositionService));
    }

    /// <summary>
    /// Gets all positions from cache, or fetches from API if cache is empty.
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response containing all positions.</returns>
    public async Task<ApiResponse<IEnumerable<Position>?>> GetAllPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching all positions for account: {accountId}.");

            // Reads only the cache for this account; the API is consulted only when this yields
            // nothing.
            var cachedPositions = _repository.GetByAccountId(accountId);
            var hasCachedPositions = false;

            // Stops at the first element: it only tests whether at least one cached position
            // exists, without enumerating the rest.
            foreach (var _ in cachedPositions)
            {
                hasCachedPositions = true;
                break;
            }

            // One cached position is enough for a cache hit, so positions for this account that
            // are missing from the cache are not fetched on this path; GetAllPositionsFromApiAsync
            // goes to the API regardless.
            if (hasCachedPositions)
            {
                _logger.Debug($"Returned cached positions for account: {accountId}.");
                // Defaults are reapplied on every cache hit, so digits and margin reflect the
                // symbol and parameter data current at the time of the call.
                ApplyPositionDefaults(cachedPositions);
                return new ApiResponse<IEnumerable<Position>?>
                {
                    Success = true,
                    Data = cachedPositions
                };
            }

            // Reached only when the account has no cached positions, e.g. before the first fetch
            // or after CloseAllPositionsAsync removed them.
            return await FetchPositionsFromApiAsync(accountId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching positions for account {accountId}.", ex);
            return new ApiResponse<IEnumerable<Position>?>
            {
                Success = false,
                Message = $"Error fetching positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Gets all positions directly from API (no cache).
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response containing all positions.</returns>
    public Task<ApiResponse<IEnumerable<Position>?>> GetAllPositionsFromApiAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        // Skips the cache read, but the fetch still writes its results into the repository.
        return FetchPositionsFromApiAsync(accountId, cancellationToken);
    }

    /// <summary>
    /// Applies symbol defaults and margin values to positions.
    /// </summary>
    private void ApplyPositionDefaults(IEnumerable<Position> positions)
    {
        // Works per position: a missing symbol skips the position entirely, and missing symbol
        // parameters skip only the margin calculation, so one bad symbol does not stop the others.
        foreach (var position in positions)
        {
            var symbol = _symbolRepository.Get(position.SymbolId);
            if (symbol == null)
            {
                _logger.Warning($"Symbol not found for position {position.Id} with SymbolId {position.SymbolId}. Skipping position defaults.");
                continue;
            }

            // Set before the parameters check, so a position keeps correct digits even when its
            // margin cannot be calculated.
            position.SymbolDigits = symbol.Digits;

            var symbolParameters = _symbolParametersCache.Get(symbol.Id);
            if (symbolParameters == null)
            {
                _logger.Warning($"SymbolParameters not found for symbol {symbol.Name} (ID: {symbol.Id}) for position {position.Id}. This may happen due to network issues. Skipping margin calculation.");
                continue;
            }

            // The reference symbol is looked up in the same repository; its parameters are fetched
            // only when it exists, otherwise referenceSymbolParameters stays null.
            var referenceSymbol = _symbolRepository.Get(symbol.ReferenceSymbolId);
            var referenceSymbolParameters = referenceSymbol != null ? _symbolParametersCache.Get(symbol.ReferenceSymbolId) : null;

            _calculator.CalculatePositionMargin(position, symbol, symbolParameters, referenceSymbol!, referenceSymbolParameters);
        }
    }

    /// <summary>
    /// Fetches all positions from API and updates cache.
    /// </summary>
    private async Task<ApiResponse<IEnumerable<Position>?>> FetchPositionsFromApiAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching positions from API for account: {accountId}.");

            // A null result counts as failure. A non-null empty collection is a success with no
            // data cached, so the next GetAllPositionsAsync for the account calls the API again.
            var response = await _apiClient.PostAsync<object, IEnumerable<Position>>("/api/Positions/All", new { AccountId = accountId }, cancellationToken);

            if (response != null)
            {
                // Applied before caching so the stored entries already carry digits and margin.
                ApplyPositionDefaults(response);
                foreach (var position in response)
                {
                    // Replaces entries by Id; cached positions the API no longer returns are not
                    // removed here.
                    _repository.AddOrUpdate(position);
                }

                _logger.Debug($"Fetched positions from API for account: {accountId}.");
                return new ApiResponse<IEnumerable<Position>?>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning($"Failed to fetch positions for account {accountId}: empty response.");
            return new ApiResponse<IEnumerable<Position>?>
            {
                Success = false,
                Message = "Failed to fetch positions"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching positions from API for account {accountId}.", ex);
            return new ApiResponse<IEnumerable<Position>?>
            {
                Success = false,
                Message = $"Error fetching positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Gets a position by ID, from cache or API.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response containing position.</returns>
    public async Task<ApiResponse<Position?>> GetPositionAsync(TicketId positionId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching position: {positionId}.");

            // A cache hit is returned as stored, without reapplying symbol defaults.
            var cachedPosition = _repository.Get(positionId);
            if (cachedPosition != null)
            {
                _logger.Debug($"Returned cached position: {positionId}.");
                return new ApiResponse<Position?>
                {
                    Success = true,
                    Data = cachedPosition
                };
            }

            // The position id is sent under the OrderId key. The returned position is cached as
            // received: ApplyPositionDefaults is not called on this path, unlike the bulk fetch
            // and CachePosition.
            var response = await _apiClient.PostAsync<object, Position>("/api/Positions/Position", new { OrderId = positionId }, cancellationToken);

            if (response != null)
            {
                _repository.AddOrUpdate(response);
                _logger.Debug($"Fetched position from API: {positionId}.");
                return new ApiResponse<Position?>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning($"Failed to fetch position {positionId}: empty response.");
            return new ApiResponse<Position?>
            {
                Success = false,
                Message = "Failed to fetch position"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching position {positionId}.", ex);
            return new ApiResponse<Position?>
            {
                Success = false,
                Message = $"Error fetching position: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Closes a position.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response indicating success or failure.</returns>
    public async Task<ApiResponse<bool>> ClosePositionAsync(TicketId positionId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing position: {positionId}.");

            // The endpoint returns a bool; only true counts as success, and false takes the
            // failure branch below.
            var response = await _apiClient.PostAsync<object, bool>("/api/MarketOrders/Close", new { OrderId = positionId }, cancellationToken);

            if (response)
            {
                // Removal happens only after the server confirms; the return value is ignored, so
                // a position that was never cached still yields success.
                _repository.Remove(positionId);
                _logger.Debug($"Closed position: {positionId}.");
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }

            _logger.Warning($"Failed to close position {positionId}: empty response.");
            return new ApiResponse<bool>
            {
                Success = false,
                Message = "Failed to close position"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing position {positionId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing position: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Closes all positions for an account and a symbol.
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <param name="symbolId">The symbol ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response indicating success or failure.</returns>
    public async Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing positions for account {accountId} and symbol {symbolId}.");

            // Works from the cache, so only positions this service already holds for the account
            // are closed; an empty cache yields success with nothing closed.
            var positions = _repository.GetByAccountId(accountId);
            // Starts true and only ever turns false. For example, with three matching positions
            // where the second close fails, the other two are still attempted and the result is
            // Success false, Data false.
            var allClosed = true;
            foreach (var position in positions)
            {
                // Each match is closed with its own awaited API call, one after another;
                // ClosePositionAsync removes each closed position from the cache and returns
                // failures as responses rather than throwing, so one failure does not stop the
                // loop.
                if (position.SymbolId == symbolId)
                {
                    // Any failed close makes the overall result a failure.
                    var closeResult = await ClosePositionAsync(position.Id, cancellationToken);
                    if (!closeResult.Success)
                        allClosed = false;
                }
            }

            return new ApiResponse<bool>
            {
                Success = allClosed,
                Data = allClosed,
                Message = allClosed ? null : "Failed to close one or more positions"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing positions for account {accountId} and symbol {symbolId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Closes all positions for an account.
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response indicating success or failure.</returns>
    public async Task<ApiResponse<bool>> CloseAllPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing all positions for account: {accountId}.");

            // One batch request closes every position for the account on the server, including
            // ones not in the cache.
            var response = await _apiClient.PostAsync<object, bool>("/api/Batch/CloseAllMarketOrders", new { AccountId = accountId }, cancellationToken);

            // On true, only this account's cached positions are removed; other accounts' entries
            // stay.
            if (response)
            {
                // Removes only this account's positions, not the whole cache.
                foreach (var position in _repository.GetByAccountId(accountId))
                {
                    _repository.Remove(position.Id);
                }
                _logger.Debug($"Closed all positions for account: {accountId}.");
                return new ApiResponse<bool>
                {
                    Success = true,
                    Data = true
                };
            }

            _logger.Warning($"Failed to close all positions for account {accountId}: empty response.");
            return new ApiResponse<bool>
            {
                Success = false,
                Message = "Failed to close all positions"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing all positions for account {accountId}.", ex);
            return new ApiResponse<bool>
            {
                Success = false,
                Message = $"Error closing all positions: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Updates position SL/TP.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <param name="stopLoss">The new stop loss.</param>
    /// <param name="takeProfit">The new take profit.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Response containing updated position.</returns>
    public async Task<ApiResponse<Position?>> UpdatePositionSLTPAsync(TicketId positionId, double? stopLoss, double? takeProfit, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Updating SL/TP for position: {positionId}.");

            // Sends the position id with both values, null ones included, and expects the updated
            // position back; the result is cached as received, without ApplyPositionDefaults.
            var response = await _apiClient.PostAsync<object, Position>("/api/SLTPOrders/New", new { OrderId = positionId, StopLoss = stopLoss, TakeProfit = takeProfit }, cancellationToken);

            if (response != null)
            {
                _repository.AddOrUpdate(response);
                _logger.Debug($"Updated SL/TP for position: {positionId}.");
                return new ApiResponse<Position?>
                {
                    Success = true,
                    Data = response
                };
            }

            _logger.Warning($"Failed to update SL/TP for position {positionId}: empty response.");
            return new ApiResponse<Position?>
            {
                Success = false,
                Message = "Failed to update position SL/TP"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error updating SL/TP for position {positionId}.", ex);
            return new ApiResponse<Position?>
            {
                Success = false,
                Message = $"Error updating position SL/TP: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Gets cached positions (synchronous).
    /// </summary>
    /// <returns>All cached positions.</returns>
    public IEnumerable<Position> GetCachedPositions()
    {
        _logger.Debug("Fetching cached positions.");
        // Returns every cached position across all accounts, with no API call and no defaults
        // applied.
        return _repository.GetAll();
    }

    /// <summary>
    /// Gets a cached position by ID (synchronous).
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <returns>Position if cached; otherwise null.</returns>
    public Position? GetCachedPosition(TicketId positionId)
    {
        _logger.Debug($"Fetching cached position: {positionId}.");
        return _repository.Get(positionId);
    }

    /// <summary>
    /// Caches a position.
    /// </summary>
    /// <param name="position">The position.</param>
    public void CachePosition(Position position)
    {
        // A null position is ignored silently instead of throwing.
        if (position == null)
            return;

        // Wrapped in a one-element array to reuse the same per-position defaults logic, and
        // applied before the position is stored so the cache entry carries digits and margin.
        ApplyPositionDefaults(new[] { position });

        _repository.AddOrUpdate(position);
    }
}
