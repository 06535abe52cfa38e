/*
 * Sends create, close, hedge-close, accept and reject requests for market orders to the REST API
 * and keeps the local position repository in line with the server's answers. Each method catches
 * every exception, so any failure, cancellation included, comes back as an ApiResponse with
 * Success false and the exception message instead of being thrown. The repository changes only
 * after a non-null or true response. Full closes and rejects remove entries, and hedge closes also
 * update the amount of positions still open. Creating and accepting orders leave the repository
 * unchanged.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Trading.Orders.MarketOrders;

public sealed class MarketOrderService
{
    private readonly IRestApiClient _apiClient;
    private readonly IPositionRepository _repository;
    /// <summary>
    /// The logger is named after this class and taken once from the shared LogManager.
    /// </summary>
    private readonly FileLogger _logger;

    public MarketOrderService(IRestApiClient apiClient, IPositionRepository repository)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = LogManager.Instance.GetLogger(nameof(MarketOrderService));
    }

    public async Task<ApiResponse<NewMarketOrder>> CreateNewOrderAsync(NewMarketOrderRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The null-conditional access only protects the log line. The request itself is passed
            // to PostAsync unchanged.
            _logger.Debug($"Creating new market order for symbol: {request?.SymbolId}.");

            var result = await _apiClient.PostAsync<object, NewMarketOrder>("/api/MarketOrders/New", request, cancellationToken);
            // A null body is treated as a failure without throwing, and nothing is stored locally
            // for the new order.
            if (result != null)
            {
                _logger.Debug($"Created market order: {result.Id}.");
                return new ApiResponse<NewMarketOrder> { Success = true, Data = result };
            }

            _logger.Warning("Failed to create market order: empty response.");
            return new ApiResponse<NewMarketOrder> { Success = false, Message = "Failed to create market order" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error creating market order for symbol: {request?.SymbolId}.", ex);
            return new ApiResponse<NewMarketOrder> { Success = false, Message = $"Error creating market order: {ex.Message}" };
        }
    }

    /// <summary>
    /// On success, Data carries the server's CloseMarketOrder as received. The request's
    /// PositionId, not the response, selects which local entry may be removed.
    /// </summary>
    public async Task<ApiResponse<CloseMarketOrder>> CloseOrderAsync(CloseMarketOrderRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing market order position: {request?.PositionId}.");

            var result = await _apiClient.PostAsync<object, CloseMarketOrder>("/api/MarketOrders/Close", request, cancellationToken);
            if (result != null)
            {
                // The repository is touched only after the server confirms the close, so a failed
                // or thrown call leaves the local position in place; a partial close keeps it.
                if (result.RemainingAmount <= 0)
                    _repository.Remove(request!.PositionId);
                _logger.Debug($"Closed market order position: {request?.PositionId}.");
                return new ApiResponse<CloseMarketOrder> { Success = true, Data = result };
            }

            _logger.Warning($"Failed to close market order position {request?.PositionId}: empty response.");
            return new ApiResponse<CloseMarketOrder> { Success = false, Message = "Failed to close market order" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing market order position {request?.PositionId}.", ex);
            return new ApiResponse<CloseMarketOrder> { Success = false, Message = $"Error closing market order: {ex.Message}" };
        }
    }

    /// <summary>
    /// The response is a list of closed orders, reconciled one by one against the repository before
    /// success is returned. A repository error partway through is caught and reported as failure,
    /// after earlier entries have already changed.
    /// </summary>
    public async Task<ApiResponse<List<CloseMarketOrder>>> CloseByHedgeAsync(CloseMarketOrdersByHedgeRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Closing market orders by hedge for FirstPositionId: {request?.FirstPositionId}.");

            var result = await _apiClient.PostAsync<object, List<CloseMarketOrder>>("/api/MarketOrders/CloseByHedge", request, cancellationToken);
            if (result != null)
            {
                // Each returned order is matched by its Id. A remaining amount of exactly 0
                // removes the position, and any other value overwrites the local Amount.
                foreach (var order in result)
                {
                    if (order.RemainingAmount == 0)
                    {
                        _repository.Remove(order.Id);
                    }
                    else
                    {
                        var position = _repository.Get(order.Id);
                        // Ids missing from the repository are skipped, so a hedge close never
                        // creates a local position.
                        if (position != null)
                        {
                            position.Amount = order.RemainingAmount;
                            _repository.AddOrUpdate(position);
                        }
                    }
                }

                _logger.Debug($"Closed market orders by hedge for position: {request?.FirstPositionId}.");
                return new ApiResponse<List<CloseMarketOrder>> { Success = true, Data = result };
            }

            _logger.Warning($"Failed to close orders by hedge for position {request?.FirstPositionId}: empty response.");
            return new ApiResponse<List<CloseMarketOrder>> { Success = false, Message = "Failed to close orders by hedge" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error closing orders by hedge for position {request?.FirstPositionId}.", ex);
            return new ApiResponse<List<CloseMarketOrder>> { Success = false, Message = $"Error closing orders by hedge: {ex.Message}" };
        }
    }

    public async Task<ApiResponse<bool>> AcceptOrderAsync(ulong orderId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Accepting market order: {orderId}.");

            // The server receives only the order id, wrapped in an anonymous object with an
            // OrderId property.
            var request = new { OrderId = orderId };
            var result = await _apiClient.PostAsync<object, bool>("/api/MarketOrders/Accept", request, cancellationToken);
            // A false result and a thrown error both end with Success false. Only true is reported
            // as success, with Data true.
            if (result)
            {
                _logger.Debug($"Accepted market order: {orderId}.");
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            _logger.Warning($"Failed to accept market order {orderId}: empty response.");
            return new ApiResponse<bool> { Success = false, Message = "Failed to accept market order" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error accepting market order {orderId}.", ex);
            return new ApiResponse<bool> { Success = false, Message = $"Error accepting market order: {ex.Message}" };
        }
    }

    /// <summary>
    /// This method takes a TicketId, while AcceptOrderAsync takes a ulong. Either one is sent as
    /// the OrderId property.
    /// </summary>
    public async Task<ApiResponse<bool>> RejectOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Rejecting market order: {orderId}.");

            var request = new { OrderId = orderId };
            var result = await _apiClient.PostAsync<object, bool>("/api/MarketOrders/Reject", request, cancellationToken);
            if (result)
            {
                // Removal happens only after the server returns true, so a false or failed reject
                // leaves the local entry in place.
                _repository.Remove(orderId);
                _logger.Debug($"Rejected market order: {orderId}.");
                return new ApiResponse<bool> { Success = true, Data = true };
            }

            _logger.Warning($"Failed to reject market order {orderId}: empty response.");
            return new ApiResponse<bool> { Success = false, Message = "Failed to reject market order" };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error rejecting market order {orderId}.", ex);
            return new ApiResponse<bool> { Success = false, Message = $"Error rejecting market order: {ex.Message}" };
        }
    }
}
