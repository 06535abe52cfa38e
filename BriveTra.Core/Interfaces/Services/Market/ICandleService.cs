/*
 * Contract for loading candles from the server, either chart history or the last candles, each
 * described by its own request object and wrapped in an ApiResponse.
 */
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Candles;

namespace BriveTra.Core.Interfaces.Services.Market;

public interface ICandleService
{
    Task<ApiResponse<IEnumerable<Candle>>> GetChartHistoryAsync(GetChartHistoryRequest request, CancellationToken cancellationToken = default);
    Task<ApiResponse<IEnumerable<Candle>>> GetLastCandlesAsync(GetLastCandlesRequest request, CancellationToken cancellationToken = default);
}
