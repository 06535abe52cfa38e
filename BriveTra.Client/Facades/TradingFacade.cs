/*
 * Gathers order and position work for the trading screens, covering market, pending,
 * stop-loss/take-profit and batch orders and positions, each handled by its own injected service.
 * A stored account id is used only by the position and pending-order list calls. Every other call
 * takes its account from the request or an argument, or passes none. ReversePositionAsync is the
 * only member that chains calls. It reads a position from the position cache, closes it, and then
 * opens the opposite side through the market-order service.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Batch;
using BriveTra.Trading.Orders.MarketOrders;
using BriveTra.Trading.Orders.PendingOrders;
using BriveTra.Trading.Orders.SLTPOrders;
using BriveTra.Trading.Positions;

namespace BriveTra.Client.Facades
{
    /// <summary>
    /// Orders and positions of the current account.
    /// </summary>
    public class TradingFacade
    {
        private readonly MarketOrderService _marketOrderService;
        private readonly PendingOrderService _pendingOrderService;
        private readonly SLTPOrderService _sltpOrderService;
        private readonly PositionService _positionService;
        private readonly BatchOrderService _batchOrderService;
        /// <summary>
        /// Holds default(AccountId) until SetAccountId is called. GetAllPositionsAsync and
        /// GetAllPendingOrdersAsync send whatever value it holds at that moment.
        /// </summary>
        private AccountId _accountId;

        public TradingFacade(
            MarketOrderService marketOrderService,
            PendingOrderService pendingOrderService,
            SLTPOrderService sltpOrderService,
            PositionService positionService,
            BatchOrderService batchOrderService)
        {
            _marketOrderService = marketOrderService;
            _pendingOrderService = pendingOrderService;
            _sltpOrderService = sltpOrderService;
            _positionService = positionService;
            _batchOrderService = batchOrderService;
        }

        /// <summary>
        /// Call this when the account changes so the two list calls follow the new account.
        /// </summary>
        public void SetAccountId(AccountId accountId) => _accountId = accountId;

        public Task<ApiResponse<IEnumerable<Position>?>> GetAllPositionsAsync(CancellationToken cancellationToken = default)
            => _positionService.GetAllPositionsFromApiAsync(_accountId, cancellationToken);

        /// <summary>
        /// Reads the position service's cache with no server call, unlike GetAllPositionsAsync.
        /// </summary>
        public IEnumerable<Position> GetCachedPositions() => _positionService.GetCachedPositions();

        public Task<ApiResponse<NewMarketOrder>> CreateNewOrderAsync(NewMarketOrderRequest request, CancellationToken cancellationToken = default)
            => _marketOrderService.CreateNewOrderAsync(request, cancellationToken);

        public Task<ApiResponse<CloseMarketOrder>> CloseMarketOrderAsync(CloseMarketOrderRequest request, CancellationToken cancellationToken = default)
            => _marketOrderService.CloseOrderAsync(request, cancellationToken);

        public Task<ApiResponse<List<CloseMarketOrder>>> CloseByHedge(CloseMarketOrdersByHedgeRequest request, CancellationToken cancellationToken = default)
            => _marketOrderService.CloseByHedgeAsync(request, cancellationToken);

        /// <summary>
        /// Takes the account as an argument, separate from the stored _accountId.
        /// </summary>
        public Task<ApiResponse<bool>> CloseAllMarketOrdersBatchAsync(AccountId accountId, CancellationToken cancellationToken = default)
            => _batchOrderService.CloseAllMarketOrdersAsync(accountId, cancellationToken);

        /// <summary>
        /// Closes the whole position, then opens the opposite side with the same volume.
        /// </summary>
        public async Task<ApiResponse<NewMarketOrder>> ReversePositionAsync(TicketId positionId, CancellationToken cancellationToken = default)
        {
            // Only the position cache is consulted, so a position the cache does not hold yields
            // an error response without any server call.
            var position = _positionService.GetCachedPosition(positionId);
            if (position == null)
                return ApiResponse<NewMarketOrder>.ErrorResponse($"Position {positionId} not found");

            // Closes the full cached amount, tagged "Inverse". A partial amount is never used
            // here.
            var closed = await _marketOrderService.CloseOrderAsync(new CloseMarketOrderRequest
            {
                AccountId = position.AccountId,
                PositionId = position.Id,
                Amount = position.Amount,
                Comment = "Inverse"
            }, cancellationToken);
            // A failed close stops the reversal before any new order is placed. The server message
            // is used when present; otherwise a fallback that names the position id is used.
            if (!closed.Success)
                return ApiResponse<NewMarketOrder>.ErrorResponse(closed.Message ?? $"Failed to close position {positionId}");

            // This runs only after a successful close. If the new order fails, its error response
            // is returned and the position stays closed.
            return await _marketOrderService.CreateNewOrderAsync(new NewMarketOrderRequest
            {
                AccountId = position.AccountId,
                SymbolId = position.SymbolId,
                Side = position.Side == EnSideType.Buy ? EnSideType.Sell : EnSideType.Buy,
                Amount = position.Amount,
                Comment = "Inverse"
            }, cancellationToken);
        }

        public Task<ApiResponse<IEnumerable<PendingOrder>>> GetAllPendingOrdersAsync(CancellationToken cancellationToken = default)
            => _pendingOrderService.GetAllOrdersAsync(_accountId, cancellationToken);

        /// <summary>
        /// Passes null for the service argument that sits between takeProfit and comment, so facade
        /// callers cannot set it. The comment defaults to null here.
        /// </summary>
        public Task<ApiResponse<PendingOrder>> CreatePendingOrderAsync(SymbolId symbolId, EnPendingType type, double amount, double price,
            double? stopLoss = null, double? takeProfit = null, string? comment = null, CancellationToken cancellationToken = default)
            => _pendingOrderService.CreateOrderAsync(symbolId, type, amount, price, stopLoss, takeProfit, null, comment, cancellationToken);

        /// <summary>
        /// The comment defaults to an empty string, unlike CreatePendingOrderAsync, which defaults
        /// to null.
        /// </summary>
        public Task<ApiResponse<PendingOrder>> UpdatePendingOrderAsync(TicketId orderId, double price, double amount,
            double? stopLoss = null, double? takeProfit = null, string comment = "", CancellationToken cancellationToken = default)
            => _pendingOrderService.UpdateOrderAsync(orderId, price, amount, stopLoss, takeProfit, comment, cancellationToken);

        public Task<ApiResponse<bool>> DeletePendingOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
            => _pendingOrderService.DeleteOrderAsync(orderId, cancellationToken);

        /// <summary>
        /// No account id is passed, unlike the pending-order list.
        /// </summary>
        public Task<ApiResponse<IEnumerable<SLTPOrder>>> GetAllSLTPOrdersAsync(CancellationToken cancellationToken = default)
            => _sltpOrderService.GetAllSLTPOrdersAsync(cancellationToken);

        public Task<ApiResponse<SLTPOrder>> CreateSLTPOrderAsync(TicketId positionId, double amount, double? stopLoss, double? takeProfit, CancellationToken cancellationToken = default)
            => _sltpOrderService.CreateOrderAsync(positionId, amount, stopLoss, takeProfit, cancellationToken);

        public Task<ApiResponse<SLTPOrder>> UpdateSLTPOrderAsync(TicketId orderId, double amount, double? stopLoss, double? takeProfit, CancellationToken cancellationToken = default)
            => _sltpOrderService.UpdateOrderAsync(orderId, amount, stopLoss, takeProfit, cancellationToken);

        public Task<ApiResponse<bool>> DeleteSLTPOrderAsync(TicketId orderId, CancellationToken cancellationToken = default)
            => _sltpOrderService.DeleteOrderAsync(orderId, cancellationToken);
    }
}
