/*
 * Contract for account-wide batch actions: each call names an account, in some cases narrowed by
 * symbol or side, and answers with an ApiResponse<bool> instead of the affected orders or
 * positions.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Trading;

/// <summary>
/// Operations on all orders or positions of an account at once.
/// </summary>
public interface IBatchService
{
    Task<ApiResponse<bool>> CloseAllMarketOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Account-wide counterpart of the request that closes two positions against each other by
    /// FirstPositionId and SecondPositionId.
    /// </summary>
    Task<ApiResponse<bool>> CloseAllMarketOrdersByHedgeAsync(AccountId accountId, CancellationToken cancellationToken = default);
    Task<ApiResponse<bool>> DeleteAllPendingOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);
    Task<ApiResponse<bool>> DeleteAllSLTPOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default);
    Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId, CancellationToken cancellationToken = default);
    Task<ApiResponse<bool>> CloseAllPositionsBySideAsync(AccountId accountId, EnSideType side, CancellationToken cancellationToken = default);
    /// <summary>
    /// No profit threshold is passed, so where profitable ends and losing starts is left to the
    /// implementation.
    /// </summary>
    Task<ApiResponse<bool>> CloseProfitablePositionsAsync(AccountId accountId, CancellationToken cancellationToken = default);
    Task<ApiResponse<bool>> CloseLosingPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default);
}
