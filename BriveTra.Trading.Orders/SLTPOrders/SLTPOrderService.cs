using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Trading.Symbols;
using BriveTra.Infrastructure.Session;
using BriveTra.Infrastructure.Logging;
using BriveTra.Core.Models.Trading.Positions;

namespace BriveTra.Trading.Orders.SLTPOrders
{
    /// <summary>
    /// Facilitates communication with the server for SL/TP order operations.
    /// </summary>
    public sealed class SLTPOrderService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;
        private readonly IPositionRepository _positionRepository;
        private readonly SLTPOrderRepository _repository;
        private readonly ISymbolRepository _symbolRepository;

        public SLTPOrderService(
            IRestApiClient apiClient,
            SLTPOrderRepository repository,
            IPositionRepository positionRepository,
            ISymbolRepository symbolRepository
        )
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
            _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
            _logger = LogManager.Instance.GetLogger("SLTPOrderService");
        }

        #region Public Methods

        /// <summary>
        /// Fetches all SL/TP orders from the server and updates local cache.
        /// </summary>
        public async Task<ApiResponse<IEnumerable<SLTPOrder>>> GetAllSLTPOrdersAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug("Fetching all SL/TP orders.");

                AccountId param = SessionContextManager.Instance.AccountId;
                IEnumerable<SLTPOrder> response = await _apiClient
                    .PostAsync<object, IEnumerable<SLTPOrder>>(
                        "/api/SLTPOrders/All",
                        new ApiRequest<AccountId>(param),
                        cancellationToken
                    );

                // An empty but non-null list still counts as success; only null is treated as
                // failure. Orders missing from the response are not removed from the cache.
                if (response != null)
                {
                    foreach (SLTPOrder item in response)
                    {
                        _repository.AddOrUpdate(item);
                    }
                    _logger.Debug("Fetched SL/TP orders from API.");
                    return new ApiResponse<IEnumerable<SLTPOrder>>
                    {
                        Success = true,
                        Data = response
                    };
                }
                

                _logger.Warning("Failed to fetch SL/TP orders: empty response.");
                return new ApiResponse<IEnumerable<SLTPOrder>>
                {
                    Success = false,
                    Message = "Failed to fetch SL/TP orders"
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error fetching SL/TP orders.", ex);
                return new ApiResponse<IEnumerable<SLTPOrder>>
                {
                    Success = false,
                    Message = "Error fetching SL/TP orders: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Fetches a specific SL/TP order by ID from the server or cache.
        /// </summary>
        public async Task<ApiResponse<SLTPOrder>> GetSLTPOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Debug($"Fetching SL/TP order: {orderId}.");
                
                // First try to get from cache
                SLTPOrder cachedOrder = _repository.Get(orderId);
                // A cache hit never contacts the server, so a cached order can be stale until the
                // next fetch, update or delete.
                if (cachedOrder != null)
                {
                    _logger.Debug($"Returned cached SL/TP order: {orderId}.");
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = cachedOrder
                    };
                }

                GetSLTPOrderRequest param = new GetSLTPOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    Id = orderId
                };

                SLTPOrder response = await _apiClient
                    .PostAsync<object, SLTPOrder>(
                        "/api/SLTPOrders/Order",
                        param,
                        cancellationToken
                    );


                if (response != null)
                {
                    _repository.AddOrUpdate(response);
                    _logger.Debug($"Fetched SL/TP order from API: {orderId}.");
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = response
                    };
                }

                _logger.Warning($"Failed to fetch SL/TP order {orderId}: empty response.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Failed to fetch SL/TP order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching SL/TP order {orderId}.", ex);
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Error fetching SL/TP order: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Gets an SL/TP order for a specific position from cache.
        /// </summary>
        public SLTPOrder GetSLTPOrderByPositionId(TicketId positionId)
        {
            _logger.Debug($"Getting cached SL/TP order for position: {positionId}.");
            // Returns the first cached order for the position and ignores any others; the result
            // is null when the position has none.
            foreach (SLTPOrder order in _repository.GetByPositionId(positionId))
            {
                return order;
            }
            return null;
        }

        /// <summary>
        /// Normalizes an order level: a missing or non-positive level counts as
        /// not set and becomes <c>null</c>.
        /// </summary>
        private static double? NormalizeLevel(double? level)
        {
            // A null level compares false with 0, so both null and values such as 0 or -1.5 become
            // null.
            return level > 0 ? level : null;
        }

        /// <summary>
        /// Creates a new SL/TP order for a position.
        /// </summary>
        public async Task<ApiResponse<SLTPOrder>> CreateOrderAsync(
            TicketId positionId,
            double amount,
            double? stopLoss = null,
            double? takeProfit = null,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                // Pre-flight tradability guard. When the position is not cached the
                // guard is skipped and the server's own validation decides.
                Position guardedPosition = _positionRepository.Get(positionId);
                // CheckClose is used here too: adding protection to a position is gated like
                // closing it.
                if (guardedPosition != null)
                {
                    SymbolTradabilityResult tradability = TradabilityGuard.CheckClose(
                        _symbolRepository,
                        guardedPosition.SymbolId
                    );
                    if (!tradability.IsAllowed)
                    {
                        _logger.Warning(
                            $"New SL/TP order rejected pre-flight for position {positionId}: " +
                            $"{tradability.Reason}."
                        );
                        return TradabilityGuard.ToErrorResponse<SLTPOrder>(tradability, "New SL/TP order");
                    }
                }

                // Non-positive levels are sent as null.
                stopLoss = NormalizeLevel(stopLoss);
                takeProfit = NormalizeLevel(takeProfit);

                _logger.Debug($"Creating SL/TP order for position: {positionId}.");
                
                AccountId accountId = SessionContextManager.Instance.AccountId;
                NewSLTPOrderRequest request = new NewSLTPOrderRequest
                {
                    AccountId = accountId,
                    PositionId = positionId,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit
                };

                ApiHttpResult<SLTPOrder> result = await _apiClient
                    .PostWithStatusAsync<object, SLTPOrder>(
                        "/api/SLTPOrders/New",
                        request,
                        cancellationToken
                    );


                // Only create uses the status-aware call, so the server's error body can be parsed
                // into an error code and message and the placeholder retry can be tried.
                if (!result.IsSuccessStatusCode)
                {
                    ApiResponse<SLTPOrder> parsed = ServerErrorParser.ToErrorResponse<SLTPOrder>(
                        result.RawContent,
                        "New SL/TP order"
                    );
                    _logger.Warning(
                        $"New SL/TP order rejected by server ({result.StatusCode}) for position {positionId}: " +
                        $"{parsed.ErrorCode ?? "-"} — {parsed.Message}"
                    );

                    // A stop-loss-only request may be refused; retry it with a
                    // placeholder take-profit that is removed again by an update.
                    ApiResponse<SLTPOrder> placeholderOrder = await TryCreateStopLossOnlyViaPlaceholderAsync(
                        guardedPosition, positionId, amount, stopLoss, takeProfit, cancellationToken
                    );

                    // The placeholder result wins when the full fallback (create plus placeholder
                    // removal) succeeded, or when its order could be neither stripped nor deleted.
                    return placeholderOrder ?? parsed;
                }

                SLTPOrder response = result.Data;


                if (response != null)
                {
                    _repository.AddOrUpdate(response);
                    _logger.Debug($"Created SL/TP order: {response.Id}.");
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = response
                    };
                }

                _logger.Warning($"Failed to create SL/TP order for position {positionId}: empty response.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Failed to create SL/TP order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error creating SL/TP order for position {positionId}.", ex);
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Error creating SL/TP order: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Retries a refused stop-loss-only create with a placeholder take-profit,
        /// then removes the placeholder through an update.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Only applies when a stop-loss is requested without a take-profit.
        /// If the placeholder cannot be removed, the created order is deleted again.
        /// </para>
        /// <para>
        /// Returns <see langword="null"/> whenever this fallback does not succeed and leaves no
        /// order, so the original rejection propagates unchanged; an order that could be neither
        /// stripped nor deleted comes back as a failure carrying that order.
        /// </para>
        /// </remarks>
        private async Task<ApiResponse<SLTPOrder>> TryCreateStopLossOnlyViaPlaceholderAsync(
            Position position,
            TicketId positionId,
            double amount,
            double? stopLoss,
            double? takeProfit,
            CancellationToken cancellationToken
        )
        {
            // The fallback applies only to a positive stop-loss with no positive take-profit; any
            // other request returns null, so the original server rejection propagates unchanged.
            if (stopLoss is null || stopLoss <= 0 || (takeProfit is not null && takeProfit > 0))
            {
                return null;
            }

            // Without a cached position there is no side or price to derive a placeholder from, so
            // the fallback is skipped.
            if (position is null)
            {
                return null;
            }

            // Use the open price, falling back to the current price; without a
            // positive price no placeholder can be derived.
            double openPrice = position.OpenPrice > 0 ? position.OpenPrice : position.CurrentPrice ?? 0;
            // Falls back to the current price when the open price is not positive, and to 0 when
            // that is missing too; a zero result ends the fallback.
            if (openPrice <= 0)
            {
                return null;
            }

            // Placeholder above the price for a long, below it for a short.
            double placeholderTakeProfit = position.Side == EnSideType.Buy
                ? openPrice * 1.05
                : openPrice * 0.95;

            // Round to the symbol's digits (5 when unknown).
            int placeholderDigits = position.SymbolDigits > 0 ? position.SymbolDigits : 5;
            placeholderTakeProfit = Math.Round(placeholderTakeProfit, placeholderDigits);
            // Rounding a very small price to few digits can produce 0, and a zero take-profit
            // would be normalized away as "not set".
            if (placeholderTakeProfit <= 0)
            {
                return null;
            }

            _logger.Debug(
                $"Stop-loss-only create was refused; retrying for position {positionId} " +
                $"with placeholder TP {placeholderTakeProfit}."
            );

            AccountId accountId = SessionContextManager.Instance.AccountId;
            ApiHttpResult<SLTPOrder> retry = await _apiClient.PostWithStatusAsync<object, SLTPOrder>(
                "/api/SLTPOrders/New",
                new NewSLTPOrderRequest
                {
                    AccountId = accountId,
                    PositionId = positionId,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = placeholderTakeProfit
                },
                cancellationToken
            );

            // A failed status or an empty body both end the fallback; nothing was created, so
            // there is nothing to clean up.
            if (!retry.IsSuccessStatusCode || retry.Data is null)
            {
                _logger.Warning($"Placeholder-TP retry also rejected for position {positionId} ({retry.StatusCode}).");
                return null;
            }

            SLTPOrder created = retry.Data;
            // Cached before the update so that UpdateOrderAsync finds the order and runs its
            // tradability guard against this order's symbol.
            _repository.AddOrUpdate(created);

            // Remove the placeholder by updating with the stop-loss only.
            ApiResponse<SLTPOrder> updated = await UpdateOrderAsync(
                created.Id, amount, stopLoss: stopLoss, takeProfit: null, cancellationToken
            );

            // The update goes through the same normalization as any update, so takeProfit: null
            // clears the level; stopLoss is already positive here.
            if (updated.Success)
            {
                _logger.Debug($"Created SL/TP order {created.Id} for position {positionId} (placeholder TP removed).");
                return new ApiResponse<SLTPOrder>
                {
                    Success = true,
                    // Prefer the updated snapshot; fall back to the created one if the
                    // update returned nothing.
                    Data = updated.Data ?? created
                };
            }

            // The placeholder take-profit could not be removed, so the order must not
            // stay on the server; delete it again.
            _logger.Warning(
                $"Failed to strip placeholder TP from SL/TP order {created.Id} — deleting it again."
            );
            // DeleteOrderAsync catches its own errors and reports failure in its response; if the
            // delete fails, the order carrying the placeholder take-profit stays on the server and
            // the caller is told so, with that order.
            try
            {
                ApiResponse<bool> deleted = await DeleteOrderAsync(created.Id, cancellationToken);
                if (!deleted.Success)
                {
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = false,
                        Data = created,
                        Message = $"SL/TP order {created.Id} was created, but its placeholder take-profit {placeholderTakeProfit} " +
                                  $"could not be removed and the order could not be deleted: {deleted.Message}"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete placeholder SL/TP order {created.Id}.", ex);
            }

            // Returning null after the cleanup delete makes the caller report the first rejection,
            // although a second create was attempted.
            return null;
        }

        /// <summary>
        /// Updates an existing SL/TP order.
        /// </summary>
        public async Task<ApiResponse<SLTPOrder>> UpdateOrderAsync(
            TicketId orderId,
            double amount,
            double? stopLoss = null,
            double? takeProfit = null,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                // Pre-flight tradability guard against the cached SL/TP order's symbol
                // (mirrors DeleteOrderAsync). An uncached order skips the guard.
                SLTPOrder cachedForGuard = _repository.Get(orderId);
                if (cachedForGuard != null)
                {
                    SymbolTradabilityResult tradability = TradabilityGuard.CheckClose(
                        _symbolRepository,
                        cachedForGuard.SymbolId
                    );
                    if (!tradability.IsAllowed)
                    {
                        _logger.Warning(
                            $"Update SL/TP order {orderId} rejected pre-flight: {tradability.Reason}."
                        );
                        return TradabilityGuard.ToErrorResponse<SLTPOrder>(tradability, "Update SL/TP order");
                    }
                }

                // Same normalization as CreateOrderAsync: non-positive levels become null.
                stopLoss = NormalizeLevel(stopLoss);
                takeProfit = NormalizeLevel(takeProfit);

                _logger.Debug($"Updating SL/TP order: {orderId}.");
                
                AccountId accountId = SessionContextManager.Instance.AccountId;
                UpdateSLTPOrderRequest request = new UpdateSLTPOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit
                };

                SLTPOrder response = await _apiClient
                    .PutAsync<object, SLTPOrder>(
                        "/api/SLTPOrders/Update",
                        request,
                        cancellationToken
                    );


                // A null body counts as failure and leaves the cache unchanged.
                if (response != null)
                {
                    _repository.AddOrUpdate(response);
                    _logger.Debug($"Updated SL/TP order: {orderId}.");
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = response
                    };
                }

                _logger.Warning($"Failed to update SL/TP order {orderId}: empty response.");
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Failed to update SL/TP order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error updating SL/TP order {orderId}.", ex);
                return new ApiResponse<SLTPOrder>
                {
                    Success = false,
                    Message = "Error updating SL/TP order: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes an SL/TP order.
        /// </summary>
        public async Task<ApiResponse<bool>> DeleteOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Pre-flight: consult the cached local copy for the order's symbol and
                // refuse the remote delete when that symbol is known to be
                // non-tradable. When the order is not in the local cache the guard is
                // skipped and the server decides.
                SLTPOrder cachedForGuard = _repository.Get(orderId);
                if (cachedForGuard != null)
                {
                    SymbolTradabilityResult tradability = TradabilityGuard.CheckClose(
                        _symbolRepository,
                        cachedForGuard.SymbolId
                    );
                    if (!tradability.IsAllowed)
                    {
                        _logger.Warning(
                            $"Delete SL/TP order {orderId} rejected pre-flight: {tradability.Reason}."
                        );
                        return TradabilityGuard.ToErrorResponse<bool>(tradability, "Delete SL/TP order");
                    }
                }

                _logger.Debug($"Deleting SL/TP order: {orderId}.");
                
                AccountId accountId = SessionContextManager.Instance.AccountId;
                DeleteSLTPOrderRequest request = new DeleteSLTPOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId
                };

                long rowsDeleted = await _apiClient.DeleteAsync<long>(
                    "/api/SLTPOrders/Delete",
                    request,
                    cancellationToken
                );


                // The server returns a count of deleted rows; 0 means nothing matched, and the
                // cache entry is then kept.
                if (rowsDeleted > 0)
                {
                    // The cache is cleared only after the server confirms the delete.
                    _repository.Remove(orderId);
                    _logger.Debug($"Deleted SL/TP order: {orderId}.");
                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to delete SL/TP order {orderId}: no rows affected.");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to delete SL/TP order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error deleting SL/TP order {orderId}.", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Error deleting SL/TP order: " + ex.Message
                };
            }
        }

        #endregion
    }
}
