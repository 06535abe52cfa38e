/*
 * Carries out account-wide batch actions and reports every outcome as an ApiResponse<bool> instead
 * of throwing. The two close-all methods and the two delete-all methods POST the account id to a
 * batch endpoint and read a bool reply. After a true reply to a close-all call, the account's
 * positions are also removed from the local repository. The filtered close methods send no
 * request: they ask BatchOperations for the matching positions and remove those from the
 * repository. Any exception is logged and turned into a response with Success false and the
 * exception message appended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Trading;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Trading.Batch
{
	public sealed class BatchOrderService : IBatchService
	{
		private readonly IRestApiClient _apiClient;
		private readonly IPositionRepository _positionRepository;
		private readonly BatchOperations _batchOperations;
		/// <summary>
		/// Obtained from LogManager.Instance in the constructor and named after this class, not
		/// injected.
		/// </summary>
		private readonly FileLogger _logger;

		public BatchOrderService(
			IRestApiClient apiClient,
			IPositionRepository positionRepository,
			BatchOperations batchOperations)
		{
			// Each dependency is checked, so a missing one fails at construction.
			_apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
			_positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
			_batchOperations = batchOperations ?? throw new ArgumentNullException(nameof(batchOperations));
			_logger = LogManager.Instance.GetLogger(nameof(BatchOrderService));
		}

		/// <summary>
		/// The request body is an anonymous object with a single AccountId member, and the reply is
		/// read as a bool. Only true leads to clearing the cache. On false, Data stays at its
		/// default and Message states the failure.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseAllMarketOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing all market orders for account: {accountId}.");
				var success = await _apiClient.PostAsync<object, bool>(
					"/api/Batch/CloseAllMarketOrders",
					new { AccountId = accountId },
					cancellationToken);

				// The repository is changed only after the server confirms, so a false reply or a
				// thrown call leaves the cached positions in place.
				if (success)
				{
					// Removes only this account's positions, not the whole repository.
					var remainingPositions = _positionRepository.GetByAccountId(accountId);
					foreach (var position in remainingPositions)
					{
						_positionRepository.Remove(position.Id);
					}
					_logger.Debug($"Closed all market orders for account: {accountId}.");
					return new ApiResponse<bool> { Success = true, Data = true };
				}

				_logger.Warning($"Failed to close all market orders for account {accountId}: empty response.");
				return new ApiResponse<bool> { Success = false, Message = "Failed to close all market orders" };
			}
			catch (Exception ex)
			{
				// Because Exception is caught, cancellation through the token also ends here as a
				// failed response rather than propagating to the caller.
				_logger.Error($"Error closing all market orders for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing all market orders: " + ex.Message };
			}
		}

		/// <summary>
		/// Follows the same request, check and cache-removal steps as CloseAllMarketOrdersAsync and
		/// differs only in the endpoint and the log text.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseAllMarketOrdersByHedgeAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing all market orders by hedge for account: {accountId}.");
				var success = await _apiClient.PostAsync<object, bool>(
					"/api/Batch/CloseAllMarketOrdersByHedge",
					new { AccountId = accountId },
					cancellationToken);

				if (success)
				{
					// Like the plain close, this removes only this account's positions and keeps
					// other accounts' cached positions.
					var remainingPositions = _positionRepository.GetByAccountId(accountId);
					foreach (var position in remainingPositions)
					{
						_positionRepository.Remove(position.Id);
					}

					_logger.Debug($"Closed all market orders by hedge for account: {accountId}.");
					return new ApiResponse<bool> { Success = true, Data = true };
				}

				_logger.Warning($"Failed to close all market orders by hedge for account {accountId}: empty response.");
				return new ApiResponse<bool> { Success = false, Message = "Failed to close all market orders by hedge" };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error closing all market orders by hedge for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing all market orders by hedge: " + ex.Message };
			}
		}

		/// <summary>
		/// Unlike the close-all calls, a true reply leads to no repository change. Only the
		/// response and the log differ.
		/// </summary>
		public async Task<ApiResponse<bool>> DeleteAllPendingOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Deleting all pending orders for account: {accountId}.");
				var success = await _apiClient.PostAsync<object, bool>(
					"/api/Batch/DeleteAllPendingOrders",
					new { AccountId = accountId },
					cancellationToken);

				if (success)
				{
					_logger.Debug($"Deleted all pending orders for account: {accountId}.");
					return new ApiResponse<bool> { Success = true, Data = true };
				}

				_logger.Warning($"Failed to delete all pending orders for account {accountId}: empty response.");
				return new ApiResponse<bool> { Success = false, Message = "Failed to delete all pending orders" };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error deleting all pending orders for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error deleting all pending orders: " + ex.Message };
			}
		}

		/// <summary>
		/// Same shape as DeleteAllPendingOrdersAsync but with the SL/TP endpoint, and nothing is
		/// removed from the repository.
		/// </summary>
		public async Task<ApiResponse<bool>> DeleteAllSLTPOrdersAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Deleting all SL/TP orders for account: {accountId}.");
				var success = await _apiClient.PostAsync<object, bool>(
					"/api/Batch/DeleteAllSLTPOrders",
					new { AccountId = accountId },
					cancellationToken);

				if (success)
				{
					_logger.Debug($"Deleted all SL/TP orders for account: {accountId}.");
					return new ApiResponse<bool> { Success = true, Data = true };
				}

				_logger.Warning($"Failed to delete all SL/TP orders for account {accountId}: empty response.");
				return new ApiResponse<bool> { Success = false, Message = "Failed to delete all SL/TP orders" };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error deleting all SL/TP orders for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error deleting all SL/TP orders: " + ex.Message };
			}
		}

		/// <summary>
		/// Works only on the local repository. BatchOperations returns a separate list of the
		/// account's positions for the symbol, and each one is removed by Id. Success is reported
		/// even when nothing matched.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseAllPositionsBySymbolAsync(AccountId accountId, SymbolId symbolId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing positions for account {accountId} and symbol {symbolId}.");
				// The loop walks the list built by BatchOperations, not the repository, so the
				// removals do not modify the collection being enumerated.
				foreach (var position in _batchOperations.GetPositionsBySymbol(accountId, symbolId))
				{
					_positionRepository.Remove(position.Id);
				}

				return new ApiResponse<bool> { Success = true, Data = true };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error closing positions for account {accountId} and symbol {symbolId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing positions by symbol: " + ex.Message };
			}
		}

		/// <summary>
		/// Same pattern keyed on side, so positions on the other side stay in the repository.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseAllPositionsBySideAsync(AccountId accountId, EnSideType side, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing positions for account {accountId} with side {side}.");
				foreach (var position in _batchOperations.GetPositionsBySide(accountId, side))
				{
					_positionRepository.Remove(position.Id);
				}

				return new ApiResponse<bool> { Success = true, Data = true };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error closing positions for account {accountId} with side {side}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing positions by side: " + ex.Message };
			}
		}

		/// <summary>
		/// Removes positions with ProfitLoss above zero and keeps break-even and losing ones.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseProfitablePositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing profitable positions for account: {accountId}.");
				foreach (var position in _batchOperations.GetProfitablePositions(accountId))
				{
					_positionRepository.Remove(position.Id);
				}

				return new ApiResponse<bool> { Success = true, Data = true };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error closing profitable positions for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing profitable positions: " + ex.Message };
			}
		}

		/// <summary>
		/// Mirror of CloseProfitablePositionsAsync for a ProfitLoss below zero.
		/// </summary>
		public async Task<ApiResponse<bool>> CloseLosingPositionsAsync(AccountId accountId, CancellationToken cancellationToken = default)
		{
			try
			{
				_logger.Debug($"Closing losing positions for account: {accountId}.");
				foreach (var position in _batchOperations.GetLosingPositions(accountId))
				{
					_positionRepository.Remove(position.Id);
				}

				return new ApiResponse<bool> { Success = true, Data = true };
			}
			catch (Exception ex)
			{
				_logger.Error($"Error closing losing positions for account {accountId}.", ex);
				return new ApiResponse<bool> { Success = false, Message = "Error closing losing positions: " + ex.Message };
			}
		}
	}
}
