/*
 * Calls the pending-order REST endpoints and mirrors each successful server reply into a
 * PendingOrderRepository, which serves as a local cache. Each async method logs, calls the API,
 * then stores, replaces or removes the local entry only when the server returned something usable,
 * and wraps the outcome in an ApiResponse. Any exception, including cancellation through the
 * token, is logged and returned as a failed ApiResponse rather than thrown. Create, update and
 * delete read the account from SessionContextManager at call time, while the bulk fetch takes the
 * account as an argument.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Trading.Orders.PendingOrders
{
    public sealed class PendingOrderService
    {
        private readonly IRestApiClient _apiClient;
        /// <summary>
        /// Supplied by the caller, so other code holding the same repository sees every order this
        /// service stores or removes.
        /// </summary>
        private readonly PendingOrderRepository _repository;
        /// <summary>
        /// Taken from the shared LogManager under this class's name rather than injected.
        /// </summary>
        private readonly FileLogger _logger;

        public PendingOrderService(
            IRestApiClient apiClient,
            PendingOrderRepository repository
        )
        {
            _apiClient = apiClient ??
                throw new ArgumentNullException(nameof(apiClient));
            _repository = repository ??
                throw new ArgumentNullException(nameof(repository));

            _logger = LogManager.Instance.GetLogger(nameof(PendingOrderService));
        }

        public async Task<ApiResponse<System.Collections.Generic.IEnumerable<PendingOrder>>> GetAllOrdersAsync(
            AccountId accountId,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Fetching all pending orders for account: {accountId}.");

                // The account id travels in the body of a POST, serialized from an anonymous
                // object.
                var result = await _apiClient.PostAsync<
                    object,
                    System.Collections.Generic.IEnumerable<PendingOrder>
                >(
                    "/api/PendingOrders/All",
                    new { AccountId = accountId },
                    cancellationToken
                );

                // A null body is treated as failure; an empty collection still counts as success
                // and simply stores nothing.
                if (result != null)
                {
                    // Orders are merged one at a time, so orders cached earlier but absent from
                    // this reply stay in the repository.
                    foreach (var order in result)
                        _repository.AddOrUpdate(order);

                    _logger.Debug($"Fetched pending orders for account: {accountId}.");

                    return new ApiResponse<System.Collections.Generic.IEnumerable<PendingOrder>>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning($"Failed to fetch pending orders for account {accountId}: empty response.");
                return new ApiResponse<System.Collections.Generic.IEnumerable<PendingOrder>>
                {
                    Success = false,
                    Message = "Failed to fetch pending orders"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching pending orders for account {accountId}.", ex);
                return new ApiResponse<System.Collections.Generic.IEnumerable<PendingOrder>>
                {
                    Success = false,
                    Message = $"Error fetching pending orders: {ex.Message}"
                };
            }
        }

        public async Task<ApiResponse<PendingOrder>> GetOrderAsync(
            TicketId orderId,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Fetching pending order: {orderId}.");

                // Cache first: once an order is in the repository, this method returns it without
                // contacting the API, so server-side changes appear only after another call
                // replaces the entry.
                var cached = _repository.Get(orderId);
                if (cached != null)
                {
                    _logger.Debug($"Returned cached pending order: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = cached
                    };
                }

                // Only the order id is sent here; no account id is attached to this request.
                var result = await _apiClient.PostAsync<object, PendingOrder>(
                    "/api/PendingOrders/Order",
                    new { Id = orderId },
                    cancellationToken
                );

                if (result != null)
                {
                    // The fetched order is cached, so the next call for this id is served from the
                    // repository.
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Fetched pending order from API: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning($"Failed to fetch pending order {orderId}: empty response.");
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to fetch pending order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching pending order {orderId}.", ex);
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = $"Error fetching pending order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Reads the repository only and never calls the API, so it returns null for any order not
        /// yet stored there.
        /// </summary>
        public PendingOrder? GetCachedPendingOrder(TicketId orderId)
        {
            _logger.Debug($"Getting cached pending order: {orderId}.");
            return _repository.Get(orderId);
        }

        public async Task<ApiResponse<PendingOrder>> CreateOrderAsync(
            SymbolId symbolId,
            EnPendingType type,
            double amount,
            double price,
            double? stopLoss = null,
            double? takeProfit = null,
            DateTime? expirationDate = null,
            string? comment = null,
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Creating pending order for symbol {symbolId} with type {type}.");

                // Requires an established session, since the account is read from the session
                // singleton rather than passed in.
                var accountId = SessionContextManager.Instance.AccountId;

                var request = new NewPendingOrderRequest
                {
                    AccountId = accountId,
                    Amount = amount,
                    SymbolId = symbolId,
                    Comment = comment,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit,
                    Price = price,
                    Type = type
                };

                // The server's reply, carrying the assigned Id, is what gets cached, not the
                // request built above.
                var result = await _apiClient.PostAsync<object, PendingOrder>(
                    "/api/PendingOrders/New",
                    request,
                    cancellationToken
                );

                if (result != null)
                {
                    // AddOrUpdate is used so a reply reusing an existing Id replaces that entry
                    // instead of being dropped.
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Created pending order: {result.Id}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning($"Failed to create pending order for symbol {symbolId}: empty response.");
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to create pending order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error creating pending order for symbol {symbolId}.", ex);
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = $"Error creating pending order: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Price and amount are always sent; stopLoss and takeProfit go as null when omitted, and
        /// comment defaults to an empty string rather than null.
        /// </summary>
        public async Task<ApiResponse<PendingOrder>> UpdateOrderAsync(
            TicketId orderId,
            double price,
            double amount,
            double? stopLoss = null,
            double? takeProfit = null,
            string comment = "",
            CancellationToken cancellationToken = default
        )
        {
            try
            {
                _logger.Debug($"Updating pending order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                var request = new UpdatePendingOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId,
                    Price = price,
                    Amount = amount,
                    StopLoss = stopLoss,
                    TakeProfit = takeProfit,
                    Comment = comment
                };

                // Sent as a PUT; the returned order replaces the cached entry, or adds it if it
                // was never cached.
                var result = await _apiClient.PutAsync<object, PendingOrder>(
                    "/api/PendingOrders/Update",
                    request,
                    cancellationToken
                );

                if (result != null)
                {
                    _repository.AddOrUpdate(result);

                    _logger.Debug($"Updated pending order: {orderId}.");

                    return new ApiResponse<PendingOrder>
                    {
                        Success = true,
                        Data = result
                    };
                }

                _logger.Warning($"Failed to update pending order {orderId}: empty response.");
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = "Failed to update pending order"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error updating pending order {orderId}.", ex);
                return new ApiResponse<PendingOrder>
                {
                    Success = false,
                    Message = $"Error updating pending order: {ex.Message}"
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
                _logger.Debug($"Deleting pending order: {orderId}.");

                var accountId = SessionContextManager.Instance.AccountId;

                var request = new DeletePendingOrderRequest
                {
                    AccountId = accountId,
                    Id = orderId
                };

                // The reply body is read as a nullable ulong; any value, including zero, counts as
                // a successful delete, and only null counts as failure.
                var result = await _apiClient.DeleteAsync<ulong?>(
                    "/api/PendingOrders/Delete",
                    request,
                    cancellationToken
                );

                if (result.HasValue)
                {
                    // The local entry is dropped only after the server confirms, and Remove's
                    // false result for an uncached id is ignored.
                    _repository.Remove(orderId);

                    _logger.Debug($"Deleted pending order: {orderId}.");

                    return new ApiResponse<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }

                _logger.Warning($"Failed to delete pending order {orderId}: empty response.");
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = "Failed to delete pending order"
                };
            }
            catch (Exception ex)
            {
                // Cancellation and transport errors end up here alike, so callers tell them apart
                // only by Message.
                _logger.Error($"Error deleting pending order {orderId}.", ex);
                return new ApiResponse<bool>
                {
                    Success = false,
                    Message = $"Error deleting pending order: {ex.Message}"
                };
            }
        }
    }
}
