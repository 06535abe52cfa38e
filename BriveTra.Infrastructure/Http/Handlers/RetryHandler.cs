/*
 * Runs an HTTP operation again and again until it succeeds, fails in a way that is not retried, or
 * uses up its attempts, waiting longer between tries. The response-based overload retries on
 * selected status codes and on request exceptions or timeouts; the generic overload retries only
 * on those exceptions. Waits start at the initial delay and follow a Retry-After header when there
 * is one. They are capped at the maximum delay, get up to 250 ms of random jitter, and double
 * after each wait.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Http.Handlers
{
    public sealed class RetryHandler
    {
        private readonly FileLogger _logger;
        private readonly int _maxRetryAttempts;
        private readonly TimeSpan _initialRetryDelay;
        private readonly TimeSpan _maxRetryDelay;
        /// <summary>
        /// A random extra wait is added to each delay, which spreads apart retries that would
        /// otherwise fire at the same moment.
        /// </summary>
        private readonly TimeSpan _maxJitter;

        public RetryHandler(
            int maxRetryAttempts = 3,
            TimeSpan? initialRetryDelay = null,
            TimeSpan? maxRetryDelay = null)
        {
            _logger = LogManager.Instance.GetLogger(nameof(RetryHandler));
            _maxRetryAttempts = maxRetryAttempts;
            _initialRetryDelay = initialRetryDelay ?? TimeSpan.FromSeconds(1);
            _maxRetryDelay = maxRetryDelay ?? TimeSpan.FromSeconds(30);
            _maxJitter = TimeSpan.FromMilliseconds(250);
        }

        /// <summary>
        /// The operation delegate is called afresh on each attempt, so it must build a new request
        /// every time; RestApiClient's lambdas do this.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteWithRetryAsync(
            Func<Task<HttpResponseMessage>> operation,
            CancellationToken cancellationToken = default)
        {
            var attempt = 0;
            var currentDelay = _initialRetryDelay;
            Exception? lastException = null;

            while (true)
            {
                attempt++;
                TimeSpan? responseDelay = null;

                try
                {
                    var response = await operation();

                    // On the last attempt any response is handed back, even a retryable error, so
                    // with 3 attempts a third 503 reaches the caller as a 503.
                    if (response.IsSuccessStatusCode || !ShouldRetry(response.StatusCode) || attempt >= _maxRetryAttempts)
                    {
                        return response;
                    }

                    // The delay is read before the response is disposed, because Retry-After lives
                    // on its headers; the response that is being retried is then discarded.
                    responseDelay = GetRetryDelay(response, currentDelay);
                    response.Dispose();

                    _logger.Warning($"Request failed with status {response.StatusCode}. Retry attempt {attempt}/{_maxRetryAttempts}");
                }
                catch (HttpRequestException ex) when (attempt < _maxRetryAttempts)
                {
                    // Exceptions are caught only while attempts remain; on the last attempt an
                    // HttpRequestException goes up to the caller.
                    lastException = ex;
                    _logger.Warning($"Request failed with exception. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
                }
                catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested && attempt < _maxRetryAttempts)
                {
                    // A TaskCanceledException counts as a timeout only when the caller's token is
                    // not cancelled; a real cancellation goes up at once.
                    lastException = ex;
                    _logger.Warning($"Request timeout. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
                }

                if (attempt >= _maxRetryAttempts)
                {
                    if (lastException != null)
                    {
                        _logger.Warning("Request failed after max retry attempts; returning timeout response.", lastException);
                    }
                    return new HttpResponseMessage(HttpStatusCode.RequestTimeout)
                    {
                        ReasonPhrase = "Request timed out after retry attempts."
                    };
                }

                // With the default delays of 1 s and 30 s, the first wait is 1 s plus jitter, say
                // 1.2 s. The base then doubles to 2.4 s, then 4.8 s, and stops growing at 30 s.
                var delayToUse = responseDelay ?? GetRetryDelay(null, currentDelay);
                await Task.Delay(delayToUse, cancellationToken);
                // The doubled value includes the jitter and any Retry-After delay, so a
                // Retry-After of 10 s makes the next base about 20 s.
                currentDelay = IncreaseDelay(delayToUse);
            }
        }

        public async Task<T> ExecuteWithRetryAsync<T>(
            Func<Task<T>> operation,
            CancellationToken cancellationToken = default)
        {
            var attempt = 0;
            var currentDelay = _initialRetryDelay;
            Exception? lastException = null;

            // With an attempt count of zero or less the loop never runs, and default is returned
            // without calling the operation.
            while (attempt < _maxRetryAttempts)
            {
                attempt++;

                try
                {
                    // Any other exception, or a TaskCanceledException from the caller's own
                    // cancellation, leaves at once without a retry.
                    return await operation();
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                    _logger.Warning($"Request failed with exception. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
                }
                catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    lastException = ex;
                    _logger.Warning($"Request timeout. Retry attempt {attempt}/{_maxRetryAttempts}", ex);
                }

                if (attempt >= _maxRetryAttempts)
                {
                    break;
                }

                var delayToUse = GetRetryDelay(null, currentDelay);
                await Task.Delay(delayToUse, cancellationToken);
                currentDelay = IncreaseDelay(delayToUse);
            }

            // After the final failed attempt the last caught exception is thrown again, so callers
            // see the same exception type the operation raised.
            if (lastException != null)
            {
                throw lastException;
            }

            return default!;
        }

        private bool ShouldRetry(HttpStatusCode statusCode)
        {
            // 408, 429 and the server errors 500, 502, 503 and 504 are retried; every other
            // failure status is returned as it is.
            return statusCode switch
            {
                HttpStatusCode.RequestTimeout => true,
                HttpStatusCode.InternalServerError => true,
                HttpStatusCode.BadGateway => true,
                HttpStatusCode.ServiceUnavailable => true,
                HttpStatusCode.GatewayTimeout => true,
                HttpStatusCode.TooManyRequests => true,
                _ => false
            };
        }

        private TimeSpan IncreaseDelay(TimeSpan currentDelay)
        {
            var candidate = TimeSpan.FromMilliseconds(currentDelay.TotalMilliseconds * 2);
            return candidate > _maxRetryDelay ? _maxRetryDelay : candidate;
        }

        private TimeSpan GetRetryDelay(HttpResponseMessage? response, TimeSpan currentDelay)
        {
            var delayToUse = currentDelay;

            // A delta Retry-After is used directly. A date is turned into the time left from now,
            // and a date already past keeps the computed backoff.
            if (response?.Headers?.RetryAfter is { } retryAfter)
            {
                if (retryAfter.Delta.HasValue)
                {
                    delayToUse = retryAfter.Delta.Value;
                }
                else if (retryAfter.Date.HasValue)
                {
                    var deltaFromDate = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                    if (deltaFromDate > TimeSpan.Zero)
                    {
                        delayToUse = deltaFromDate;
                    }
                }
            }

            // The cap applies before jitter, so an actual wait can exceed the maximum by up to 250
            // ms.
            if (delayToUse > _maxRetryDelay)
            {
                delayToUse = _maxRetryDelay;
            }

            var jitter = Random.Shared.NextDouble() * _maxJitter.TotalMilliseconds;
            return delayToUse + TimeSpan.FromMilliseconds(jitter);
        }
    }
}
