/*
 * Sends JSON requests over one HttpClient to endpoints under a configured base address. Each
 * public request method checks for disposal, builds the full URI and may log the request. It then
 * hands RetryHandler a lambda that creates a fresh request, adds the bearer token from
 * AuthenticationHandler and sends it. ErrorHandler turns the final response into a typed result,
 * except in PostWithStatusAsync, which returns the status, raw text and data together. All three
 * handlers are built from the same HttpConfig and live as long as the client.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.Http.Handlers;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.Http
{
    public sealed class RestApiClient : IRestApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly HttpConfig _config;
        private readonly AuthenticationHandler _authHandler;
        private readonly ErrorHandler _errorHandler;
        private readonly RetryHandler _retryHandler;
        private readonly FileLogger _logger;
        /// <summary>
        /// Set once by Dispose. After that, every request method throws ObjectDisposedException at
        /// its first step.
        /// </summary>
        private bool _disposed;

        public string BaseUrl => _config.BaseUrl;

        public RestApiClient(HttpConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Validation runs before the HttpClient is built, so a bad config throws
            // InvalidOperationException and no client is created.
            _config.Validate();

            // BaseUrl must parse as an absolute URI here or the Uri constructor throws. The
            // timeout applies to each send separately, so with retries the total time can be
            // several times longer.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_config.BaseUrl),
                Timeout = _config.Timeout
            };

            foreach (var header in _config.DefaultHeaders)
            {
                // Headers are added without validation, and the result is ignored, so a header the
                // collection refuses is skipped with no error.
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            _authHandler = new AuthenticationHandler();
            _errorHandler = new ErrorHandler(_config);
            _retryHandler = new RetryHandler(
                _config.MaxRetryAttempts,
                _config.RetryDelay,
                _config.MaxRetryDelay);

            _logger = LogManager.Instance.GetLogger(nameof(RestApiClient));
            _logger.Info($"RestApiClient initialized with BaseUrl: {_config.BaseUrl}");
        }

        public async Task<TResponse?> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default, object? body = null)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RestApiClient));
            }

            var uri = BuildUri(endpoint);
            if (_config.EnableLogging)
            {
                _errorHandler.LogRequest("GET", uri, body);
            }

            // The response is disposed when the method returns, after HandleResponseAsync has read
            // its body.
            using var response = await _retryHandler.ExecuteWithRetryAsync(async () =>
            {
                // A new HttpRequestMessage is built inside the lambda because HttpClient will not
                // send the same request message twice, so each retry needs its own.
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                AttachBodyIfNeeded(request, body);
                // The token is read on every attempt, so a token set or cleared between retries
                // takes effect on the next try.
                _authHandler.ApplyAuthentication(request);
                return await _httpClient.SendAsync(request, cancellationToken);
            }, cancellationToken);

            return await _errorHandler.HandleResponseAsync<TResponse>(response, uri);
        }

        public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RestApiClient));
            }

            var uri = BuildUri(endpoint);
            if (_config.EnableLogging)
            {
                _errorHandler.LogRequest("POST", uri, requestBody);
            }

            // PostAsync and PostWithStatusAsync share this send path and differ only in how the
            // response becomes a result.
            using var response = await SendPostAsync(uri, requestBody, cancellationToken);

            return await _errorHandler.HandleResponseAsync<TResponse>(response, uri);
        }

        private Task<HttpResponseMessage> SendPostAsync<TRequest>(string uri, TRequest? requestBody, CancellationToken cancellationToken)
        {
            return _retryHandler.ExecuteWithRetryAsync(async () =>
            {
                using var request = HttpRequestBuilder.Create()
                    .Post(uri)
                    .WithBody(requestBody)
                    .Build();

                _authHandler.ApplyAuthentication(request);
                return await _httpClient.SendAsync(request, cancellationToken);
            }, cancellationToken);
        }

        public async Task<ApiHttpResult<TResponse>> PostWithStatusAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RestApiClient));
            }

            var uri = BuildUri(endpoint);
            if (_config.EnableLogging)
            {
                _errorHandler.LogRequest("POST", uri, requestBody);
            }

            using var response = await SendPostAsync(uri, requestBody, cancellationToken);

            // The body is read whatever the status, so callers get the server's error text in
            // RawContent. Data is deserialized only for success codes and is otherwise default.
            // Unlike the other methods, no ErrorHandler logging runs for failed responses here.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            return new ApiHttpResult<TResponse>
            {
                IsSuccessStatusCode = response.IsSuccessStatusCode,
                StatusCode = response.StatusCode,
                RawContent = content,
                Data = response.IsSuccessStatusCode ? JsonSerializer.Instance.Deserialize<TResponse>(content) : default
            };
        }

        public async Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest? requestBody, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RestApiClient));
            }

            var uri = BuildUri(endpoint);
            if (_config.EnableLogging)
            {
                _errorHandler.LogRequest("PUT", uri, requestBody);
            }

            using var response = await _retryHandler.ExecuteWithRetryAsync(async () =>
            {
                using var request = HttpRequestBuilder.Create()
                    .Put(uri)
                    .WithBody(requestBody)
                    .Build();

                _authHandler.ApplyAuthentication(request);
                return await _httpClient.SendAsync(request, cancellationToken);
            }, cancellationToken);

            return await _errorHandler.HandleResponseAsync<TResponse>(response, uri);
        }

        public async Task<TResponse?> DeleteAsync<TResponse>(string endpoint, object? body = null, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RestApiClient));
            }

            var uri = BuildUri(endpoint);
            if (_config.EnableLogging)
            {
                _errorHandler.LogRequest("DELETE", uri, body);
            }

            using var response = await _retryHandler.ExecuteWithRetryAsync(async () =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
                // As with GET, a non-null body is serialized to JSON and sent with the DELETE.
                AttachBodyIfNeeded(request, body);
                
                _authHandler.ApplyAuthentication(request);
                return await _httpClient.SendAsync(request, cancellationToken);
            }, cancellationToken);

            return await _errorHandler.HandleResponseAsync<TResponse>(response, uri);
        }

        public void SetAuthToken(string token)
        {
            _authHandler.SetBearerToken(token);
            _logger.Info("Authentication token updated");
        }

        public void ClearAuthToken()
        {
            _authHandler.ClearToken();
            _logger.Info("Authentication token cleared");
        }

        /// <summary>
        /// Leading slashes are trimmed so the join has one separator. With BaseUrl B, both
        /// '/orders/5' and 'orders/5' give 'B/orders/5', and an empty or blank endpoint gives B
        /// itself.
        /// </summary>
        private string BuildUri(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return _config.BaseUrl;
            }

            var trimmed = endpoint.TrimStart('/');
            return $"{_config.BaseUrl}/{trimmed}";
        }

        /// <summary>
        /// A null body means no content at all, not a JSON null literal.
        /// </summary>
        private static void AttachBodyIfNeeded(HttpRequestMessage request, object? body)
        {
            if (body is null)
            {
                return;
            }

            var json = JsonSerializer.Instance.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        public void Dispose()
        {
            // Repeated calls return here, so the HttpClient is disposed only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _httpClient.Dispose();
            _logger.Info("RestApiClient disposed");
        }
    }
}
