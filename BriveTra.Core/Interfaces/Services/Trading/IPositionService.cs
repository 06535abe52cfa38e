using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Trading;

/// <summary>
/// Service responsible for position management operations
/// </summary>
public interface IPositionService
{
    /// <summary>
    /// Gets all open positions for an account
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of positions</returns>
    Task<ApiResponse<IEnumerable<Position>>> GetAllPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a position by ID
    /// </summary>
    /// <param name="positionId">The position identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Position details</returns>
    Task<ApiResponse<Position>> GetPositionAsync(TicketId positionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes a position
    /// </summary>
    /// <param name="positionId">The position identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success indicator</returns>
    Task<ApiResponse<bool>> ClosePositionAsync(TicketId positionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes all positions for a specific symbol
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="symbolId">The symbol identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success indicator</returns>
    Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes all positions for an account
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success indicator</returns>
    Task<ApiResponse<bool>> CloseAllPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates stop loss and take profit for a position
    /// </summary>
    /// <param name="positionId">The position identifier</param>
    /// <param name="stopLoss">The new stop loss price</param>
    /// <param name="takeProfit">The new take profit price</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Updated position</returns>
    Task<ApiResponse<Position>> UpdatePositionSLTPAsync(TicketId positionId, double? stopLoss, double? takeProfit, CancellationToken cancellationToken = default);
}
