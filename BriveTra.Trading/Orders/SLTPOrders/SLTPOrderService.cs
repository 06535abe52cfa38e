/*
 * Calls the stop-loss/take-profit order endpoints and keeps an SLTPOrderRepository in step with
 * what the server returns. Every method that reaches the API reads the account from
 * SessionContextManager, sends it with the request, and updates the repository only when the reply
 * is usable. Each async method wraps its outcome in an ApiResponse, and any exception, including
 * cancellation, is logged and returned as a failure instead of being thrown. Single-order lookup
 * checks the repository before the API, and lookup by position uses the repository alone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Trading.Orders.SLTPOrders
{
    public sealed class SLTPOrderService
    {
        private readonly IRestApiClient _apiClient;
        /// <summary>
        /// Shared cache, also read by GetSLTPOrderByPositionId without any API call.
        /// </summary>
        private readonly SLTPOrderRepository _repository;
        private readonly FileLogger _logger;

        public SLTPOrderService(
            IRestApiClient apiClient,
            SLTPOrderRepository repository
        )
        {
            _apiClient = apiClient ??
                throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ??
                throw new ArgumentNullException(nameof(repository));

            _logger = LogManager.Instance.GetLogger(nameof(SLTPOrderService));
        }

        public async Task<ApiResponse<System.Collections.Generic.IEnumerable<SLTPOrder>>> GetAllSLTPOrdersAsync(
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug("Fetching all SL/TP orders.");

                // The account comes from the session, so a session must be set up before this is
                // called.
                var accountId = SessionContextManager.Instance.AccountId;

                var result = await _apiClient.PostAsync<
                    object,
                    System.Collections.Generic.IEnumerable<SLTPOrder>
                >(
                    "/api/SLTPOrders/All",
                    new { AccountId = accountId },
                    cancellationToken
                );

                // A null reply is failure; an empty collection is success that changes nothing.
                if (result != null)
                {
                    // Merged entry by entry, so orders already cached but missing from this reply
                    // are not removed.
                    foreach (var order in result)
                        _repository.AddOrUpdate(order);

                    _logger.Debug("Fetched SL/TP orders from API.");

                    return new ApiResponse<System.Collections.Generic.IEnumerable<SLTPOrder>>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning("Failed to fetch SL/TP orders: empty response.");
                return new ApiResponse<System.Collections.Generic.IEnumerable<SLTPOrder>>
                {
                    Success = false,
                    Message = "Failed to fetch SL/TP orders"
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error fetching SL/TP orders.", ex);
                return new ApiResponse<System.Collections.Generic.IEnumerable<SLTPOrder>>
                {
                    Success = false,
                    Message = $"Error fetching SL/TP orders: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<SLTPOrder>> GetSLTPOrderAsync(
            TicketId orderId,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Fetching SL/TP order: {orderId}.");

                // A cached hit returns at once without contacting the server, so the result can
                // lag behind server-side changes until another call overwrites it.
                var cached = _repository.Get(orderId);
                if (cached != null)
                {
                    _logger.Debug($"Returned cached SL/TP order: {orderId}.");
                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = cached
                    };
                }

                // Read only on a cache miss, so a cache hit never touches the session context.
                var accountId = SessionContextManager.Instance.AccountId;

                // This request carries the account id alongside the order id in a typed request
                // object.
                var result = await _apiClient.PostAsync<object, SLTPOrder>(
                    "/api/SLTPOrders/Order",
                    new GetSLTPOrderRequest
                    {
                        AccountId = accountId,
                        Id = orderId
                    },
                    cancellationToken
                );

                if (result != null)
                {
                    // Caching the reply lets later lookups for this id skip the API.
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Fetched SL/TP order from API: {orderId}.");

                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = result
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
                    Message = $"Error fetching SL/TP order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Repository-only lookup. If several orders share the position, whichever the enumeration
        /// yields first is returned; if none match, the result is null.
        /// </summary>
        public SLTPOrder? GetSLTPOrderByPositionId(TicketId positionId)
        {
            _logger.Debug($"Getting cached SL/TP order for position: {positionId}.");

            var orders = _repository.GetByPositionId(positionId);
            // Returns from inside the first iteration, so at most one order is read from the
            // sequence.
            foreach (var order in orders)
                return order;

            return null;
        }

        /// <summary>
        /// The position id ties the new order to an existing position; the Id of the created order
        /// comes only from the server's reply, which is what gets logged and cached.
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
                _logger.Debug($"Creating SL/TP order for position: {positionId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                var request = new NewSLTPOrderRequest
                {
                    AccountId = accountId,
                    PositionId = positionId,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit
                };

                var result = await _apiClient.PostAsync<object, SLTPOrder>(
                    "/api/SLTPOrders/New",
                    request,
                    cancellationToken
                );

                if (result != null)
                {
                    // AddOrUpdate ensures a reply whose Id is already cached overwrites the old
                    // entry.
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Created SL/TP order: {result.Id}.");

                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = result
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
                    Message = $"Error creating SL/TP order: {ex.Message}"
                };
            }
        }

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
                _logger.Debug($"Updating SL/TP order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                // Amount is always sent; stopLoss and takeProfit are sent as null when omitted.
                var request = new UpdateSLTPOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit
                };

                // PUT request; the server's version of the order replaces or creates the cached
                // entry.
                var result = await _apiClient.PutAsync<object, SLTPOrder>(
                    "/api/SLTPOrders/Update",
                    request,
                    cancellationToken
                );

                if (result != null)
                {
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Updated SL/TP order: {orderId}.");

                    return new ApiResponse<SLTPOrder>
                    {
                        Success = true,
                        Data = result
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
                    Message = $"Error updating SL/TP order: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<bool>> DeleteOrderAsync(
            TicketId orderId,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Deleting SL/TP order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                var request = new DeleteSLTPOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId
                };

                // The reply is read as a long count; a reply of 1 removes the cached entry and
                // reports success, while 0 or a negative value leaves the cache as it was and
                // returns failure.
                var result = await _apiClient.DeleteAsync<long>(
                    "/api/SLTPOrders/Delete",
                    request,
                    cancellationToken
                );

                if (result > 0)
                {
                    // The cache is changed only after the server reports a positive count, so a
                    // failed delete never drops the local copy.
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
                // Any exception, including cancellation via the token, is reported through Message
                // rather than rethrown.
                _logger.Error($"Error deleting SL/TP order {orderId}.", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error deleting SL/TP order: {ex.Message}"
                };
            }
        }
    }
}
