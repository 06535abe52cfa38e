using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Connections;

/// <summary>
/// JSON REST transport to the trading server; a failed call gives default.
/// </summary>
public interface IRestApiClient : IDisposable
{
    string BaseUrl { get; }
    Task<TResponse?> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default, object? body = null);
    Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default);
    /// <summary>
    /// Posts and keeps the HTTP status and raw body, so a refused call can be told apart from an empty answer.
    /// </summary>
    Task<ApiHttpResult<TResponse>> PostWithStatusAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default);
    Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default);
    Task<TResponse?> DeleteAsync<TResponse>(string endpoint, object? body = null, CancellationToken cancellationToken = default);
    void SetAuthToken(string token);
    void ClearAuthToken();
}
