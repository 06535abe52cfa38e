/*
 * Fetches candle data from a REST API for two queries, a time-range history and the most recent
 * bars, and turns each outcome into an ApiResponse rather than rethrowing. Both methods follow the
 * same path. They reject a null request, post it to a fixed endpoint through the injected client,
 * then map a non-null result to success and a null result to failure. Any exception, cancellation
 * included, is logged and returned as a failure whose message carries the exception text.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace BriveTra.MarketData.Candles
{
    /// <summary>
    /// Service for managing candle/OHLC data.
    /// </summary>
    public sealed class CandleService : ICandleService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        /// <summary>
        /// The client is required and is shared by both methods; the logger comes from the
        /// process-wide LogManager, so none is injected.
        /// </summary>
        public CandleService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger(nameof(CandleService));
        }

        /// <summary>
        /// Gets the chart history (bars) for a symbol within a time range
        /// </summary>
        public async Task<ApiResponse<IEnumerable<Candle>>> GetChartHistoryAsync(GetChartHistoryRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                // A null request gets a failure response and never reaches the client, so callers
                // check Success instead of catching ArgumentNullException.
                if (request == null)
                {
                    _logger.Warning("Chart history request was null.");
                    return new ApiResponse<IEnumerable<Candle>>
                    {
                        Success = false,
                        Message = "Request cannot be null"
                    };
                }

                _logger.Debug($"Fetching chart history for symbol {request.SymbolId}.");
                // The request object is sent as the POST body, and the client's deserialised
                // result decides the outcome below.
                var candles = await _apiClient.PostAsync<GetChartHistoryRequest, IEnumerable<Candle>>("/api/Candles/ChartHistory", request, cancellationToken);

                // Only null counts as failure here: an empty but non-null sequence, such as zero
                // bars in the range, is returned as Success with that empty Data.
                if (candles != null)
                {
                    _logger.Debug($"Fetched chart history for symbol {request.SymbolId}.");
                    return new ApiResponse<IEnumerable<Candle>>
                    {
                        Success = true,
                        Data = candles
                    };
                }

                _logger.Warning($"Failed to fetch chart history for symbol {request.SymbolId}: empty response.");
                return new ApiResponse<IEnumerable<Candle>>
                {
                    Success = false,
                    Message = "Failed to fetch chart history"
                };
            }
            catch (Exception ex)
            {
                // The catch takes every Exception, so an OperationCanceledException from a
                // cancelled token also ends here and is reported as a failure instead of
                // propagating.
                _logger.Error($"Error fetching chart history for symbol {request?.SymbolId}.", ex);
                return new ApiResponse<IEnumerable<Candle>>
                {
                    Success = false,
                    Message = "Error fetching chart history: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Gets the X most recent candles for a symbol
        /// </summary>
        public async Task<ApiResponse<IEnumerable<Candle>>> GetLastCandlesAsync(GetLastCandlesRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                // Same null handling as GetChartHistoryAsync, so both methods give callers one
                // contract.
                if (request == null)
                {
                    _logger.Warning("Last candles request was null.");
                    return new ApiResponse<IEnumerable<Candle>>
                    {
                        Success = false,
                        Message = "Request cannot be null"
                    };
                }

                _logger.Debug($"Fetching last candles for symbol {request.SymbolId}.");
                var candles = await _apiClient.PostAsync<GetLastCandlesRequest, IEnumerable<Candle>>("/api/Candles/Last", request, cancellationToken);

                // As above, null alone means failure; any count of candles the server returns,
                // including none, is passed through unchanged.
                if (candles != null)
                {
                    _logger.Debug($"Fetched last candles for symbol {request.SymbolId}.");
                    return new ApiResponse<IEnumerable<Candle>>
                    {
                        Success = true,
                        Data = candles
                    };
                }

                _logger.Warning($"Failed to fetch last candles for symbol {request.SymbolId}: empty response.");
                return new ApiResponse<IEnumerable<Candle>>
                {
                    Success = false,
                    Message = "Failed to fetch last candles"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching last candles for symbol {request?.SymbolId}.", ex);
                return new ApiResponse<IEnumerable<Candle>>
                {
                    Success = false,
                    Message = "Error fetching last candles: " + ex.Message
                };
            }
        }
    }
}
