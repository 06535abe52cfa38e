/*
 * Turns HTTP responses into deserialized results and writes request, response and failure details
 * to the log. HandleResponseAsync deserializes a success body. It returns default for an empty
 * body, a 408 or any other failure, and passes other failures to HandleErrorResponseAsync for
 * logging. Body text reaches the log only when sensitive logging is on, and then Truncate cuts it
 * to the configured length; otherwise '<redacted>' takes its place.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.Http.Handlers
{
    public sealed class ErrorHandler
    {
        private readonly FileLogger _logger;
        private readonly bool _enableSensitiveLogging;
        private readonly int _maxLoggedBodyLength;

        /// <summary>
        /// With no config, the logging limits fall back to the same values HttpConfig uses:
        /// sensitive logging off and 2048 characters.
        /// </summary>
        public ErrorHandler(HttpConfig? config = null)
        {
            _logger = LogManager.Instance.GetLogger("HttpErrorHandler");
            _enableSensitiveLogging = config?.EnableSensitiveLogging ?? false;
            _maxLoggedBodyLength = config?.MaxLoggedBodyLength ?? 2048;
        }

        /// <summary>
        /// Default comes back for an empty success body, a body that deserializes to null, a 408
        /// and every other error status, so the return value alone does not tell success from
        /// failure.
        /// </summary>
        public async Task<T?> HandleResponseAsync<T>(HttpResponseMessage response, string requestUri)
        {
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(content))
                {
                    _logger.Warning($"HTTP response content was empty. URI: {requestUri}");
                    return default;
                }

                // Log response preview for debugging (only for DemoAccounts to reduce noise)
                if (_enableSensitiveLogging && requestUri.Contains("DemoAccounts", StringComparison.OrdinalIgnoreCase))
                {
                    // This logs the raw body at Warning level only when
                    // EnableSensitiveLogging is on, and it is truncated.
                    _logger.Warning($"Raw response from {requestUri}: {Truncate(content)}");
                }

                // The content was read in full as a string first, so the same text is still
                // available for the null-result log line below.
                var value = JsonSerializer.Instance.Deserialize<T>(content);
                
                // Log deserialization result for debugging
                if (value is null)
                {
                    _logger.Warning($"HTTP response deserialized to null. URI: {requestUri}, Content: {(_enableSensitiveLogging ? Truncate(content) : "<redacted>")}");
                }
                else if (requestUri.Contains("DemoAccounts", StringComparison.OrdinalIgnoreCase))
                {
                    // For DemoAccounts URIs this success note is written at Warning level whatever
                    // the sensitive-logging flag, but it carries no body text.
                    _logger.Warning($"Deserialization successful for {requestUri}");
                }

                return value;
            }

            // A 408 gets one warning and skips the error logging below.
            if (response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                _logger.Warning($"HTTP request timed out. URI: {requestUri}");
                return default;
            }

            await HandleErrorResponseAsync(response, requestUri);
            return default;
        }

        public async Task HandleErrorResponseAsync(HttpResponseMessage response, string requestUri)
        {
            var statusCode = response.StatusCode;
            var rawContent = await response.Content.ReadAsStringAsync();
            // The raw body is read even when redacted.
            var content = _enableSensitiveLogging ? Truncate(rawContent) : "<redacted>";

            // Every failure gets this Error line first, then at most one status-specific warning
            // from the switch, then the closing warning with the status code.
            _logger.Error($"HTTP request failed. URI: {requestUri}, Status: {statusCode}, Content: {content}");

            // Statuses not listed, such as 409 or 502, get no specific message, only the first and
            // last log lines.
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    _logger.Warning("Authentication failed. Invalid credentials or token expired.");
                    break;
                case HttpStatusCode.Forbidden:
                    _logger.Warning("Access forbidden. Insufficient permissions.");
                    break;
                case HttpStatusCode.NotFound:
                    _logger.Warning($"Resource not found: {requestUri}");
                    break;
                case HttpStatusCode.BadRequest:
                    // This logs the body redacted or truncated according to the sensitive-logging
                    // setting.
                    _logger.Warning($"Bad request: {content}");
                    break;
                case HttpStatusCode.InternalServerError:
                    _logger.Warning("Internal server error occurred.");
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    _logger.Warning("Service temporarily unavailable.");
                    break;
                case HttpStatusCode.RequestTimeout:
                    _logger.Warning("Request timeout.");
                    break;
            }

            _logger.Warning($"HTTP request failed with status code: {statusCode}");
        }

        public void LogRequest(string method, string uri, object? body = null)
        {
            if (body != null)
            {
                // The body is serialized to JSON only when it will be logged, so the redacted path
                // does no serialization work.
                if (_enableSensitiveLogging)
                {
                    var bodyJson = JsonSerializer.Instance.Serialize(body);
                    _logger.Debug($"HTTP Request: {method} {uri}, Body: {Truncate(bodyJson)}");
                }
                else
                {
                    _logger.Debug($"HTTP Request: {method} {uri}, Body: <redacted>");
                }
            }
            else
            {
                _logger.Debug($"HTTP Request: {method} {uri}");
            }
        }

        public void LogResponse(string method, string uri, HttpStatusCode statusCode, string? content = null)
        {
            // Blank content counts as absent, so no Content field is written for it.
            if (!string.IsNullOrWhiteSpace(content))
            {
                var safe = _enableSensitiveLogging ? Truncate(content) : "<redacted>";
                _logger.Debug($"HTTP Response: {method} {uri}, Status: {statusCode}, Content: {safe}");
            }
            else
            {
                _logger.Debug($"HTTP Response: {method} {uri}, Status: {statusCode}");
            }
        }

        public void LogException(string method, string uri, Exception exception)
        {
            _logger.Error($"HTTP Request Exception: {method} {uri}", exception);
        }

        private string Truncate(string content)
        {
            // A limit of zero or less gives empty text, not the full body. With a limit of 2048, a
            // 5000-character body becomes its first 2048 characters followed by '...'.
            if (_maxLoggedBodyLength <= 0 || string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            return content.Length <= _maxLoggedBodyLength
                ? content
                : content.Substring(0, _maxLoggedBodyLength) + "...";
        }
    }
}
