/*
 * Fetches the server's current time with one GET to the ServerTime endpoint through the injected
 * REST client and passes its answer back unchanged.
 */
using BriveTra.Core.Constants;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common;

namespace BriveTra.Utilities.Services
{
    /// <summary>
    /// Reads the trading server's clock.
    /// </summary>
    public sealed class ServerTimeService
    {
        private readonly IRestApiClient _apiClient;

        public ServerTimeService(IRestApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <summary>
        /// A null result means the REST call failed, because the client gives default in that case.
        /// </summary>
        public Task<ServerTimeModel?> GetServerTimeAsync(CancellationToken cancellationToken = default)
            => _apiClient.GetAsync<ServerTimeModel>(ApiEndpoints.ServerTime, cancellationToken);
    }
}
